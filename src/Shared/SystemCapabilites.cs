/*
 * Groups SystemCapability items with the block count and signature byte that SyscapWriter checks
 * against the device before writing.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Shared
{
    public class SystemCapabilites
    {
        [XmlAttribute]
        public int block_count { get; set; }
        [XmlAttribute]
        public byte signature { get; set; }

        public List<SystemCapability> Items { get; set; }
    }
}
