using System;
using System.Globalization;

namespace SwDownload
{
    /// <summary>
    /// Hex conversions for the NV item tests.
    /// </summary>
    class Utility
    {
        /// <summary>
        /// Gives one byte per hex digit of the first length characters, least significant digit
        /// first: "1234" gives 4, 3, 2, 1. A character that is not a hex digit throws.
        /// </summary>
        public byte[] ConvertStringToByteArray(string hex, int length)
        {
            byte[] digits = new byte[length];
            for (int k = 0; k < length; k++)
            {
                digits[k] = byte.Parse(hex[length - 1 - k].ToString(), NumberStyles.HexNumber);
            }
            return digits;
        }

        /// <summary>
        /// Writes the first count bytes as two hex digits each, in order: 0x12, 0x34 gives "1234".
        /// </summary>
        public void ConvertByteArrayToHexString(byte[] bytes, int count, out string hex)
        {
            hex = BitConverter.ToString(bytes, 0, count).Replace("-", "");
        }
    }
}
