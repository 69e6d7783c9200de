/*
 * Writes a DeviceConfiguration's capability data to the device through DeviceAPI. An optional raw
 * code goes to 0xb0 first. Then ConfigurationStructureVersion 0 sends the legacy string to 0xa0,
 * and any other value runs the block protocol. The result is 0 on success and otherwise -1 or the
 * device call's own code.
 */
using System.Linq;

namespace Shared
{
    public class SyscapWriter
    {
        public SyscapWriter(DeviceAPI api)
        {
            m_Api = api;
        }

        readonly DeviceAPI m_Api;

        public int WriteSyscaps(byte[] syscapCode, DeviceConfiguration configuration)
        {
            if (syscapCode != null)
            {
                // The result of this write is not checked; only the later writes decide the return
                // value.
                m_Api.MAC_write(0xb0, syscapCode);
            }
            if (configuration.ConfigurationStructureVersion == 0)
            {
                return WriteSyscapLegacy(configuration);
            }
            else
            {
                return WriteSyscap_Version_1(configuration);
            }
        }

        private int WriteSyscapLegacy(DeviceConfiguration configuration)
        {
            // Returns MAC_write's result unchanged, so 0 means success here as in the versioned
            // path.
            return m_Api.MAC_write(0xa0, configuration.GetSyscapData());
        }

        private int WriteSyscap_Version_1(DeviceConfiguration configuration)
        {
            int syscapEnabledAddress = 0x100;
            int syscapBlockCountAddress = 0x101;
            int syscapBaseAddress = 0xd0;
            byte[] syscapRes;
            // The device must already report the configuration's signature at 0x100 and the same
            // block count at 0x101, or nothing is written.
            m_Api.SendCommandAndGetResponse(APPLICATION_COMMANDS.MAC_READ, new int[] { syscapEnabledAddress }, new byte[] { 0x01, 0x00 }, out syscapRes);
            if (configuration.SystemCapabilites.signature != syscapRes[0])
            {
                return -1;
            }
            byte[] syscapBlockCountRes;
            m_Api.SendCommandAndGetResponse(APPLICATION_COMMANDS.MAC_READ, new int[] { syscapBlockCountAddress }, new byte[] { 0x01, 0x00 }, out syscapBlockCountRes);
            if (configuration.SystemCapabilites.block_count != syscapBlockCountRes[0])
            {
                return -1;
            }
            for (int block_index = 0; block_index < configuration.SystemCapabilites.block_count; block_index++)
            {
                // Blocks go to consecutive addresses from 0xd0, each as eight bytes plus the
                // signature from GetSyscapBlock; the first failed write stops the loop.
                if (m_Api.MAC_write(syscapBaseAddress + block_index, configuration.GetSyscapBlock(block_index)) != 0)
                {
                    return -1;
                }
            }
            // The signature is written to 0x100 only after every block write has returned 0.
            if (m_Api.MAC_write(syscapEnabledAddress, string.Format("0x{0:X}", configuration.SystemCapabilites.signature)) != 0)
            {
                return -1;
            }
            for (int block_index = 0; block_index < configuration.SystemCapabilites.block_count; block_index++)
            {
                byte[] syscapBlockRes;
                // Reads each block back with the {0x08,0x00} argument and compares it with the
                // bytes packed locally; a read failure or any difference gives -1.
                if (m_Api.SendCommandAndGetResponse(APPLICATION_COMMANDS.MAC_READ, new int[] { syscapBaseAddress + block_index }, new byte[] { 0x08, 0x00 }, out syscapBlockRes) != 0)
                {
                    return -1;
                }
                if (!syscapBlockRes.SequenceEqual(configuration.GetSyscapBlockBytes(block_index)))
                {
                    return -1;
                }
            }
            return 0;
        }
    }
}
