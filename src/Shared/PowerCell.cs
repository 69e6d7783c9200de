/*
 * Keeps one data string per source name and combines them into a single row by taking the smallest
 * byte at each position across all sources. Add fills the map, Sources exposes it as new
 * PowerSource objects, and GetCalculatedData produces the combined row.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared
{
    public class PowerCell : AppCell
    {
        public void Add(string source, string data)
        {
            // The indexer overwrites, so a repeated source keeps only its latest data.
            m_PowerPerSubregion[source] = data;
        }

        public List<PowerSource> Sources
        {
            get
            {
                // Builds a fresh list on each call, so changes to it do not reach the stored map.
                List<PowerSource> to_return = new List<PowerSource>();
                foreach (var subregion in m_PowerPerSubregion)
                {
                    PowerSource new_power_src = new PowerSource();
                    new_power_src.Source = subregion.Key;
                    new_power_src.Value = subregion.Value;
                    to_return.Add(new_power_src);
                }
                return to_return;
            }
        }

        public string GetCalculatedData()
        {
            // With no sources the result is an empty string rather than a row of 0xFF.
            if (m_PowerPerSubregion.Count == 0)
            {
                return string.Empty;
            }
            else
            {
                return GetAgregatedData();
            }
        }

        Dictionary<string, string> m_PowerPerSubregion = new Dictionary<string, string>();
        private string GetAgregatedData()
        {
            // Starts at 0xFF so a parsed byte can only lower a position, and positions no source
            // supplies stay 0xFF. Each stored value may hold at most eight entries.
            byte[] MIN_COMPENSATION_TABLE = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            foreach (string val in m_PowerPerSubregion.Values)
            {
                ushort index = 0;
                foreach (string str in val.Split(','))
                {
                    byte curVal = byte.Parse(str.Replace("0x", ""),
                                  System.Globalization.NumberStyles.HexNumber);
                    if (curVal < MIN_COMPENSATION_TABLE[index])
                    {
                        MIN_COMPENSATION_TABLE[index] = curVal;
                    }
                    index++;
                }
            }

            string[] to_return = new string[8];
            for (int i = 0; i < MIN_COMPENSATION_TABLE.Length; i++)
            {
                // Sources "0x10,0x20" and "0x08,0x30" give 0x8,0x20 followed by six 0xFF, printed
                // without padding.
                to_return[i] = string.Format("0x{0:X}", MIN_COMPENSATION_TABLE[i]);
            }
            return string.Join(",", to_return);
        }
    }
}
