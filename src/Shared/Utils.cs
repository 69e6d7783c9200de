/*
 * Small helpers: a Windows check, hex-string and serial-number conversions as extension methods,
 * and a whole-file loader.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Shared
{
    public static class Utils
    {
        public static bool IsItWindows()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT;
        }

        public static byte[] ToByteArray(this String hexString)
        {
            // Odd-length input, or any pair that fails to parse, gives null instead of throwing;
            // "0A1f" gives {0x0A, 0x1F}.
            if (hexString.Length % 2 != 0)
            {
                return null;
            }
            var raw = new byte[hexString.Length / 2];
            for (var i = 0; i < raw.Length; i++)
            {
                var hex = hexString.Substring(2 * i, 2);
                try
                {
                    raw[i] = (byte)int.Parse(hex, NumberStyles.HexNumber, CultureInfo.CurrentCulture);
                }
                catch (Exception)
                {
                    return null;
                }
            }
            return raw;
        }

        public static string ToSerialNumber(this byte[] byteArray)
        {
            int i = 0;
            // Stops at the first zero byte, so {0x41,0x42,0x00,0x43} decodes as "AB"; with no zero
            // byte the whole array is used.
            for (; i < byteArray.Length; i++)
            {
                if (byteArray[i] == 0x00)
                {
                    break;
                }
            }
            return Encoding.UTF8.GetString(byteArray, 0, i);
        }

        public static byte[] LoadFimware(string fileName)
        {
            // Returns null for an empty name or an empty file, and otherwise the whole content.
            if (fileName != string.Empty)
            {
                var fileInfo = new FileInfo(fileName);
                if (fileInfo.Length > 0)
                {
                    return File.ReadAllBytes(fileName);
                }
            }
            return null;
        }
    }
}
