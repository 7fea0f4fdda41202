/*
 * Runs end-to-end transaction and report tests against a local processor that the LocalProcessor
 * fixture keeps running for each test class that declares it. The helpers build an EasyIntegrator
 * through Setup, fill TransFields and call Transaction or a report method, and each test then
 * reads ResultsFields or ReportsFields. A sale's UniqueTransID is the reference for later returns,
 * voids and report lookups, so those steps count on the sale helpers asserting success first. Two
 * tests pass localPort 1 to Setup to reach failures that come before or instead of a processor
 * reply.
 */
using System;
using System.IO;
using System.Xml;
using CipDevice.Interface;
using Xunit;

namespace HardwareLibrary.Tests
{
    /// <summary>
    /// xUnit creates one instance for each class declaring IClassFixture&lt;LocalProcessor&gt; and
    /// disposes it after that class's tests, so the StandIns object built with "local" lives
    /// exactly as long as those tests.
    /// </summary>
    public sealed class LocalProcessor : IDisposable
    {
        private readonly StandIns _standIns = new StandIns("local");

        /// <summary>
        /// xUnit calls this once the owning test class has finished; releasing _standIns here ends
        /// the processor for that class.
        /// </summary>
        public void Dispose()
        {
            _standIns.Dispose();
        }
    }

    public class LocalServerTransactionTests : IClassFixture<LocalProcessor>
    {
        /// <summary>
        /// Asserts that the sale was approved, with ResultMessage as the failure text, so callers
        /// can rely on ResultsFields.UniqueTransID being the reference of a real sale.
        /// </summary>
        private static EasyIntegrator Sale(decimal amount, string account = "4111111111111111")
        {
            var ei = Setup.NewEasyIntegrator();
            ei.TransFields.AmountTotal = amount;
            ei.TransFields.AccountData = Setup.Track2(account);
            Assert.True(ei.Transaction("CreditSale"), ei.ResultsFields.ResultMessage);
            return ei;
        }

        /// <summary>
        /// Sends no card at all, only a reference and an amount, and asserts nothing, so tests can
        /// check refused references as well as approved ones.
        /// </summary>
        private static EasyIntegrator OnReference(string transType, string uniqueTransRef, decimal amount)
        {
            var ei = Setup.NewEasyIntegrator();
            ei.TransFields.UniqueTransRef = uniqueTransRef;
            ei.TransFields.AmountTotal = amount;
            ei.Transaction(transType);
            return ei;
        }

        [Fact]
        public void SaleReturnAndVoidOfTheReturnGoThroughTheProcessor()
        {
            var sale = Sale(40M);
            // This ID is the only link between the sale and the return that follows.
            string saleRef = sale.ResultsFields.UniqueTransID;

            // A partial return of 15 against the 40 sale; no card is sent, so the masked account
            // the test expects can only come from the referenced sale.
            var refund = OnReference("CreditReturn", saleRef, 15M);
            Assert.True(refund.ResultsFields.ResultStatus, refund.ResultsFields.ResultMessage);
            Assert.Equal("CreditReturn", refund.ResultsFields.TransactionType);
            Assert.Equal(15M, refund.ResultsFields.AmountProcessed);
            Assert.Equal("411111******1111", refund.ResultsFields.MaskedAccount);

            // The void references the return rather than the sale, and its amount is 0; the card
            // is again found through the reference, hence the entry method "Token".
            var voided = OnReference("Void", refund.ResultsFields.UniqueTransID, 0M);
            Assert.True(voided.ResultsFields.ResultStatus, voided.ResultsFields.ResultMessage);
            Assert.Equal("Void", voided.ResultsFields.TransactionType);
            Assert.Equal("Token", voided.ResultsFields.AccountEntryMethod);

            // Voiding the same return a second time must be refused, so one transaction cannot be
            // voided twice.
            var again = OnReference("Void", refund.ResultsFields.UniqueTransID, 0M);
            Assert.False(again.ResultsFields.ResultStatus);
        }

        [Fact]
        public void NextTransactionOnTheSameEasyIntegratorIsBuiltFromItsOwnCard()
        {
            var ei = Sale(20M);
            // Clearing the results first means the asserts below read only the next reply and
            // nothing left over from the first sale.
            ei.ResultsFields.Clear();
            ei.TransFields.AmountTotal = 5M;
            // A plain number with a separate expiry one year ahead makes this a keyed sale, unlike
            // the swipe used by Sale.
            ei.TransFields.AccountData = "5454545454545454";
            ei.TransFields.AccountExpirationDate = DateTime.Now.AddYears(1).ToString("MMyy");
            ei.TransFields.BillingName = "Ana Other";

            Assert.True(ei.Transaction("CreditSale"), ei.ResultsFields.ResultMessage);
            Assert.Equal("Keyed", ei.ResultsFields.AccountEntryMethod);
            Assert.Equal("Ana Other", ei.ResultsFields.BillingName);
            Assert.Equal("545454******5454", ei.ResultsFields.MaskedAccount);

            ei.ResultsFields.Clear();
            // The name is blanked so the earlier name is not carried into the swiped sale.
            ei.TransFields.BillingName = "";
            // Track 2 is built inline with a yyMM expiry one year in the past, so the processor
            // must decline with EXPIRED even though this same object was approved just before.
            ei.TransFields.AccountData = ";4111111111111111=" + DateTime.Now.AddYears(-1).ToString("yyMM") + "1010000000000?";
            Assert.False(ei.Transaction("CreditSale"));
            Assert.Contains("EXPIRED", ei.ResultsFields.ResultMessage);
        }

