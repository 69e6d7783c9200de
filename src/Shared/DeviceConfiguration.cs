/*
 * Holds a device configuration read through XmlSerializer and turns its capability entries into
 * the data written to the device. MacCapabilities are summed into two 32-bit totals for the legacy
 * format. SystemCapabilites items are packed by bit offset into 8-byte blocks for the versioned
 * format, and SyscapWriter picks between the two by ConfigurationStructureVersion. String forms
 * are comma-separated 0x-prefixed hex bytes passed to MAC_write, and byte forms are what device
 * read-backs are compared with.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Xml.Serialization;
using System.Globalization;

namespace Shared
{
    /// <summary>
    /// Lets XmlSerializer handle PowerCell objects inside the AppCells list, which is declared as
    /// AppCell.
    /// </summary>
    [XmlInclude(typeof(PowerCell))]
    public class AppCell
    {
        public string id { get; set; }
        public string description { get; set; }
        public string data { get; set; }
    }
    public class DeviceConfiguration
    {
        [XmlAttribute]
        public int ConfigurationStructureVersion { get; set; }
        public string Version { get; set; }
        public int Power { get; set; }
        public string Side { get; set; }

        public string  ProductID { get; set; }
        public string  Signature { get; set; }

        public List<AppCell> AppCells { get; set; }
        public List<MacCapability> MacCapabilities { get; set; }
        public SystemCapabilites SystemCapabilites { get; set; }
	
	    /// <summary>
	    /// Sums each MacCapability value into a primary or an extended total by isExtended, then
	    /// writes the bytes of both Int32 totals, primary first, as 0x-prefixed hex joined by
	    /// commas, and ends with a fixed 0xCD entry. On a little-endian machine, primary 0x1234 and
	    /// extended 1 give 0x34,0x12,0x0,0x0,0x1,0x0,0x0,0x0,0xCD. {0:X} does not pad, so zero
	    /// prints as 0x0.
	    /// </summary>
	    public string GetSyscapData()
	    {
		    int primarySum = 0;
		    int extendedSum= 0;

		    foreach ( MacCapability macCapability in MacCapabilities )
		    {
			    if ( false == macCapability.isExtended )
			    {
				    primarySum += macCapability.value;
			    }
			    else
			    {
				    extendedSum += macCapability.value;
			    }
		    }
		    byte[] prim_byt = BitConverter.GetBytes( primarySum );
		    byte[] ext_byt = BitConverter.GetBytes( extendedSum );
		    
		    List<byte> Syscap_code = new List<byte>();
		    Syscap_code.AddRange( prim_byt );
		    Syscap_code.AddRange( ext_byt );
		    
		    StringBuilder Syscap_str = new StringBuilder();
		    foreach ( byte c  in Syscap_code )
		    {
			    Syscap_str.Append( string.Format( "0x{0:X}," , c));
		    }
		    Syscap_str.Append( "0xCD");
		
		    return Syscap_str.ToString();
	    }
        public byte[] GetSysCapBytes()
        {
		    String[] bytes_as_str = GetSyscapData().Split( ',' );
		    // The array is one element shorter than the split result, so the trailing 0xCD entry
		    // is dropped and the eight total bytes remain.
		    byte[] bytes = new byte[bytes_as_str.Length-1]; // skipping last : CD
            for (int i=0 ; i<bytes.Length ; i++)
		    {
                bytes[i] = Byte.Parse(bytes_as_str[i].Replace("0x", ""), NumberStyles.HexNumber);
		    }
		    return bytes ;
        }
        public byte[] GetSyscapBlockBytes(int block_index)
        {
            byte[] to_return = new byte[8];
            // Every item whose block_index matches adds to the block; an index with no items gives
            // eight zero bytes.
            foreach (SystemCapability syscap in this.SystemCapabilites.Items)
            {
                if (syscap.block_index == block_index)
                {
                    // Shifts the value into its place in one 64-bit block and ORs it in, so items
                    // in the same block merge. For example, value 3 at bit_offset 10 is 0xC00,
                    // which sets byte 1 to 0x0C on a little-endian machine.
                    byte[] syscap_bytes = BitConverter.GetBytes((UInt64)syscap.value << syscap.bit_offset);
                    for (int i=0 ; i<8 ; i++)
                    {
                        to_return[i] |= syscap_bytes[i];
                    } 
                }
            }
            return to_return;
        }
        public string GetSyscapBlock(int block_index)
        {
            byte[] bytes = GetSyscapBlockBytes(block_index);
            StringBuilder Syscap_str = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                Syscap_str.Append(string.Format("0x{0:X},", bytes[i]));
            }
            // The signature byte follows the eight block bytes, giving nine entries.
            Syscap_str.Append(string.Format("0x{0:X}", this.SystemCapabilites.signature));
            return Syscap_str.ToString();
        }
    }
    
    public class MacCapability
    {
        public string name { get; set; }
        public int value { get; set; }
        public bool isExtended  { get; set; }
    }
}
