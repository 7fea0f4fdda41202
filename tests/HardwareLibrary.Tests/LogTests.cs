/*
 * Checks the library's logging: masking in logged requests, replies and free text, the adhoc log
 * and its lookup, age-based cleanup, and size rolling in MaxSizeRollingFileAppender. Most tests
 * first call Setup.NewEasyIntegrator, which they rely on to configure log4net, and then find the
 * log folder through the appender named "EIServer". Each test tags its lines with a random letter
 * marker so Logged can pick them out of log files shared with other tests.
 */
using System;
using System.IO;
using System.Linq;
using CipDevice.Interface;
using log4net.Core;
using log4net.Layout;
using Xunit;

namespace HardwareLibrary.Tests
{
    public class LogTests
    {
        [Fact]
        public void RequestsAndRepliesAreLoggedMasked()
        {
            var ei = Setup.NewEasyIntegrator();
            string marker = Marker();

            // The request carries a card number, a CVV, a name and two passwords next to the
            // marker and an amount that should all survive unchanged.
            ei.Log.logRequest("<Document Command=\"Transaction\"><Params Processor=\"Local Server\" Cashier=\"" + marker + "\" AccountData=\"4111111111111111\" " +
                              "CVVNumber=\"123\" BillingName=\"John Doe\" AmountTotal=\"24.95\" Password=\"pin42\" MultiLocPassword=\"key7\"/></Document>", Verbosity.Info);
            ei.Log.logReply("<Document ResultMessage=\"" + marker + "\" BillingName=\"JOHN DOE\" MaskedAccount=\"411111******1111\" " +
                            "UniqueTransID=\"7000012345678\"/>", Verbosity.Info);

            // In the expected text digits become 9 and letters become Z; the account keeps only
            // its last four positions after asterisks, while Cashier, Processor and AmountTotal
            // stay as sent.
            Assert.Contains("Request: <Document Command=\"Transaction\"><Params Processor=\"Local Server\" Cashier=\"" + marker + "\" " +
                            "AccountData=\"************9999\" CVVNumber=\"999\" BillingName=\"ZZZZ ZZZ\" AmountTotal=\"24.95\" Password=\"ZZZ99\" MultiLocPassword=\"ZZZ9\"/></Document>", Logged(marker));
            // the kept names stay readable, but a run of six digits or more is hidden even in them
            Assert.Contains("Reply: <Document ResultMessage=\"" + marker + "\" BillingName=\"ZZZZ ZZZ\" MaskedAccount=\"**1111******1111\" " +
                            "UniqueTransID=\"*********9999\"/>", Logged(marker));
        }

        [Theory]
        [InlineData(true, "card 411111******1111 declined")]
        [InlineData(false, "card 4111111111111111 declined")]
        public void LogMasksAnAccountInTheTextUnlessToldNot(bool shouldMask, string expected)
        {
            var ei = Setup.NewEasyIntegrator();
            string marker = Marker();

            // The third argument decides whether a card number inside free text is masked.
            ei.Log.log(marker + " card 4111111111111111 declined", Verbosity.Warn, shouldMask);

            // Masked, the number keeps its first six and last four digits; unmasked, it is logged
            // whole.
            Assert.Contains(marker + " " + expected, Logged(marker));
        }

        [Fact]
        public void AdhocLogIsFoundByGetMissingTransactionLogs()
        {
            // Called only for its side effect of setting up logging, which Folder needs.
            Setup.NewEasyIntegrator();
            string name = Marker() + "-offline.txt";

            // Two writes to the same name must land in one file, in order.
            Log.AdhocLog(name, "first" + Environment.NewLine);
            Log.AdhocLog(name, "second" + Environment.NewLine);
            // Single throws unless exactly one file matches, so a second copy also fails the test.
            string found = Log.GetMissingTransactionLogs(name).Single();
            try
            {
                Assert.Equal(Folder(), Path.GetDirectoryName(found));
                Assert.Equal("first" + Environment.NewLine + "second" + Environment.NewLine, File.ReadAllText(found));
            }
            finally
            {
                File.Delete(found);
            }
        }