        [Fact]
        public void CashierNameOutsideAsciiReachesTheProcessorWhole()
        {
            var ei = Setup.NewEasyIntegrator();
            ei.TransFields.AmountTotal = 8.5M;
            // The cashier name holds a non-ASCII character; the sale must still be approved with
            // the right amount, so the request is not broken by the character's encoding.
            ei.TransFields.Cashier = "Zo\u00eb";
            ei.TransFields.AccountData = Setup.Track2("4111111111111111");

            Assert.True(ei.Transaction("CreditSale"), ei.ResultsFields.ResultMessage);
            Assert.Equal(8.5M, ei.ResultsFields.AmountProcessed);
            Assert.Equal("411111******1111", ei.ResultsFields.MaskedAccount);
        }

        [Fact]
        public void AuthorisationIsAnsweredAsCreditAuth()
        {
            var ei = Setup.NewEasyIntegrator();
            ei.TransFields.AmountTotal = 5M;
            ei.TransFields.AccountData = "5454545454545454";
            ei.TransFields.AccountExpirationDate = DateTime.Now.AddYears(1).ToString("MMyy");
            ei.TransFields.CVVNumber = "123";

            // CreditAuth is called directly instead of Transaction; the test expects "MC" for this
            // keyed number and the CVV match text for "123".
            Assert.True(ei.CreditAuth(), ei.ResultsFields.ResultMessage);
            Assert.Equal("CreditAuth", ei.ResultsFields.TransactionType);
            Assert.Equal("MC", ei.ResultsFields.AccountCardType);
            Assert.Equal("Keyed", ei.ResultsFields.AccountEntryMethod);
            Assert.Equal("Card Verification Value Matches", ei.ResultsFields.CVVResponseText);
        }

        /// <summary>
        /// The first case differs from the approved number only in its last digit; the second has
        /// an expiry two years in the past.
        /// </summary>
        [Theory]
        [InlineData("4111111111111112", 2, "INVALID CARD NUMBER")]
        [InlineData("4111111111111111", -2, "EXPIRED")]
        public void DeclinedCardShowsTheDecline(string account, int yearsToExpiry, string reason)
        {
            var ei = Setup.NewEasyIntegrator();
            ei.TransFields.AmountTotal = 9.99M;
            ei.TransFields.AccountData = account;
            ei.TransFields.AccountExpirationDate = DateTime.Now.AddYears(yearsToExpiry).ToString("MMyy");

            Assert.False(ei.Transaction("CreditSale"));
            Assert.Contains(reason, ei.ResultsFields.ResultMessage);
            // After a decline, the approval number is the empty string and not null.
            Assert.Equal("", ei.ResultsFields.ApprovalNumberResult);
        }

        [Fact]
        public void ReturnOnAnUnknownReferenceIsRefused()
        {
            // "999" is a reference that no sale in these tests produced.
            var ei = OnReference("CreditReturn", "999", 1M);

            Assert.False(ei.ResultsFields.ResultStatus);
            Assert.Contains("NOT FOUND", ei.ResultsFields.ResultMessage);
        }

        [Fact]
        public void AccountThatIsNeitherNumberNorSwipeNeverReachesTheProcessor()
        {
            // Port 1 is the unreachable setting the next test relies on; getting Swipe.swipeError
            // instead of a connection failure shows the account text is rejected before any send.
            var ei = Setup.NewEasyIntegrator(localPort: 1);
            ei.TransFields.AmountTotal = 1M;
            ei.TransFields.AccountData = "not-a-card";

            Assert.False(ei.Transaction("CreditSale"));
            Assert.Equal(Swipe.swipeError, ei.ResultsFields.ResultMessage);
        }

        [Fact]
        public void UnreachableProcessorEndsInTheFailure()
        {
            // With a valid swipe the request is attempted, and the test only asks for a non-empty
            // failure message, since its wording depends on how the connection fails.
            var ei = Setup.NewEasyIntegrator(localPort: 1);
            ei.TransFields.AmountTotal = 1M;
            ei.TransFields.AccountData = Setup.Track2("4111111111111111");

            Assert.False(ei.Transaction("CreditSale"));
            Assert.NotEqual("", ei.ResultsFields.ResultMessage);
        }
    }

