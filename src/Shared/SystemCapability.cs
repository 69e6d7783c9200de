/*
 * Describes one capability as a value placed at bit_offset inside the 64-bit block block_index,
 * read from XML attributes. Clone returns a shallow copy and CompareTo orders items by position.
 */
using System;
using System.Xml.Serialization;

namespace Shared
{
    public class SystemCapability : IComparable<SystemCapability>
    {
        [XmlAttribute]
        public string name { get; set; }
        [XmlAttribute]
        public int value { get; set; }
        [XmlAttribute]
        public int length { get; set; }
        [XmlAttribute]
        public int bit_offset { get; set; }
        [XmlAttribute]
        public int block_index { get; set; }

        public SystemCapability Clone()
        {
            return (SystemCapability)base.MemberwiseClone();
        }

        public int CompareTo(SystemCapability other)
        {
            // Two items at the same block and offset compare equal, whatever their names or
            // values.
            if (this.block_index == other.block_index && this.bit_offset == other.bit_offset)
            {
                return 0;
            }
            // Flattens the position to one bit index: block 1 offset 3 gives 67, which sorts after
            // block 0 offset 63 at 63.
            int this_val = this.block_index * 64 + this.bit_offset;
            int other_val = other.block_index * 64 + other.bit_offset;
            if (this_val < other_val)
            {
                return -1;
            }
            return 1;
        }
    }
}
