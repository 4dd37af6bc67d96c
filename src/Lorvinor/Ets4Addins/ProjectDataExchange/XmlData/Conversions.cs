/*
 * Converts between the string forms used in the exchange XML and the numbers used in code: serial
 * numbers as six bytes, individual and group addresses as 16-bit values, and data sizes as bit
 * counts. Each Parse method accepts the strings its Format counterpart writes.
 */
using System;
using System.Text.RegularExpressions;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
    public static class Conversions
    {
        /// <summary>
        /// Drops the colons, reads the rest as one hex number and returns its low 48 bits as six
        /// bytes, most significant first: "00FA:12345678" gives 00 FA 12 34 56 78. Null or empty
        /// input gives null.
        /// </summary>
        internal static byte[] ParseSerialNumber(string str)
        {
            if (string.IsNullOrEmpty(str)) return null;
            ulong ull = Convert.ToUInt64(str.Replace(":", ""), 16);
            return new[]
                {
                    (byte)((ull & 0xff0000000000) >> 40),
                    (byte)((ull & 0xff00000000) >> 32),
                    (byte)((ull & 0xff000000) >> 24),
                    (byte)((ull & 0xff0000) >> 16),
                    (byte)((ull & 0xff00) >> 8),
                    (byte)(ull & 0xff)
                };
        }

        internal static string FormatSerialNumber(byte[] serno)
        {
            if (serno == null || serno.Length == 0) return null;
            // Writes the first six bytes as hex, grouped four digits, colon, eight digits. This is
            // the reverse of ParseSerialNumber.
            return string.Format("{0:X2}{1:X2}:{2:X2}{3:X2}{4:X2}{5:X2}", serno[0], serno[1], serno[2], serno[3], serno[4], serno[5]);
        }

        public static ushort ParseIndividualAddress(string addr)
        {
            string[] parts = addr.Split('.');
            if (parts.Length != 3) throw new FormatException();
            // Packs the area into bits 12–15, the line into bits 8–11 and the device into bits
            // 0–7: "1.1.5" gives 0x1105, which is 4357.
            return (ushort)((Convert.ToByte(parts[0]) << 12) | (Convert.ToByte(parts[1]) << 8) | Convert.ToByte(parts[2]));
        }

        public static string FormatIndividualAddress(ushort addr, bool withLeadingZeroes = false)
        {
            // Unpacks the same bit layout: 4357 gives "1.1.5", or "01.01.005" with leading zeroes.
            return string.Format(withLeadingZeroes ? "{0:D2}.{1:D2}.{2:D3}" : "{0}.{1}.{2}", addr >> 12, (addr >> 8) & 0x0f, addr & 0xff);
        }

        public static ushort ParseGroupAddress(string addr)
        {
            ushort ret;
            // A plain number is tried first, so "2563" is taken as the 16-bit value itself and not
            // split.
            if (!ushort.TryParse(addr, out ret))
            {
                string[] parts = addr.Split('/');
                if (parts.Length == 3)
                {
                    // Three levels use 5, 3 and 8 bits: "1/2/3" gives (1<<11)|(2<<8)|3 = 2563. Two
                    // levels use 5 and 11 bits, so "1/3" gives 2051.
                    ret = (ushort)((Convert.ToUInt16(parts[0]) << 11) | (Convert.ToUInt16(parts[1]) << 8) | Convert.ToUInt16(parts[2]));
                }
                else if (parts.Length == 2)
                {
                    ret = (ushort)((Convert.ToUInt16(parts[0]) << 11) | Convert.ToUInt16(parts[1]));
                }
                else
                {
                    throw new FormatException();
                }
            }
            return ret;
        }

        public static string FormatGroupAddress(ushort addr, Knx.Ets.Common.Types.Enumerations.GroupAddressStyle style = Knx.Ets.Common.Types.Enumerations.GroupAddressStyle.ThreeLevel, bool withLeadingZeroes = false)
        {
            switch (style)
            {
                case Knx.Ets.Common.Types.Enumerations.GroupAddressStyle.TwoLevel:
                case (Knx.Ets.Common.Types.Enumerations.GroupAddressStyle)4:
                    // The value 4 is handled like TwoLevel. The address splits after its top 5
                    // bits, so 2563 gives "1/515".
                    return string.Format(withLeadingZeroes ? "{0:D2}/{1:D4}" : "{0}/{1}", addr >> 11, addr & 0x07ff);
                case Knx.Ets.Common.Types.Enumerations.GroupAddressStyle.ThreeLevel:
                    // 2563 gives "1/2/3", or "01/2/003" with leading zeroes.
                    return string.Format(withLeadingZeroes ? "{0:D2}/{1:D1}/{2:D3}" : "{0}/{1}/{2}", addr >> 11, (addr >> 8) & 0x07, addr & 0xff);
                case Knx.Ets.Common.Types.Enumerations.GroupAddressStyle.Free:
                    return addr.ToString(withLeadingZeroes ? "D5" : "D");
                default:
                    throw new ArgumentOutOfRangeException(nameof(style));
            }
        }

        public static string FormatGroupAddress(ushort addr, int levels, bool withLeadingZeroes = false)
        {
            switch (levels)
            {
                case 2:
                    return FormatGroupAddress(addr, Knx.Ets.Common.Types.Enumerations.GroupAddressStyle.TwoLevel, withLeadingZeroes);
                case 3:
                    return FormatGroupAddress(addr, Knx.Ets.Common.Types.Enumerations.GroupAddressStyle.ThreeLevel, withLeadingZeroes);
                case 0:
                    return FormatGroupAddress(addr, Knx.Ets.Common.Types.Enumerations.GroupAddressStyle.Free, withLeadingZeroes);
                default:
                    throw new ArgumentOutOfRangeException(nameof(levels));
            }
        }

        /// <summary>
        /// Finds the first number followed by Bit or Byte in any letter case, with optional
        /// whitespace between them.
        /// </summary>
        private static readonly Regex SizeRegex = new Regex(@"(?<n>\d+)\s*(?<u>(Bit|Byte))", RegexOptions.IgnoreCase);
        public static string FormatSizeInBit(int size)
        {
            if (size <= 0) return null;
            // Sizes below 8 are written in bits and all others in whole bytes, rounding down: 16
            // gives "2 Byte" and 12 gives "1 Byte".
            if (size < 8) return $@"{size} Bit";
            return $@"{size / 8} Byte";
        }

        public static int ParseSizeInBit(string value)
        {
            if (string.IsNullOrEmpty(value)) return 0;
            Match m = SizeRegex.Match(value);
            // Text without a recognised size gives 0, the value for which FormatSizeInBit returns
            // null.
            if (!m.Success) return 0;
            int n = Convert.ToInt32(m.Groups["n"].Value);
            if (m.Groups["u"].Value.Equals("Byte", StringComparison.OrdinalIgnoreCase))
            {
                n *= 8;
            }
            return n;
        }
    }
}
