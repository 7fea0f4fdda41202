/*
 * Turns a setup secret into reversible hex text and back, and gives setup text a keyed hash so
 * edits show. getSecureString joins three character arrays into one read-only key. cipEncrypt and
 * cipDecrypt both pass that key through deriveKeys, which runs PBKDF2 with the fixed Salt to get
 * an AES key and an HMAC-SHA256 key. cipDecrypt checks the marker, the length and the MAC before
 * it decrypts. cipHash takes no key from the caller and uses the fixed HashKey.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace CipDevice.Interface
{
    /// <summary>
    /// The product's secrets: encryption of setup secrets (AES-256 with an HMAC, as hex) and the keyed hash of a setup.
    /// </summary>
    public static class CipHatzpana
    {
        private const string Marker = "C1";
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("CipHatzpana.Salt");
        private static readonly byte[] HashKey = Encoding.ASCII.GetBytes("CipHatzpana.SetupIntegrity");

        /// <summary>
        /// Joins key1, key2 and key3 in that order. Any change of order or content gives other
        /// derived keys, so text encrypted before fails the MAC check and decrypts to "".
        /// </summary>
        public static SecureString getSecureString(char[] key1, char[] key2, char[] key3)
        {
            SecureString secure = new SecureString();
            foreach (char c in key1.Concat(key2).Concat(key3))
                secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// The text encrypted under the key, as hex: a marker, the IV, the cipher text and an HMAC of both.
        /// </summary>
        public static string cipEncrypt(SecureString key, string plainText)
        {
            byte[] encKey, macKey;
            deriveKeys(key, out encKey, out macKey);
            using (Aes aes = Aes.Create())
            {
                aes.Key = encKey;
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(plainText ?? "");
                byte[] cipher;
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                // The 16-byte IV leads the body so that cipDecrypt can read it back. A 3-byte text
                // pads to one 16-byte block, and with the 32-byte MAC the output is 64 bytes: 128
                // hex characters after the marker.
                byte[] body = aes.IV.Concat(cipher).ToArray();
                using (HMACSHA256 hmac = new HMACSHA256(macKey))
                    return Marker + toHex(body.Concat(hmac.ComputeHash(body)).ToArray());
            }
        }

        /// <summary>
        /// The text that cipEncrypt made, or "" for any text it did not make.
        /// </summary>
        public static string cipDecrypt(SecureString key, string cipherHex)
        {
            try
            {
                if (string.IsNullOrEmpty(cipherHex) || !cipherHex.StartsWith(Marker)) return "";
                byte[] data = cipherHex.Substring(Marker.Length).HexToBytes();
                // 64 bytes is the least that cipEncrypt ever writes: the IV, one cipher block and
                // the MAC.
                if (data.Length < 16 + 16 + 32) return "";
                byte[] encKey, macKey;
                deriveKeys(key, out encKey, out macKey);
                byte[] body = data.Take(data.Length - 32).ToArray();
                byte[] mac;
                using (HMACSHA256 hmac = new HMACSHA256(macKey))
                    mac = hmac.ComputeHash(body);
                // A wrong key or an edited byte fails here, so "" comes back before any
                // decryption.
                if (!mac.SequenceEqual(data.Skip(body.Length))) return "";
                using (Aes aes = Aes.Create())
                {
                    aes.Key = encKey;
                    aes.IV = body.Take(16).ToArray();
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(body, 16, body.Length - 16));
                }
            }
            catch (Exception)
            {
                // Bad hex, bad padding or any other exception also ends as "", so a caller cannot
                // tell a failure from an empty plain text.
                return "";
            }
        }

        /// <summary>
        /// The keyed hash (HMAC-SHA256, hex) that shows whether a setup was edited.
        /// </summary>
        public static string cipHash(string text)
        {
            using (HMACSHA256 hmac = new HMACSHA256(HashKey))
                return toHex(hmac.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")));
        }

        private static void deriveKeys(SecureString key, out byte[] encKey, out byte[] macKey)
        {
            IntPtr ptr = Marshal.SecureStringToBSTR(key);
            try
            {
                using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(Marshal.PtrToStringBSTR(ptr), Salt, 1000))
                {
                    // Both keys come from one PBKDF2 stream: the first 32 bytes encrypt and the
                    // next 32 sign. Swapping the two calls would stop every existing text from
                    // decrypting.
                    encKey = derive.GetBytes(32);
                    macKey = derive.GetBytes(32);
                }
            }
            finally
            {
                // Runs even when derivation throws, zeroing and freeing the unmanaged copy of the
                // key.
                Marshal.ZeroFreeBSTR(ptr);
            }
        }

        private static string toHex(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("X2")));
        }
    }
}
