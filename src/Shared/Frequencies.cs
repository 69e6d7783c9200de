using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared
{
    public class Frequencies
    {
        public void AddFrequency(Frequency frequency)
        {
            m_RawList.Add(frequency);
        }

        /// <summary>
        /// Sorts the stored list in place, then keeps values by bandwidth: 20M drops
        /// bonding-channel entries, 40M emits one midpoint per entry whose BondingChannel is Low. Any
        /// other bandwidth yields an empty array.
        /// </summary>
        public string[] GetSortedList(DeviceInfo deviceInfo)
        {
            m_RawList.Sort();

            List<string> list = new List<string>();

            for (int i = 0; i < m_RawList.Count; ++i)
            {
                if (deviceInfo.Bandwidth == Bandwidth._20M)
                {
                    if (m_RawList[i].TransmitType != (int)Frequency.TransmitTypeEnum.Only40MHZ)
                    {
                        list.Add(m_RawList[i].Value);
                    }
                }
                else if (deviceInfo.Bandwidth == Bandwidth._40M)
                {
                    if (m_RawList[i].BondingChannel == (int)Frequency.BondingChannelEnum.Low)
                    {
                        // The midpoint reads the next entry, so a Low BondingChannel entry must not
                        // be last after sorting. Integer division truncates: 5180 and 5185 give
                        // 5182.
                        int firstvalue = int.Parse(m_RawList[i].Value);
                        int secondvalue = int.Parse(m_RawList[i + 1].Value);

                        list.Add(((firstvalue + secondvalue) / 2).ToString());
                    }
                }
            }

            return list.ToArray();
        }

        private List<Frequency> m_RawList = new List<Frequency>();
    }
}
