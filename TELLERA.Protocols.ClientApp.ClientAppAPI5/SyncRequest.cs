/*
 * Reports the client environment for a sync: operating system, mail client, mode and add-in
 * version.
 */
namespace TELLERA.Protocols.ClientApp.ClientAppAPI5
{
    public class SyncRequest
    {
        public string osVersion { get; set; }
        public string outlookVersion { get; set; }
        public string clientMode { get; set; }
        public string clientVersion { get; set; }
    }
}
