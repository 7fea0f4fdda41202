/*
 * Builds IDTech enhanced-format swipes as hex text and feeds them to
 * IDTechEncryptionFormat.parseEncryptedSwipe. A well-formed swipe must fill the name, masked
 * account, expiry, card type and entry method. Account data must be the clear tracks for encode
 * type 84 and the Base64 of the whole swipe for 80. A swipe with one field off by one must be
 * refused with its message, and a swipe without track 1 must throw EncryptionException.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace HardwareLibrary.Tests
{
    public class EncryptedSwipeTests
    {
        /// <summary>
        /// Expiry 2812 is expected back as 1228, and DOE/JOHN as JOHN DOE.
        /// </summary>
        private const string Track1 = "%B411111******1111^DOE/JOHN^2812?";
        private const string Track2 = ";411111******1111=2812?";

        [Theory]
        [InlineData("80", 0)]
        [InlineData("84", 0)]
        [InlineData("84", 40)]
        public void EnhancedSwipeIsParsedIntoTheFields(string encodeType, int track3Length)
        {
            var ei = Setup.NewEasyIntegrator();
            bool sendGiftAsIs = false;
            string error = null;

            Assert.True(new IDTechEncryptionFormat().parseEncryptedSwipe(ei, ref sendGiftAsIs, Swipe(encodeType, track3Length: track3Length), ref error));

            Assert.False(sendGiftAsIs);
            Assert.True(ei.TransFields.isSwipe);
            Assert.True(ei.TransFields.wasSwipeEncrypted);
            Assert.Equal("JOHN DOE", ei.TransFields.BillingName);
            Assert.Equal("411111******1111", ei.ResultsFields.MaskedAccount);
            Assert.Equal("1228", ei.ResultsFields.AccountExpiryDate);
            Assert.Equal("VI", ei.ResultsFields.AccountCardType);
            Assert.Equal("Swiped", ei.ResultsFields.AccountEntryMethod);
            if (encodeType == "84")
                Assert.Equal(Track1 + Track2, ei.TransFields.AccountData);
            else
            {
                // the whole swipe as bytes, its clear tracks turned to hex like the rest
                byte[] sent = Convert.FromBase64String(ei.TransFields.AccountData);
                // The leading 02 and trailing 03 hex pairs decode to the STX and ETX bytes.
                Assert.Equal(new byte[] { 0x02, 0x03 }, new[] { sent.First(), sent.Last() });
                Assert.Contains(Track1 + Track2, Encoding.ASCII.GetString(sent));
            }
        }

        [Theory]
        [InlineData(1, 0, 0, "Invalid LRC. ")]
        [InlineData(0, 1, 0, "Invalid CheckSum. ")]
        [InlineData(0, 0, 1, "Invalid Swipe Length. ")]
        public void DamagedSwipeIsRefused(int lrcDelta, int checkSumDelta, int lengthDelta, string expected)
        {
            var ei = Setup.NewEasyIntegrator();
            bool sendGiftAsIs = false;
            string error = null;

            // Each delta spoils exactly one field by one, so only its own error message should be
            // produced.
            Assert.False(new IDTechEncryptionFormat().parseEncryptedSwipe(ei, ref sendGiftAsIs, Swipe("80", lrcDelta, checkSumDelta, lengthDelta), ref error));

            Assert.Equal(expected, error);
            // The masked account stays empty, so nothing is written to the results before the
            // swipe is refused.
            Assert.Equal("", ei.ResultsFields.MaskedAccount);
        }

        [Fact]
        public void SwipeWithoutTrack1IsAnEncryptionError()
        {
            var ei = Setup.NewEasyIntegrator();
            bool sendGiftAsIs = false;
            string error = null;

            var thrown = Assert.Throws<EncryptionException>(() => new IDTechEncryptionFormat().parseEncryptedSwipe(ei, ref sendGiftAsIs, Swipe("80", track1: ""), ref error));

            Assert.Equal("No Track 1 Found", thrown.Message);
            Assert.Equal("No Track 1 Found", error);
        }

        /// <summary>
        /// An IDTech enhanced-format swipe: STX, the data length (low byte first), the card encode type, the track
        /// status, the three track lengths, which tracks have a clear mask and which encrypted data, the masks,
        /// the encrypted tracks (each padded to 8 bytes; track 3 has no mask) and the KSN in hex, then LRC and checksum of the data and ETX.
        /// </summary>
        private static string Swipe(string encodeType, int lrcDelta = 0, int checkSumDelta = 0, int lengthDelta = 0, string track1 = Track1, int track3Length = 0)
        {
            // Bit 1 marks track 1 and bit 2 marks track 2: 3 means both tracks and 2 means track 2
            // only. A track 3 adds 4 to the encrypted flags only, because track 3 has no mask.
            int mask = track1.Length > 0 ? 3 : 2;
            // Example: mask 3 with a 40-byte track 3 gives 0x80|3|4 = 0x87, written as 87.
            string data = encodeType + "3F" + Hex(track1.Length) + Hex(Track2.Length) + Hex(track3Length) + Hex(mask) + Hex(0x80 | mask | (track3Length > 0 ? 4 : 0)) + track1 + Track2 +
                          new string('A', Padded(track1.Length)) + new string('B', Padded(Track2.Length)) + new string('C', Padded(track3Length)) + "62994900000000000001";
            // Both values run over the ASCII codes of the data text as it stands, hex characters
            // and clear tracks alike. The byte checksum wraps modulo 256.
            byte lrc = 0, checkSum = 0;
            foreach (byte b in Encoding.ASCII.GetBytes(data))
            {
                lrc ^= b;
                checkSum += b;
            }
            // The length counts characters of the data text; lengthDelta 1 makes the stated length
            // disagree with it.
            int length = data.Length + lengthDelta;
            // The length goes low byte first: 300 becomes 2C then 01. The & 0xFF keeps a shifted
            // LRC or checksum to two digits, so 0xFF plus 1 becomes 00.
            return "02" + Hex(length & 0xFF) + Hex(length >> 8) + data + Hex((lrc + lrcDelta) & 0xFF) + Hex((checkSum + checkSumDelta) & 0xFF) + "03";
        }

        private static int Padded(int trackLength)
        {
            // A track of n bytes takes 2n hex characters, rounded up to a multiple of 16
            // characters, which is 8 bytes. Example: track 2 has 23 characters, so (46 + 15) / 16
            // * 16 = 48. A length of 0 gives 0.
            return (trackLength * 2 + 15) / 16 * 16;
        }

        private static string Hex(int value)
        {
            // X2 gives at least two uppercase hex digits; values above 255 give more, which is why
            // callers mask with 0xFF.
            return value.ToString("X2");
        }
    }
}
