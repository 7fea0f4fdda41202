using System.Linq;
using System.Text;
using Xunit;

namespace HardwareLibrary.Tests
{
    public class HatzfanaTests
    {
        [Fact]
        public void HatzfenReadsBackThroughIHatzfen()
        {
            string secret = Hatzfana.hatzfen("P@ss w0rd");

            Assert.DoesNotContain("P@ss", secret);
            Assert.Equal("P@ss w0rd", Hatzfana.iHatzfen(secret));
        }

        [Fact]
        public void OlderCrcFormatReadsBack()
        {
            Assert.Equal("Legacy-Secret", Hatzfana.iHatzfen(Legacy("Legacy-Secret")));
        }

        [Theory]
        [InlineData("wrong crc")]
        [InlineData("edited cipher")]
        [InlineData("")]
        public void TextItDidNotMakeReadsAsBlank(string kind)
        {
            string text = kind == "wrong crc" ? Legacy("Legacy-Secret") : kind == "edited cipher" ? Hatzfana.hatzfen("P@ss w0rd") : "";
            // Flipping the character at index 10 between '0' and '1' changes the text but keeps
            // its length; the empty case is left as it is.
            if (text.Length > 0) text = text.Substring(0, 10) + (text[10] == '0' ? '1' : '0') + text.Substring(11);

            Assert.Equal("", Hatzfana.iHatzfen(text));
        }

        /// <summary>
        /// The older format: the length, a pad byte and the text, each byte shifted by the key bytes that the
        /// salt picks for its place, as hex, then the CRC-32 of those bytes in lower-case hex.
        /// </summary>
        private static string Legacy(string plain)
        {
            byte[] key = Encoding.ASCII.GetBytes("KEY1KEY2");
            // The length is stored in a single byte, so the (byte) cast wraps for text over 255
            // characters.
            byte[] data = new[] { (byte)plain.Length, (byte)0x5A }.Concat(Encoding.ASCII.GetBytes(plain)).ToArray();
            for (int n = 0; n < data.Length; n++)
                data[n] = (byte)(data[n] + key[n % 8] + key[(n + 1) % 8]);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                // Bitwise reflected CRC-32 with polynomial 0xEDB88320, started at all ones and
                // complemented at the end.
                for (int i = 0; i < 8; i++) crc = (crc & 1) == 1 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            // The data is written as upper-case hex, then the eight-digit CRC in lower case.
            return string.Concat(data.Select(b => b.ToString("X2"))) + (~crc).ToString("x8");
        }
    }
}
