/*
 * Holds the sync period setting returned inside a server result.
 */
namespace TELLERA.Protocols.ClientApp.ClientAppAPI5
{
    public class ServerParams5
    {
        public int SyncPeriod { get; set; }
    }
}
