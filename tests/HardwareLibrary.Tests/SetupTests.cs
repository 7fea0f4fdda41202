/*
 * Tests how ConfigFields and CommunicationFields write the setup and read it back. Write has both
 * field sets put their attributes into one Params element, which populate on a second
 * EasyIntegrator reads again, and Plain turns that element into comparable text without the secret
 * attributes. Other tests edit the written element to trigger the integrity check, run the
 * processor predicates over a table of cases, and capture logIt output with RecordingLog.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CipDevice.Interface;
using Messaging;
using Messaging.Messages;
using Xunit;

namespace HardwareLibrary.Tests
{
    public class SetupTests
    {
        [Fact]
        public void SetupWrittenBySetParametersReadsBackEqualAndUntampered()
        {
            // The attribute texts are spliced into the ConfigFields and CommunicationFields
            // elements that Setup.NewEasyIntegrator loads.
            var ei = Setup.NewEasyIntegrator(configAttributes: "UseTips=\"True\" ScreenNumber=\"3\"", communicationAttributes: "UserName=\"clerk\"");
            var config = (ConfigFields)ei.ConfigFields;
            config.security = "s3cret";
            config.EncryptedSwipe = true;
            ei.CommunicationFields.GiftServerPassword = "gift-pw";
            XmlElement written = Write(ei);

            var copy = Setup.NewEasyIntegrator();
            var copyConfig = (ConfigFields)copy.ConfigFields;
            // The second argument is the one the tamper test below calls quietly; false means a
            // mismatch would be flagged and alerted.
            copyConfig.populate(written, false);
            copy.CommunicationFields.populate(written);

            // Secrets must not appear as plain text in the written setup, yet must read back to
            // their values.
            Assert.NotEqual("s3cret", written.GetAttribute("Security"));
            Assert.NotEqual("gift-pw", written.GetAttribute("GiftServerPassword"));
            Assert.Equal("s3cret", copyConfig.security);
            Assert.Equal("gift-pw", copy.CommunicationFields.GiftServerPassword);
            // An unedited setup must pass the integrity check.
            Assert.False(copyConfig.isTampered);
            Assert.True(copyConfig.EncryptedSwipe);
            // every attribute but the freshly encrypted secrets is written again the same
            Assert.Equal(Plain(written), Plain(Write(copy)));
            Assert.Contains("UseTips=True", Plain(written));
            Assert.Contains("ScreenNumber=3", Plain(written));
            Assert.Contains("UserName=clerk", Plain(written));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EditedEncryptedSwipeIsSeenAsTamperedAndForcesItOn(bool quietly)
        {
            var ei = Setup.NewEasyIntegrator();
            var config = (ConfigFields)ei.ConfigFields;
            config.security = "s3cret";
            config.EncryptedSwipe = true;
            XmlElement written = Write(ei);
            // Editing the written element after it was produced gives populate an edited setup to
            // detect.
            written.SetAttribute("EncryptedSwipe", "False");
            var alerts = new List<string>();
            MessageBus.Receive<ShowExceptionMessage>(alerts, m => alerts.Add(m.Message));
            try
            {
                config.populate(written, quietly);
            }
            finally
            {
                // Unregistering in finally keeps this handler from catching alerts of later tests,
                // even if populate throws.
                MessageBus.UnRegister<ShowExceptionMessage>(alerts);
            }

            // In both modes the False in the edited attribute is overridden and the swipe stays
            // encrypted.
            Assert.True(config.EncryptedSwipe);
            Assert.Equal(!quietly, config.isTampered);
            // Quiet population neither sets isTampered nor sends the alert; otherwise exactly one
            // ShowExceptionMessage starts with the integrity text.
            Assert.Equal(quietly ? 0 : 1, alerts.Count(a => a.StartsWith("The Integrity of the Setup")));
        }

        [Theory]
        [InlineData("Local Server", "CreditSale", true, false, false, false, true)]
        [InlineData("mivono.NET", "CreditSale", false, true, true, false, true)]
        [InlineData("MivoNoGateway", "CreditSale", false, false, false, true, true)]
        [InlineData("MivoNoGateway", "GiftRedeem", false, false, true, true, true)]
        [InlineData("Canada", "CreditSale", false, false, false, false, false)]
        public void ProcessorChecks(string processor, string transType, bool local, bool mivoNoNet, bool customerMode, bool rapidConnect, bool valid)
        {
            var ei = Setup.NewEasyIntegrator(processor);
            var config = (ConfigFields)ei.ConfigFields;
            // TransType matters: MivoNoGateway is in customer mode for GiftRedeem but not for
            // CreditSale.
            ei.TransFields.TransType = transType;

            Assert.Equal(local, config.isLocalServer());
            Assert.Equal(mivoNoNet, config.isMivoNoNet());
            Assert.Equal(customerMode, config.inCustomerMode());
            Assert.Equal(rapidConnect, config.IsRapidConnect());
            Assert.Equal(valid, config.isValidProcessor());
        }

        [Fact]
        public void LogItLogsTheSetup()
        {
            var ei = Setup.NewEasyIntegrator(configAttributes: "EncryptedSwipe=\"True\" UseTips=\"True\"");
            var log = new RecordingLog();

            ((ConfigFields)ei.ConfigFields).logIt(log);

            // Single requires logIt to write exactly one line, holding each setting as " - Name:
            // Value - ".
            Assert.Contains(" - Processor: Local Server - ", log.Lines.Single());
            Assert.Contains(" - EncryptedSwipe: True - ", log.Lines.Single());
            Assert.Contains(" - UseTips: True - ", log.Lines.Single());
        }

        private static XmlElement Write(EasyIntegrator ei)
        {
            // Config goes first, then communication, into the same fresh element, so both sets
            // share one attribute list.
            XmlElement parameters = TestXml.Parse("<Params/>");
            ei.ConfigFields.setParameters(parameters);
            ei.CommunicationFields.setParameters(parameters);
            return parameters;
        }

        private static string Plain(XmlElement setup)
        {
            // These three are left out so the comparison does not depend on their encrypted text;
            // the other attributes keep their written order.
            var secrets = new[] { "Security", "TestModeSecurity", "GiftServerPassword" };
            return string.Join(" ", setup.Attributes.OfType<XmlAttribute>().Where(a => !secrets.Contains(a.Name)).Select(a => a.Name + "=" + a.Value));
        }
    }

    /// <summary>
    /// An ILog that keeps what it is given.
    /// </summary>
    internal sealed class RecordingLog : ILog
    {
        /// <summary>
        /// Keeps every call's text in order; verbosity and shouldMask are ignored, so nothing is
        /// masked here.
        /// </summary>
        public readonly List<string> Lines = new List<string>();

        public void log(string st, Verbosity verbosity = Verbosity.Info) { Lines.Add(st); }
        public void log(string st, Verbosity verbosity, bool shouldMask = true) { Lines.Add(st); }
        public void logRequest(string xmlParams, Verbosity verbosity) { Lines.Add(xmlParams); }
        public void logReply(string xmlParams, Verbosity verbosity) { Lines.Add(xmlParams); }
    }
}
