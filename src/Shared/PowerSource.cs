/*
 * One source name and its data string as XML attributes; PowerCell.Sources builds these.
 */
using System.Xml.Serialization;

namespace Shared
{
    public class PowerSource
    {
        [XmlAttribute]
        public string Source { get; set; }

        [XmlAttribute]
        public string Value { get; set; }
    }
}
