/*
 * Describes a colleague the profile may be shared with, and whether that colleague is selected.
 */
using System;

namespace TELLERA.Protocols.ClientApp.ClientAppAPI5
{
    public class SharedEmployeeGet5Model
    {
        public Guid id { get; set; }
        public string employeeDisplayName { get; set; }
        public string employeeEmail { get; set; }
        public bool selected { get; set; }
        /// <summary>
        /// Returns the display name, which may be null.
        /// </summary>
        public override string ToString()
        {
            return employeeDisplayName;
        }
    }
}