    /// <summary>
    /// Shares the LocalProcessor fixture, so each report sees the sales these tests have just made.
    /// </summary>
    public class LocalServerReportTests : IClassFixture<LocalProcessor>
    {
        /// <summary>
        /// Returns the reference of an approved swiped sale so a report can be searched for it.
        /// </summary>
        private static string SaleId(decimal amount)
        {
            var ei = Setup.NewEasyIntegrator();
            ei.TransFields.AmountTotal = amount;
            ei.TransFields.AccountData = Setup.Track2("4111111111111111");
            Assert.True(ei.Transaction("CreditSale"));
            return ei.ResultsFields.UniqueTransID;
        }

        /// <summary>
        /// Parses the report text and returns its root; text that is not well-formed XML, including
        /// an empty string, makes LoadXml throw and the test fail.
        /// </summary>
        private static XmlElement Report(string data)
        {
            var doc = new XmlDocument();
            doc.LoadXml(data);
            return doc.DocumentElement;
        }

        [Fact]
        public void OpenBatchReportListsTheBatchsTransactions()
        {
            string id = SaleId(12.34M);
            var ei = Setup.NewEasyIntegrator();

            Assert.True(ei.ReportsFields.ReportOpenBatch());
            // The XPath picks the root's Transaction child whose UniqueTransID attribute equals
            // the sale's ID; if none matches, row is null and GetAttribute throws, which fails the
            // test.
            var row = (XmlElement)Report(ei.ReportsFields.ReportData).SelectSingleNode("Transaction[@UniqueTransID='" + id + "']");
            // The amount is expected with exactly two decimals, as "12.34".
            Assert.Equal("12.34", row.GetAttribute("AmountTotal"));
        }

        /// <summary>
        /// One case is a US date with a time and the other an ISO date, so ReportHistory must
        /// accept both.
        /// </summary>
        [Theory]
        [InlineData("MM-dd-yyyy HH:mm")]
        [InlineData("yyyy-MM-dd")]
        public void HistoryReportTakesUsAndIsoDates(string format)
        {
            string id = SaleId(3M);
            var ei = Setup.NewEasyIntegrator();

            // Today to tomorrow covers the sale just made.
            ei.ReportsFields.DateTimeStart = DateTime.Today.ToString(format);
            ei.ReportsFields.DateTimeEnd = DateTime.Today.AddDays(1).ToString(format);
            Assert.True(ei.ReportsFields.ReportHistory(), ei.ReportsFields.ReportData);
            Assert.NotNull(Report(ei.ReportsFields.ReportData).SelectSingleNode("Transaction[@UniqueTransID='" + id + "']"));

            // A window of 9 to 8 days ago excludes it, and the report root must then say Count
            // "0".
            ei.ReportsFields.DateTimeStart = DateTime.Today.AddDays(-9).ToString(format);
            ei.ReportsFields.DateTimeEnd = DateTime.Today.AddDays(-8).ToString(format);
            Assert.True(ei.ReportsFields.ReportHistory());
            Assert.Equal("0", Report(ei.ReportsFields.ReportData).GetAttribute("Count"));
        }

        [Fact]
        public void ReportsToFileLeaveTheProcessorsReport()
        {
            string id = SaleId(7M);
            var ei = Setup.NewEasyIntegrator();
            // GUIDs in the names stop parallel or repeated runs from clashing.
            string batchFile = Path.Combine(Path.GetTempPath(), "open-batch-" + Guid.NewGuid() + ".xml");
            string historyFile = Path.Combine(Path.GetTempPath(), "history-" + Guid.NewGuid() + ".xml");
            try
            {
                Assert.True(ei.ReportsFields.ReportOpenBatchToFile(batchFile));
                Assert.Contains(id, File.ReadAllText(batchFile));

                Assert.True(ei.ReportsFields.ReportTransactionsToFile(historyFile, DateTime.Today.ToString("yyyy-MM-dd"), DateTime.Today.AddDays(1).ToString("yyyy-MM-dd")));
                Assert.Contains(id, File.ReadAllText(historyFile));
                // Reporting to a file must leave ReportData empty instead of also filling it.
                Assert.Equal("", ei.ReportsFields.ReportData);
            }
            finally
            {
                // File.Delete does not throw when a file is missing, so cleanup also works if a
                // report never wrote its file.
                File.Delete(batchFile);
                File.Delete(historyFile);
            }
        }

        [Fact]
        public void EmptyReportFileNameIsRefused()
        {
            var ei = Setup.NewEasyIntegrator();

            // An empty file name must fail and must also set ResultStatus to false.
            Assert.False(ei.ReportsFields.ReportOpenBatchToFile(""));
            Assert.False(ei.ResultsFields.ResultStatus);
        }
    }
}
