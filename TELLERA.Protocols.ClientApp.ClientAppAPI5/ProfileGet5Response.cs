/*
 * Wraps a profile read result with a success flag and error text.
 */
namespace TELLERA.Protocols.ClientApp.ClientAppAPI5
{
    public class ProfileGet5Response
    {
        public bool result { get; set; }
        public string error { get; set; }
        public ClientGet5Model data { get; set; }
    }
}
