/*
 * Checks the version and processor text from EIVersion and ConfigFields, plus CommunicationFields'
 * mode banners and URL choice under failover and test mode. The expected strings show the shape: a
 * base "5.2.1", optionally followed by "-" and a shortened proxy version. EIVersion.ProxyVersion
 * is static and shared, so the test that sets it restores "" in a finally block.
 */
using System.Windows.Forms;
using Xunit;

namespace HardwareLibrary.Tests
{
    public class VersionTests
    {
        [Fact]
        public void SetBarShowsVersionAndProcessor()
        {
            var ei = Setup.NewEasyIntegrator();
            using (var strip = new StatusStrip())
            {
                // setBar writes into the first two items, so the strip needs two labels: the
                // version goes first and the processor second.
                strip.Items.Add(new ToolStripStatusLabel());
                strip.Items.Add(new ToolStripStatusLabel());

                ((ConfigFields)ei.ConfigFields).setBar(strip);

                Assert.Equal("Version 5.2.1", strip.Items[0].Text);
                Assert.Equal("Processor: Local Server - localhost", strip.Items[1].Text);
            }
        }

        /// <summary>
        /// Only "Local Server" gets " - " and the machine name appended; other processors show just
        /// their name.
        /// </summary>
        [Theory]
        [InlineData("Local Server", "Processor: Local Server - localhost")]
        [InlineData("MivoNo.net", "Processor: MivoNo.net")]
        public void BarProcessorNamesTheMachineOnlyOfALocalProcessor(string processor, string expected)
        {
            Assert.Equal(expected, ((ConfigFields)Setup.NewEasyIntegrator(processor).ConfigFields).barProcessor());
        }

        [Fact]
        public void VersionsCarryTheRunningModeAndTheProxyVersion()
        {
            Assert.Equal("5.2.1.0", EIVersion.VersionNumber());
            Assert.Equal("5.2.1 Secure Mode", EIVersion.GetVersion(true));
            Assert.Equal("Secure Mode", EIVersion.runningMode());
            // Even with no proxy version set, getVersions ends with "-".
            Assert.Equal("5.2.1.0-", EIVersion.getVersions());
            EIVersion.ProxyVersion = "EI OCX 4.1 Build 7";
            try
            {
                // GetVersion(false) appends the shortened proxy version, while GetVersion(false,
                // false) leaves it off.
                Assert.Equal("5.2.1-OCX4.1.7", EIVersion.GetVersion(false));
                Assert.Equal("5.2.1.0-OCX4.1.7", EIVersion.getVersions());
                Assert.Equal("5.2.1", EIVersion.GetVersion(false, false));
                using (var label = new ToolStripStatusLabel())
                {
                    EIVersion.setBarVersion(label);
                    Assert.Equal("Version 5.2.1-OCX4.1.7", label.Text);
                }
            }
            finally
            {
                EIVersion.ProxyVersion = "";
            }
        }

        /// <summary>
        /// Expected shortenings, for example "3.1 build 12" becomes "3.1.12" and "EI OCX 4.1 Build
        /// 7" becomes "OCX4.1.7".
        /// </summary>
        [Theory]
        [InlineData("EI OCX 4.1 Build 7", "OCX4.1.7")]
        [InlineData("Proxy.dll v2.0", "DLL.2.0")]
        [InlineData("3.1 build 12", "3.1.12")]
        public void ShortVersion(string proxy, string expected)
        {
            Assert.Equal(expected, EIVersion.shortVersion(proxy));
        }

        /// <summary>
        /// The gift banner follows giftFailOver, the normal banner follows failOver, and test mode
        /// adds its own text; "Local Server" gives "" even with every flag set. mode() matches the
        /// non-gift answer, so "" is expected whenever the row is a gift row.
        /// </summary>
        [Theory]
        [InlineData("Local Server", true, true, true, false, "")]
        [InlineData("MivoNo.net", true, false, true, false, " [SYSTEM ON GATEWAY FAILOVER] ****** TEST MODE ******")]
        [InlineData("MivoNo.net", false, true, false, true, " [GIFT SYSTEM ON GATEWAY FAILOVER]")]
        public void ModeTellsFailoverAndTestMode(string processor, bool failOver, bool giftFailOver, bool inTestMode, bool isGift, string expected)
        {
            var communication = (CommunicationFields)Setup.NewEasyIntegrator(processor).CommunicationFields;
            communication.failOver = failOver;
            communication.giftFailOver = giftFailOver;
            communication.InTestMode = inTestMode;

            Assert.Equal(expected, communication.mode(isGift));
            Assert.Equal(isGift ? "" : expected, communication.mode());
        }

        [Theory]
        [InlineData(false, false, "https://secure.mivono.example/soap/gate/YOUR_GATEWAY_KEY", "www.mivonogserver1.example")]
        [InlineData(true, false, "https://secure2.mivono.example/soap/gate/YOUR_GATEWAY_KEY", "www.mivonogserver2.example")]
        [InlineData(false, true, "https://sandbox.mivono.example/soap/gate/YOUR_GATEWAY_KEY", "www.mivonotestserver.example")]
        [InlineData(true, true, "https://sandbox.mivono.example/soap/gate/YOUR_GATEWAY_KEY", "www.mivonogift2.example")]
        public void UrlsFollowFailoverAndTestMode(bool failOver, bool inTestMode, string url, string giftUrl)
        {
            var ei = Setup.NewEasyIntegrator("MivoNo.net", communicationAttributes: "GiftTestSecondaryURL=\"mivonogift2.example\"");
            // Both failover flags are set together, so each row covers the normal URL and the gift
            // URL in the same state.
            ei.CommunicationFields.failOver = ei.CommunicationFields.giftFailOver = failOver;
            ei.CommunicationFields.InTestMode = inTestMode;

            Assert.Equal(url, ei.CommunicationFields.getURL());
            Assert.Equal(giftUrl, ei.CommunicationFields.getGiftPrimaryURL());
        }
    }
}
