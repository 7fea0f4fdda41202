/*
 * Runs the EasyIntegrator from end to end. A card sale through Transaction must fill
 * ResultsFields, including a masked account and the receipt's license name. A LogMessage sent on
 * MessageBus must appear in an EIServer log file. The location id is expected to come from the
 * setup.
 */
using System;
using System.IO;
using System.Linq;
using Messaging;
using Messaging.Messages;
using Xunit;

namespace HardwareLibrary.Tests
{
    public class EasyIntegratorTests
    {
        [Fact]
        public void SaleThroughTransactionReachesResultsFields()
        {
            using (new StandIns("local"))
            {
                var ei = Setup.NewEasyIntegrator();
                ei.TransFields.AmountTotal = 24.95M;
                ei.TransFields.AccountData = Setup.Track2("4111111111111111");

                Assert.True(ei.Transaction("CreditSale"));
                Assert.Equal("CreditSale", ei.ResultsFields.TransactionType);
                // The 16-digit number keeps its first six and last four digits: 4111111111111111
                // becomes 411111******1111.
                Assert.Equal("411111******1111", ei.ResultsFields.MaskedAccount);
                Assert.Equal(24.95M, ei.ResultsFields.AmountProcessed);
                Assert.False(string.IsNullOrEmpty(ei.ResultsFields.ApprovalNumberResult));
                Assert.Equal("Corner Market", ((ReceiptFields)ei.ResultsFields.receiptFields).LicenseName);
            }
        }

        [Fact]
        public void LogMessageReachesTheLogFile()
        {
            // The returned instance is discarded; the call is made only for what it sets up before
            // the message is sent.
            Setup.NewEasyIntegrator();
            // The Guid makes the marker unique, so text from an earlier run cannot satisfy the
            // check.
            string marker = "log-marker-" + Guid.NewGuid();

            MessageBus.Send(new LogMessage { Text = marker });

            // The folder is the Log\EIServer subfolder of the directory that holds
            // Log.GetLogPath().
            string folder = Path.Combine(Path.GetDirectoryName(Log.GetLogPath()), "Log", "EIServer");
            Assert.Contains(Directory.GetFiles(folder, "*Cip*Ei.log"), f => ReadShared(f).Contains(marker));
        }

        [Fact]
        public void LocationIdComesFromTheSetupBeforeVtsIsAsked()
        {
            var ei = Setup.NewEasyIntegrator(reportingEndpoint: "Production");

            // With the Production reporting endpoint, the value given in the setup is expected
            // back.
            Assert.Equal("LOC-1001", ei.GetLocationId(false));
        }

        private static string ReadShared(string file)
        {
            // FileShare.ReadWrite lets the file open while the logger still holds it for writing;
            // a plain read share would fail in that case.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }
}
