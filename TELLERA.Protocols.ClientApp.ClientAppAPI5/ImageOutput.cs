/*
 * Describes an image sent with signatures: where to fetch it, its name, and a list of name and
 * value properties.
 */
using System.Collections.Generic;

namespace TELLERA.Protocols.ClientApp.ClientAppAPI5
{
    public class ImageOutput
    {
        public string Url { get; set; }
        public string Name { get; set; }
        public List<ImageOutputProperty> Properties { get; set; }
    }
    public class ImageOutputProperty
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
