/*
 * Exercises TSLClass against an EasyIntegrator whose LocationId is set per test: starting a
 * transaction, sending sale results and reading them back by id, queuing a result in the
 * missing-transaction logs while the "tsl" StandIns is stopped and seeing it resent once it runs
 * again, and building reports. Sales come from a real CreditSale on a test track-2 card, so
 * ResultsFields carries the UniqueTransID that later lookups use. Work that TSLClass may finish
 * after a call returns is awaited through Poll, which retries a read every 100 ms for up to 20
 * seconds.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace HardwareLibrary.Tests
{
    public class TslTests
    {
        [Fact]
        public void BeginTransactionRegistersTheComputerAndTakesItsIdsFromTsl()
        {
            // A fresh location has no Computer.txt yet, so BeginTransaction must register the
            // computer; the finally block removes what that registration wrote even when an
            // assertion fails.
            string location = VtsTests.NewLocation();
            try
            {
                using (new StandIns("tsl", "vts"))
                {
                    var ei = NewEi(location);
                    var tsl = new TSLClass(ei);
                    tsl.BeginTransaction();

                    // ExternalTransactionId may still be empty when BeginTransaction returns, so
                    // the test waits for it.
                    Poll(() => tsl.ExternalTransactionId);
                    // The CID must equal the id written to the location's Computer.txt, so both
                    // sides agree on one computer id.
                    Assert.Equal(File.ReadAllText(VtsTests.ComputerFile(location)), tsl.CID);
                    // The token looked up by the external id must carry the local TransactionId as
                    // text and InitialDate as its creation date.
                    var token = tsl.GetTransactionToken(ei, tsl.ExternalTransactionId);
                    Assert.Equal(tsl.TransactionId.ToString(), token.TransactionId);
                    Assert.Equal(tsl.InitialDate, token.CreationDate);
                }
            }
            finally
            {
                VtsTests.Forget(location);
            }
        }

        [Fact]
        public void BeginTransactionWithoutTslMakesItsIdsLocally()
        {
            // No StandIns scope is opened here.
            var tsl = new TSLClass(NewEi(VtsTests.NewLocation()));
            tsl.BeginTransaction();

            Poll(() => tsl.ExternalTransactionId);
            // The local external id is the first 10 hex digits of TransactionId in "N" form; for
            // example, a Guid 0123456789abcdef... gives "0123456789".
            Assert.Equal(tsl.TransactionId.ToString("N").Substring(0, 10), tsl.ExternalTransactionId);
        }

        [Fact]
        public void SentResultIsReadBackByTokenAndDetails()
        {
            using (new StandIns("local"))
            using (new StandIns("tsl"))
            {
                var ei = Sale(VtsTests.NewLocation(), 18.40M);
                var tsl = new TSLClass(ei);
                tsl.SendData();

                // The details may appear only after SendData returns. The masked account keeps
                // just the last four digits of 4111111111111111.
                var details = Poll(() => tsl.GetTransaction(ei.ResultsFields.UniqueTransID));
                Assert.Equal("CreditSale", details.TransactionType);
                Assert.Equal(18.40M, details.AmountProcessed);
                Assert.Equal("****1111", details.MaskedAccount);
                var token = tsl.GetTransactionToken(ei, ei.ResultsFields.UniqueTransID);
                Assert.Equal(ei.ResultsFields.AccountExpiryDate, token.AccountExpiryDate);
                // Unknown references answer null from both lookups rather than throwing.
                Assert.Null(tsl.GetTransaction("NO-SUCH-REF"));
                Assert.Null(tsl.GetTransactionToken(ei, "NO-SUCH-REF"));
            }
        }

        /// <summary>
        /// Runs once through SendData and once through SendRecoveredTransaction; each must fall
        /// back to the missing-transaction logs.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ResultSentWhileTslIsAwayIsResentWhenItIsBack(bool recovered)
        {
            using (new StandIns("local"))
            using (var server = new StandIns("tsl"))
            {
                // Stopped before the sale, so the send cannot reach TSL and the result has to land
                // in a MissingTransactionResult log.
                server.Stop();
                var ei = Sale(VtsTests.NewLocation(), 5.25M);
                var away = new TSLClass(ei);
                if (recovered) away.SendRecoveredTransaction(); else away.SendData();
                // Matching this sale's own UniqueTransID entry keeps entries that other tests left
                // in the same logs from counting.
                string entry = "\"UniqueTransID\":\"" + ei.ResultsFields.UniqueTransID + "\"";
                Poll(() => MissingFiles().Any(f => File.ReadAllText(f).Contains(entry)) ? entry : null);
                server.Start();

                // The test relies on a later, unrelated SendData from a new TSLClass to resend the
                // queued 5.25 result.
                var back = new TSLClass(Sale(VtsTests.NewLocation(), 6.75M));
                back.SendData();

                Assert.Equal(5.25M, Poll(() => back.GetTransaction(ei.ResultsFields.UniqueTransID)).AmountProcessed);
                // The read returns null while any log still holds the entry, so this waits until
                // the entry has been removed everywhere.
                Poll(() => MissingFiles().Any(f => File.ReadAllText(f).Contains(entry)) ? null : entry);
            }
        }

        [Fact]
        public void SendRecoveredTransactionStoresTheResultAtOnce()
        {
            using (new StandIns("local"))
            using (new StandIns("tsl"))
            {
                var tsl = new TSLClass(Sale(VtsTests.NewLocation(), 9.99M));
                // Unlike SendData, the stored result is readable straight after the call without
                // polling.
                tsl.SendRecoveredTransaction();

                Assert.NotEqual(Guid.Empty, tsl.TransactionId);
                Assert.Equal(9.99M, tsl.GetTransaction(tsl.TransactionId.ToString()).AmountProcessed);
            }
        }

        /// <summary>
        /// Two sales land at the tested location (12.00 + 30.50 = 42.50) and one at another. CSV
        /// lines minus one header give the row count; other formats lose two lines. Example:
        /// Summary/Csv gives the single row "CreditSale,2,42.50", and a range in 2000 finds none.
        /// </summary>
        [Theory]
        [InlineData("Transactions", "Csv", "", "", "12.00,", 2)]
        [InlineData("Transactions", "", "2000-01-01", "2000-12-31", "Transactions report", 0)]
        [InlineData("Summary", "Csv", "2000-01-01", "2999-12-31", "CreditSale,2,42.50", 1)]
        public void GetReportBuildsTheNamedReportOfTheLocation(string name, string format, string from, string to, string expected, int rows)
        {
            using (new StandIns("local"))
            using (new StandIns("tsl"))
            {
                string location = VtsTests.NewLocation();
                new TSLClass(Sale(location, 12.00M)).SendRecoveredTransaction();
                new TSLClass(Sale(location, 30.50M)).SendRecoveredTransaction();
                new TSLClass(Sale(VtsTests.NewLocation(), 7.00M)).SendRecoveredTransaction();
                var ei = NewEi(location);
                ei.TransFields.ReportName = name;
                ei.TransFields.Format = format;
                ei.TransFields.fromDate = from;
                ei.TransFields.toDate = to;

                Assert.True(new TSLClass(ei).GetReport());
                // Trimming first keeps a trailing newline from counting as an extra line.
                string[] lines = ei.ReportsFields.ReportData.Trim().Split('\n');
                Assert.Contains(expected, ei.ReportsFields.ReportData);
                Assert.Equal(rows, lines.Length - (format == "Csv" ? 1 : 2));
            }
        }

        [Theory]
        [InlineData("", "Please specify report name.")]
        [InlineData("Refunds", "Unknown report Refunds-TSL")]
        public void GetReportAnswersWhyItHasNoReport(string name, string message)
        {
            using (new StandIns("tsl"))
            {
                var ei = NewEi(VtsTests.NewLocation());
                ei.TransFields.ReportName = name;

                Assert.False(new TSLClass(ei).GetReport());
                // An empty name and an unknown name each fail with their own message; the unknown
                // one is echoed with a "-TSL" suffix.
                Assert.Equal(message, ei.ResultsFields.ResultMessage);
            }
        }

        private static EasyIntegrator NewEi(string location)
        {
            var ei = Setup.NewEasyIntegrator();
            ei.ConfigFields.LocationId = location;
            return ei;
        }

        private static EasyIntegrator Sale(string location, decimal amount)
        {
            var ei = NewEi(location);
            ei.TransFields.AmountTotal = amount;
            ei.TransFields.AccountData = Setup.Track2("4111111111111111");
            Assert.True(ei.Transaction("CreditSale"));
            return ei;
        }

        private static string[] MissingFiles()
        {
            // A null answer from GetMissingTransactionLogs becomes an empty array, so callers can
            // always enumerate.
            return Log.GetMissingTransactionLogs("MissingTransactionResult.txt")?.ToArray() ?? new string[0];
        }

        /// <summary>
        /// Calls read every 100 ms until it gives a value that is neither null nor the empty
        /// string, or throws TimeoutException after 20 seconds of clock time. For example, Poll(()
        /// =&gt; tsl.ExternalTransactionId) keeps waiting while the id is "".
        /// </summary>
        internal static T Poll<T>(Func<T> read) where T : class
        {
            for (var until = DateTime.Now.AddSeconds(20); DateTime.Now < until; Thread.Sleep(100))
            {
                T value = read();
                if (value != null && !"".Equals(value)) return value;
            }
            throw new TimeoutException("nothing came within 20 seconds");
        }
    }
}
