/*
 * Carries a profile update, with field values keyed by code and the ids of colleagues to share
 * with.
 */
using System;
using System.Collections.Generic;

namespace TELLERA.Protocols.ClientApp.ClientAppAPI5
{
    public class ClientUpdate5Model
    {
        public List<FieldUpdate5Model> fields { get; set; }
        public List<Guid> sharedEmployees { get; set; }
        public ClientUpdate5Model()
        {
            // Starts empty rather than null, so ids can be added at once.
            sharedEmployees = new List<Guid>();
        }
    }

    public class FieldUpdate5Model
    {
        public string code { get; set; }
        public string value { get; set; }
    }
}
