/*
 * Drives a gateway account through an EasyIntegrator to check its reports and batch handling. Each
 * test runs sales, returns, voids or checks, then asks for an open-batch report, a date-range
 * report, a batch close or status, a named text report, or an account test, and compares the
 * answers. Every test instance gets its own source key and its own temporary CSV path, so reports
 * hold only that test's transactions and files never collide. Dispose removes the file after each
 * test. Rows reads the CSV that the report methods write into one dictionary per data line, keyed
 * by the header names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Messaging;
using Messaging.Messages;
using Xunit;

namespace HardwareLibrary.Tests
{
    public class GatewayReportTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh key from
        /// UnusedSourceKey and its batch and report totals hold none of the other tests'
        /// transactions.
        /// </summary>
        private readonly EasyIntegrator _ei = Gateway.NewEasyIntegrator(Gateway.UnusedSourceKey());
        /// <summary>
        /// The GUID keeps tests running in parallel from writing the same file; the report methods
        /// create it only when they find transactions.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), "gw-report-" + Guid.NewGuid() + ".csv");

        public void Dispose()
        {
            // File.Delete does not throw when the file is absent, so tests whose report wrote
            // nothing still dispose cleanly.
            File.Delete(_file);
        }

        private ReportsFields Reports
        {
            // Cast to the concrete ReportsFields to call its report-to-file methods.
            get { return (ReportsFields)_ei.ReportsFields; }
        }

        private Customer Customer
        {
            get { return (Customer)_ei.Customer; }
        }

        private string Sale(decimal amount, string transType = "CreditSale", string account = "4111111111111111")
        {
            // Card clears the fields first, so a sale never inherits a reference or amount from
            // the previous call; the returned ID is what a void takes as its reference.
            Gateway.Card(_ei, transType, amount, account);
            return _ei.ResultsFields.UniqueTransID;
        }

        /// <summary>
        /// The rows of the report file by the names of its first line.
        /// </summary>
        private List<Dictionary<string, string>> Rows()
        {
            string[] lines = File.ReadAllLines(_file);
            string[] names = lines[0].Split(',');
            // Each data line is split on every comma and zipped with the header names. Zip stops
            // at the shorter of the two, and ToDictionary throws if a header name repeats. For a
            // header "a,b" and a line "1,2" the row is {a: 1, b: 2}.
            return lines.Skip(1).Select(l => names.Zip(l.Split(','), (n, v) => new { n, v }).ToDictionary(x => x.n, x => x.v)).ToList();
        }

        [Fact]
        public void OpenBatchReportListsTheBatchsCardsAndChecks()
        {
            Sale(30M);
            // Read before the check runs, because the next transaction overwrites ResultsFields.
            string batch = _ei.ResultsFields.BatchNumber;
            Gateway.Check(_ei, "ACHSale", 12M);

            Assert.True(Reports.ReportOpenBatchToFile(_file));
            List<Dictionary<string, string>> rows = Rows();
            Assert.Equal(2, rows.Count);
            Assert.DoesNotContain("response.batchrefnum", rows[0].Keys);
            // Card numbers come back masked to their last four digits, and the card row carries
            // the sale's full batch number while the check row shows batch 1.
            Assert.Equal(new[] { "CreditSale", "VI", "***1111", "30.00", "True", batch },
                         new[] { "transactiontype", "creditcarddata.cardtype", "creditcarddata.cardnumber", "details.amount", "response.resultcode", "response.batchnum" }.Select(f => rows[0][f]));
            Assert.Equal(new[] { "ACHSale", "CK", "1" }, new[] { "transactiontype", "creditcarddata.cardtype", "response.batchnum" }.Select(f => rows[1][f]));
        }

        [Fact]
        public void ClosedBatchLeavesTheOpenBatchReportButNotTheDateRange()
        {
            Sale(30M);
            // Batch "0" closes the open batch, so the 30.00 sale drops out of the open-batch
            // report but stays in the date-range one.
            Assert.True(Customer.getBatchStatus(_ei, "0"));
            Sale(20M);
            // An account number that fails validation gives a declined row, listed with result
            // code False.
            Sale(5M, account: "4111111111111112");

            Assert.True(Reports.ReportOpenBatchToFile(_file));
            Assert.Equal(new[] { "20.00", "5.00" }, Rows().Select(r => r["details.amount"]));
            Assert.Equal(new[] { "True", "False" }, Rows().Select(r => r["response.resultcode"]));
            // The end bound carries a time one minute past now, so the transactions just made lie
            // inside the range.
            Assert.True(Reports.ReportTransactionsToFile(_file, DateTime.Today.ToString("yyyy-MM-dd"), DateTime.Now.AddMinutes(1).ToString("yyyy-MM-dd HH:mm:ss")));
            Assert.Equal(new[] { "30.00", "20.00", "5.00" }, Rows().Select(r => r["details.amount"]));
        }

        [Fact]
        public void DateRangeBeforeTheTransactionsFindsNone()
        {
            Sale(30M);

            // Both bounds lie before today, so the report finds nothing: it returns false, sets
            // the message and writes no file.
            Assert.False(Reports.ReportTransactionsToFile(_file, DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd"), DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd")));
            Assert.Equal("No Transactions Found", _ei.ResultsFields.ResultMessage);
            Assert.False(File.Exists(_file));
        }

        [Fact]
        public void BatchStatusTotalsTheBatchThenClosesIt()
        {
            Sale(30M);
            Sale(20M);
            Sale(8M, "CreditReturn");
            Gateway.OnReference(_ei, "Void", Sale(5M));
            Sale(7M, "CreditAuth");
            // BatchNumber reads as "<reference> - <sequence>"; the part before the first space is
            // the batch reference.
            string batchRef = _ei.ResultsFields.BatchNumber.Split(' ')[0];

            // Closing batch "0" settles 30 + 20 − 8 = 42 over three transactions, the two sales
            // and the return; the voided 5.00 sale and the 7.00 authorisation are not counted.
            Assert.True(Customer.getBatchStatus(_ei, "0"));
            Assert.Equal(3, _ei.CloseBatchFields.CreditCount);
            Assert.Equal(42M, _ei.CloseBatchFields.CreditSettled);
            Assert.Equal("Batch Number: " + batchRef + " - 1", _ei.CloseBatchFields.CreditResultMessage);
            Sale(1M);
            // After the close, new sales go to sequence 2 of the same reference.
            Assert.EndsWith(" - 2", _ei.ResultsFields.BatchNumber);
            // Asking for the batch by its reference answers with the closed first sequence, while
            // an unknown reference returns false.
            Assert.True(Customer.getBatchStatus(_ei, batchRef));
            Assert.Equal(batchRef + " - 1", _ei.ResultsFields.BatchNumber);
            Assert.False(Customer.getBatchStatus(_ei, "999999"));
        }

        [Theory]
        [InlineData("Sales by Date", "CreditSale")]
        [InlineData("Check: Sales by Date", "ACHSale")]
        public void ReportListsTheTransactionsOfItsKind(string report, string listed)
        {
            // A card sale and a check run on the same day, so each report must pick its own kind
            // out of the same date range.
            string card = Sale(30M);
            Gateway.Check(_ei, "ACHSale", 12M);
            string check = _ei.ResultsFields.UniqueTransID;
            string today = DateTime.Today.ToString("yyyy-MM-dd");

            string text = Customer.Report(today, today, report, "");
            Assert.True(_ei.ResultsFields.ResultStatus);
            Assert.Contains(listed == "ACHSale" ? check : card, text);
            Assert.DoesNotContain(listed == "ACHSale" ? card : check, text);
        }

        [Fact]
        public void UnknownReportAnswersTheGatewaysError()
        {
            // The expected text is the gateway's error for a card report named Bogus, returned as
            // the method's result with ResultStatus false; no transactions are needed.
            Assert.Equal("Unknown report: CreditCard: Bogus", Customer.Report("2026-01-01", "2026-01-31", "Bogus", "csv"));
            Assert.False(_ei.ResultsFields.ResultStatus);
        }

        [Fact]
        public void AccountActiveCountsTheThirtyDaysBeforeToday()
        {
            // The window ends before today, so a sale made today adds nothing: the account reads
            // as inactive with sales of 0.00.
            Sale(150M);

            Assert.False(Customer.accountActive(_ei));
            Assert.Equal("Sales: 0.00", _ei.ResultsFeeFields.ResultMessage);
        }

        [Fact]
        public void TestAccountAsksTheGatewayForTheAccount()
        {
            // Three integrators: the shared account with the default PIN, the same account with a
            // wrong PIN, and a key that names no account.
            var trans = (Customer)Gateway.NewEasyIntegrator("gw-trans-key").Customer;
            var wrongPin = (Customer)Gateway.NewEasyIntegrator("gw-trans-key", pin: "4321").Customer;
            var unknown = (Customer)Gateway.NewEasyIntegrator("gw-unknown-key").Customer;
            string shown = null;
            // The account details arrive as a ShowAlertMessage on the bus; the handler keeps its
            // text for the checks below.
            MessageBus.Receive<ShowAlertMessage>(this, m => shown = m.Message);
            try
            {
                Assert.True(trans.TestAccount(false));
            }
            finally
            {
                // Unregistering in finally takes the handler off the bus even when the call
                // throws.
                MessageBus.UnRegister<ShowAlertMessage>(this);
            }

            Assert.Contains("Credit Card Platform: First Data", shown);
            Assert.Contains("Debit Card Support: Yes", shown);
            // A wrong PIN and an unknown key surface as exceptions carrying the gateway's message.
            Assert.Equal("Invalid PIN hash.", Assert.ThrowsAny<Exception>(() => wrongPin.TestAccount(true)).Message);
            Assert.Equal("Specified source key not found.", Assert.ThrowsAny<Exception>(() => unknown.TestAccount(true)).Message);
        }
    }
}
