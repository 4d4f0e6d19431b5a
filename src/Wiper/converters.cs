using System;
using System.Globalization;

namespace Wiper
{
    internal class converters
    {
        /// <summary>
        /// Strips dashes, as in BitConverter.ToString output. An odd trailing digit is silently
        /// dropped, e.g. "ABC" gives the single byte 0xAB. Non-hex digits throw FormatException.
        /// </summary>
        public static byte[] FromHex(string hex)
        {
            hex = hex.Replace("-", "");

            byte[] bytes = new byte[hex.Length / 2];

            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = System.Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }

            return bytes;
        }

        /// <summary>
        /// Same input rules as FromHex, but an odd digit count throws ArgumentException, e.g.
        /// "0A-1" becomes "0A1" and is rejected.
        /// </summary>
        public static byte[] ConvertHexStringToByteArray(string hexString)
        {
            hexString = hexString.Replace("-", "");
            if (hexString.Length % 2 != 0)
            {
                throw new ArgumentException(String.Format(CultureInfo.InvariantCulture,
                    "The binary key cannot have an odd number of digits: {0}", hexString));
            }

            byte[] data = new byte[hexString.Length / 2];
            for (int index = 0; index < data.Length; index++)
            {
                string byteValue = hexString.Substring(index * 2, 2);
                data[index] = byte.Parse(byteValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }

            return data;
        }

        /// <summary>
        /// Also strips spaces, and returns null on an odd digit count instead of throwing, e.g. "0A
        /// 1B" gives { 0x0A, 0x1B }. Non-hex digits still throw.
        /// </summary>
        public static byte[] HexStringToByteArray(string hexString)
        {
            hexString = hexString.Replace("-", "").Replace(" ", "");
            if (hexString.Length % 2 != 0)
            {
                return null;
            }
            byte[] data = new byte[hexString.Length / 2];
            for (int index = 0; index < data.Length; index++)
            {
                string byteValue = hexString.Substring(index * 2, 2);
                data[index] = byte.Parse(byteValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }

            return data;
        }
    }
}
