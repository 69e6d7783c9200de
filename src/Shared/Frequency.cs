/*
 * Parses a device frequency record of seven comma-separated hex fields into a value and three
 * small codes, and orders records numerically by that value.
 */
using System;
using System.Globalization;

namespace Shared
{
    public class Frequency : IComparable<Frequency>
    {
        public string Value { get; set; }
        public int TransmitType { get; set; }
        public int BondingChannel { get; set; }
        public int Type { get; set; }

        /// <summary>
        /// Absolut value which means, that the board will set the frequency automaticaly
        /// </summary>
        public const UInt32 AUTO_FREQUENCY = 0xFFFFFFFF;

        public enum TransmitTypeEnum
        {
            Deny = 0,
            Allow = 1,
            Only40MHZ = 2,
        };

        public enum BondingChannelEnum
        {
            None = 0,
            Low = 1,
            High = 2,
        };

        public enum TypeEnum
        {
            Normal = 0,
        };

        public Frequency(string info)
        {
            // Removing every 0x first lets each field parse as plain hex; at least seven fields
            // are needed.
            var frequencyParams = info.Replace("0x", "").Split(',');

            var frequencyPart = new byte[]{
                byte.Parse(frequencyParams[0], NumberStyles.HexNumber),
                byte.Parse(frequencyParams[1], NumberStyles.HexNumber),
                byte.Parse(frequencyParams[2], NumberStyles.HexNumber),
                byte.Parse(frequencyParams[3], NumberStyles.HexNumber)
            };

            // The first four fields are read as one UInt32 by BitConverter and divided by 1000
            // with integer division. On a little-endian machine, 0x40,0x42,0x0F,0x00 gives
            // 1000000, which is stored as "1000".
            Value = (BitConverter.ToUInt32(frequencyPart, 0)/1000).ToString();
            TransmitType = int.Parse(frequencyParams[4], NumberStyles.HexNumber);
            BondingChannel = int.Parse(frequencyParams[5], NumberStyles.HexNumber);
            Type = int.Parse(frequencyParams[6], NumberStyles.HexNumber);
        }
        public int CompareTo(Frequency other)
        {
            // Value is kept as text, so each comparison parses both sides with Int32.Parse; a
            // non-numeric Value throws.
            var thisVal  = Int32.Parse(this.Value);
            var otherVal =Int32.Parse(other.Value);

            if (thisVal == otherVal)
            {
                return 0;
            }
            if (thisVal <= otherVal)
            {
                return -1;
            }
            return 1;               
        }
    }
}