        /// <summary>
        /// Transactions files are deleted at 20 days but kept at 0; Cip files are kept at 20 days
        /// and deleted at 40 or when their name has no date.
        /// </summary>
        [Theory]
        [InlineData("Transactions", 20, false)]
        [InlineData("Transactions", 0, true)]
        [InlineData("Cip", 20, true)]
        [InlineData("Cip", 40, false)]
        [InlineData("Cip", -1, false)]
        public void CleanLogsDeletesOnlyFilesPastTheirAge(string kind, int daysOld, bool kept)
        {
            Setup.NewEasyIntegrator();
            // Cip names use a month without a leading zero and Transactions names a two-digit
            // month; daysOld -1 gives no date prefix.
            string date = daysOld < 0 ? "" : DateTime.Now.Date.AddDays(-daysOld).ToString(kind == "Cip" ? "yyyy-M-dd" : "yyyy-MM-dd");
            string file = Path.Combine(Folder(), kind == "Cip" ? date + "Cip-offline-" + Marker() + ".log" : date + "T" + Marker() + "Transactions.txt");
            File.WriteAllText(file, "test");
            try
            {
                Log.CleanLogs();

                Assert.Equal(kept, File.Exists(file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void MaxSizeRollingFileAppenderRollsAtItsSize()
        {
            // A fresh temp folder keeps this appender away from the library's own logs.
            string folder = Path.Combine(Path.GetTempPath(), "offline-roll-" + Marker());
            string file = Path.Combine(folder, "roll.log");
            var appender = new MaxSizeRollingFileAppender
            {
                File = file, AppendToFile = true, MaximumFileSize = "1KB", MaxSizeRollBackups = 1, StaticLogFileName = true,
                RollingStyle = log4net.Appender.RollingFileAppender.RollingMode.Size, LockingModel = new log4net.Appender.FileAppender.MinimalLock(),
                Layout = new PatternLayout("%message%newline")
            };
            appender.ActivateOptions();
            try
            {
                for (int i = 0; i < 25; i++)
                    appender.DoAppend(new LoggingEvent(new LoggingEventData { Level = Level.Info, LoggerName = "roll", Message = i.ToString("D2") + new string('x', 97), TimeStampUtc = DateTime.UtcNow }));
                appender.Close();

                Assert.Equal(new[] { "roll.log", "roll.log.1" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f));
                Assert.Equal(11, File.ReadAllLines(file + ".1").Length);
                Assert.Equal(new[] { "22", "23", "24" }, File.ReadAllLines(file).Select(l => l.Substring(0, 2)));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// The folder that the library's log file is written in.
        /// </summary>
        internal static string Folder()
        {
            // Single throws unless exactly one EIServer appender is configured.
            var appender = log4net.LogManager.GetRepository().GetAppenders().OfType<MaxSizeRollingFileAppender>().Single(a => a.Name == "EIServer");
            return Path.GetDirectoryName(appender.File);
        }

        private static string Logged(string marker)
        {
            // Read-write sharing lets the file be read while log4net still holds it open;
            // splitting on '\n' may leave '\r' on lines, which Contains ignores.
            return string.Join("\n", Directory.GetFiles(Folder(), "*Cip*Ei.log").SelectMany(f =>
            {
                using (var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd().Split('\n').Where(l => l.Contains(marker)).ToArray();
            }));
        }

        /// <summary>
        /// A unique run of letters: no digits for the masking to hide.
        /// </summary>
        private static string Marker()
        {
            // Each hex digit 0 to f maps to a letter a to p, e.g. '3' to 'd' and 'b' to 'l',
            // giving 32 letters.
            return new string(Guid.NewGuid().ToString("N").Select(c => (char)('a' + Convert.ToInt32(c.ToString(), 16))).ToArray());
        }
    }
}
