/*
 * Static helpers that convert between hex text, bytes and ASCII strings, and compute one-byte XOR
 * and additive checks; each method stands alone and keeps no state.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace HardwareLibrary
{
    static class IDTechHelper
    {
        /// <summary>
        /// Reads the two hex characters at position as one byte, so "1F" gives 31; a position
        /// within two characters of the end throws.
        /// </summary>
        internal static byte getByte(string swipe, int position)
        {
            string a = swipe.Substring(position, 2);
            byte b = byte.Parse(a, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            b = Convert.ToByte(a, 16);
            return b;
        }
        /// <summary>
        /// BitArray numbers bits from the least significant, so for 0x05 positions 0 and 2 are
        /// true; positions outside 0 to 7 throw.
        /// </summary>
        internal static bool isOn(byte b, int position)
        {
            byte[] bytes = new byte[1];
            bytes[0] = b;
            BitArray ba = new BitArray(bytes);
            return ba[position];
        }
        internal static int getFromHex(string hex)
        {
            return int.Parse(hex, NumberStyles.HexNumber);
        }
        /// <summary>
        /// XORs the codes of every character except the first, cut to a byte; a string of one or no
        /// characters gives 0.
        /// </summary>
        internal static byte lrc(string s)
        {
            byte result = 0;
            for (int i = s.Length, j = 1; j < i; j++) result = (byte)(result ^ s[j]);
            return result;
        }
        public static byte calculateLRC(byte[] bytes)
        {
            byte b = 0;
            for (int i = 0; i < bytes.Length; i++) b ^= bytes[i];
            return b;
        }
        /// <summary>
        /// Byte addition wraps modulo 256, so 200 plus 100 gives 44.
        /// </summary>
        public static byte calculateCheckSum(byte[] bytes)
        {
            byte chksum = 0;
            for (int i = 0; i < bytes.Length; i++) chksum += bytes[i];
            return chksum;
        }
        public static byte calculateCheckSum(string ascii)
        {
            byte chksum = 0;
            foreach (char c in ascii) chksum += ((byte)c);
            return chksum;
        }
        /// <summary>
        /// An odd-length string drops its last character, because only Length / 2 pairs are read.
        /// </summary>
        internal static byte[] HexToBytes(string hex)
        {
            int j = hex.Length / 2;
            byte[] rslt = new byte[j];
            int index = 0;
            for (int i = 0; i < j; i++)
            {
                rslt[i] = getByte(hex, index);
                index += 2;
            }
            return rslt;
        }
        internal static string hexstring2Ascii(string hexstring)
        {
            StringBuilder asciistring = new StringBuilder();
            for (int n = 0; n <= hexstring.Length - 2; n += 2)
            {
                asciistring.Append(Convert.ToString(Convert.ToChar(int.Parse(hexstring.Substring(n, 2), NumberStyles.HexNumber))));
            }
            return asciistring.ToString();
        }
        /// <summary>
        /// Each char code goes through its decimal text and back to a byte, so 'A' (65) becomes
        /// "41"; a code above 255 makes Convert.ToByte throw.
        /// </summary>
        internal static string asciiToHex(string asciistring)
        {
            string Hex = string.Empty;
            foreach (char t in asciistring)
            {
                int charCode = t;
                Hex += string.Format("{0:x2}", Convert.ToByte(charCode.ToString()));
            }
            return Hex;
        }
    }
}
