/*
 * Holds a sync reply: signatures, images, flags for defaults and VML, a success flag, and a clean
 * flag.
 */
using System.Collections.Generic;

namespace TELLERA.Protocols.ClientApp.ClientAppAPI5
{
    public class SyncModel
    {
        public bool result { get; set; }
        public bool vml { get; set; }
        public bool setDefault { get; set; }
        public bool setReply { get; set; }
        public IEnumerable<SignatureOutput> signatures { get; set; }
        public ICollection<ImageOutput> images { get; set; }
        public bool clean { get; set; }
    }
}
