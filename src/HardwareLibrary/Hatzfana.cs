/*
 * Encrypts and decrypts strings with the routines in CipHatzpana, using a secure string built from
 * the three character arrays as the key. When that decryption yields nothing, iHatzfen falls back
 * to a local format: a hex string with an 8-hex-digit CRC-32 at the end, whose bytes are reversed
 * by subtracting key bytes chosen through Salt positions. The CRC table is shared static state,
 * built lazily on first use.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;
using CipDevice.Interface;

namespace HardwareLibrary
{
    public static class Hatzfana
    {
        private static readonly char[] CharKey1 = new char[4] { 'K', 'E', 'Y', '1' };
        private static readonly char[] CharKey2 = new char[6] { 'K', 'E', 'Y', '2', '_', '_' };
        private static readonly char[] CharKey3 = new char[10] { 'K', 'E', 'Y', '3', '_', '_', '_', '_', '_', '_' };

        private static readonly byte[] Salt = new byte[8] { 1, 2, 3, 4, 5, 6, 7, 8 };

        private static uint[] _crcTable = null;

        /// <summary>
        /// Returns the key as ASCII bytes with its length stored in byte 0. Because subtraction
        /// picks its index as a value modulo (length + 1), index 0 can select this length byte as
        /// well as the key bytes. The BSTR is freed only after its contents have been copied.
        /// </summary>
        private static byte[] keyBytes()
        {
            SecureString securePwd = CipHatzpana.getSecureString(CharKey1, CharKey2, CharKey3);
            IntPtr valuePtr = Marshal.SecureStringToBSTR(securePwd);
            byte[] k = Encoding.ASCII.GetBytes(Marshal.PtrToStringBSTR(valuePtr));

            int kn = k.Length;

            byte[] r = new byte[kn + 1];
            r[0] = (byte)kn;
            Buffer.BlockCopy(k, 0, r, 1, kn);

            Marshal.FreeBSTR(valuePtr);

            return r;
        }
        /// <summary>
        /// The CipHatzpana result wins whenever it is non-empty. In the fallback, byte 0 of the
        /// decoded data, after subtraction, gives the payload length v, and the payload is the last
        /// v bytes. For example, with 10 bytes and v = 3, v4 is 6, so bytes 7 to 9 become the three
        /// output characters. Any exception's message is returned in place of plaintext.
        /// </summary>
        public static string iHatzfen(string hex)
        {
            var cryptHex = CipHatzpana.cipDecrypt(CipHatzpana.getSecureString(CharKey1, CharKey2, CharKey3), hex);
            if (!string.IsNullOrEmpty(cryptHex))
            {
                return cryptHex;
            }
            try
            {
                // A CRC mismatch gives an empty string. The last 8 characters are the CRC and are
                // removed before decoding.
                if (!checkCRC(hex)) return "";
                hex = hex.Substring(0, hex.Length-8);
                
                byte[] y0 = keyBytes();
                int x0 = y0[0];

                byte[] x = fromHex(hex);
                int mx = x.Length;
                int v = x[0];

                v = subtraction(x, 0);

                int v4 = mx - v - 1;
                byte[] y = new byte[mx];

                for (int z = 1; z <= v; z++)
                {
                    int x1 = x[z + v4];
                    int p = (z + v4) % 8;
                    int q = Salt[p];
                    q %= x0 + 1;
                    if (x1 < y0[q]) x1 += 256;
                    x1 -= y0[q];
                    p = (p + 1) % 8;
                    q = Salt[p];
                    q %= x0 + 1;
                    if (x1 < y0[q]) x1 += 256;
                    x1 -= y0[q];
                    x1 = subtraction(x, z + v4);
                    y[z] = (byte)x1;
                }

                char[] cy = new char[v];
                for (int z = 0; z < v; z++) cy[z] = (char)y[z + 1];

                string r = new string(cy);

                return r;        
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        
        /// <summary>
        /// Only the CipHatzpana scheme is used for encryption. The local CRC format is handled only
        /// when decrypting.
        /// </summary>
        public static string hatzfen(string s)
        {
            var cryptHex = CipHatzpana.cipEncrypt(CipHatzpana.getSecureString(CharKey1, CharKey2, CharKey3), s);
            return cryptHex;
        }

        /// <summary>
        /// Convert.ToString with base 16 gives lowercase digits, padded to 8 after the "0x".
        /// </summary>
        static string ConvertToHexstring(uint value)
        {
            StringBuilder hex = new StringBuilder("0x");
            hex.Append(Convert.ToString(value, 16).PadLeft(8, '0'));
            return hex.ToString();
        }

        /// <summary>
        /// Computes a reflected CRC-32: it starts at 0xFFFFFFFF, updates through the table one byte
        /// at a time, and complements the final value. The "0x" prefix is dropped, which leaves 8
        /// lowercase hex digits.
        /// </summary>
        private static string ComputeChecksum(byte[] bytes)
        {
            try
            {
                if (_crcTable == null) initCrc32();
                uint crc = 0xffffffff;
                for (int i = 0; i < bytes.Length; ++i)
                {
                    byte index = (byte)(((crc) & 0xff) ^ bytes[i]);
                    crc = (uint)((crc >> 8) ^ _crcTable[index]);
                }
                string result = ConvertToHexstring(~crc);
                return result.Substring(2);
            }
            catch (Exception )
            {
                return "";
            }
        }

        private static string getCRC(string value)
        {
            byte[] bytes = fromHex(value);
            return ComputeChecksum(bytes);
        }

        /// <summary>
        /// The comparison is case-sensitive against the lowercase computed CRC, so a CRC written in
        /// uppercase hex fails. Input shorter than 8 characters throws inside, and the method
        /// returns false.
        /// </summary>
        private static bool checkCRC(string value)
        {
            try
            {
                string key = value.Substring(0, value.Length - 8);
                string crc = value.Substring(value.Length - 8);
                string generatedCRC = getCRC(key);
                return crc.Equals(generatedCRC);
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// Fills the 256-entry table for the reversed CRC-32 polynomial 0xEDB88320.
        /// </summary>
        private static void initCrc32()
        {
            _crcTable = new uint[256];
            uint temp;
            for (uint i = 0; i < _crcTable.Length; i++)
            {
                temp = i;
                for (int j = 8; j > 0; j--)
                {
                    if ((temp & 1) == 1)
                    {
                        temp = (uint)((temp >> 1) ^ 0xEDB88320);
                    }
                    else
                    {
                        temp >>= 1;
                    }
                }
                _crcTable[i] = temp;
            }
        }

        /// <summary>
        /// Newlines are removed and letters are uppercased. Each digit is then mapped by
        /// subtracting 0x30, or 0x37 for letters, so 'A' becomes 10. An odd length throws, and
        /// other characters are not checked.
        /// </summary>
        private static byte[] fromHex(string hex)
        {
            hex = hex.Replace("\n", "");
            int hn = hex.Length;
            if (hn % 2 > 0) throw new Exception("Invalid hex string.");
            byte[] b = new byte[hn / 2];

            int i = 0, n = 0;
            hex = hex.ToUpper();
            while (i < hn)
            {
                int k = (byte)hex[i];
                if (k <= 0x39) k -= 0x30; else k -= 0x37;
                int value = k * 0x10;
                i++;
                k = (byte)hex[i];
                if (k <= 0x39) k -= 0x30; else k -= 0x37;
                value += k;
                i++;

                b[n] = (byte)value;
                n++;
            }
            return b;
        }

        /// <summary>
        /// Subtracts two key bytes, modulo 256, from a[n]. The key bytes are chosen from Salt
        /// positions n % 8 and the next one, wrapping at 8. A borrow adds 256: for example, a value
        /// of 5 minus a key byte of 10 becomes 261 − 10 = 251. keyBytes is called again on every
        /// use.
        /// </summary>
        private static byte subtraction(byte[] a, int n)
        {
            byte[] k = keyBytes();
            int kn = k[0];

            int v = a[n];
            int p = n % 8;

            byte q = Salt[p];
            q = (byte)(q % (kn + 1));
            if (v < k[q]) v += 256;
            v -= k[q];

            p = (p + 1) % 8;
            q = Salt[p];
            q = (byte)(q % (kn + 1));
            if (v < k[q]) v += 256;
            v -= k[q];

            return (byte)v;
        }
    }
}
