/*
 * Reports whether an update succeeded, with the returned data and error as text.
 */
namespace TELLERA.Protocols.ClientApp.ClientAppAPI5
{
    public class ProfileUpdate5Response
    {
        public bool result { get; set; }
        public string data { get; set; }
        public string error { get; set; }
    }
}
