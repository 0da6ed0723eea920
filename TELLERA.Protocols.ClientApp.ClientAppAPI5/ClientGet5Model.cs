/*
 * Describes a profile as read from the server: its editable fields, the colleagues it can be
 * shared with, and whether it may be changed.
 */
using System.Collections.Generic;

namespace TELLERA.Protocols.ClientApp.ClientAppAPI5
{
    public class ClientGet5Model
    {
        public ICollection<FieldGet5Model> fields { get; set; }
        public ICollection<SharedEmployeeGet5Model> sharedEmployees { get; set; }
        public bool editable { get; set; }
    }


    public class FieldGet5Model
    {
        public string code { get; set; }
        public string displayName { get; set; }
        /// <summary>
        /// Each field carries its kind, its current value and, optionally, a list of choices.
        /// </summary>
        public bool isImageType { get; set; }
        public int fieldType { get; set; }
        public string value { get; set; }
        public string[] listItems { get; set; }
    }
}
