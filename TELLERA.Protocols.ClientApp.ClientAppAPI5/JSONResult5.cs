/*
 * Wraps the server settings with a success flag and error text.
 */
namespace TELLERA.Protocols.ClientApp.ClientAppAPI5
{
    public class JSONResult5
    {
        public ServerParams5 data { get; set; }
        public bool result { get; set; }
        public string error { get; set; }
    }
}
