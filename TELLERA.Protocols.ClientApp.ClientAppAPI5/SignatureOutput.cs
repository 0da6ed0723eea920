/*
 * Describes one signature: its name, HTML and plain-text bodies, VML variants, and whether it is
 * the default for new mail or for replies.
 */
namespace TELLERA.Protocols.ClientApp.ClientAppAPI5
{
    public class SignatureOutput
    {
        public string Name { get; set; }
        public string HTML { get; set; }
        public string Text { get; set; }
        public bool DefaultNew { get; set; }
        public bool DefaultReply { get; set; }
        public string VMLHTML { get; set; }
        public string VMLFileList { get; set; }
    }
}
