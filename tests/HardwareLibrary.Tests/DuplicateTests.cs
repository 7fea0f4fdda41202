/*
 * Tests how PaxDupChecker detects duplicate transactions. Each checker is built from an amount and
 * a transaction kind carried in TransFields, plus a fixed serial and number. The tests assert what
 * BeginTransaction leaves on disk, because every check uses a new checker. The constructor and
 * Dispose delete the log file so that each test starts without one. Deleting through a 0M
 * CreditSale checker relies on the log path being the same for every amount and kind these tests
 * use.
 */
using System;
using System.IO;
using CipDevice.Interface;
using Xunit;

namespace HardwareLibrary.Tests
{
    public sealed class DuplicateTests : IDisposable
    {
        private readonly EasyIntegrator _ei = Setup.NewEasyIntegrator();

        public DuplicateTests()
        {
            // xUnit builds a new instance for each test, so this runs before every test, and a log
            // left by an earlier run cannot turn the first None check into a duplicate.
            File.Delete(Checker(0M, "CreditSale").FilePath);
        }

        public void Dispose()
        {
            File.Delete(Checker(0M, "CreditSale").FilePath);
        }

        [Fact]
        public void UnfinishedTransactionIsADuplicateUntilCompleted()
        {
            // Each check uses its own checker, so only state written by BeginTransaction can link
            // them.
            Assert.Equal(DuplicateStatus.None, Checker(24.95M, "CreditSale").IsDuplicateDetected());
            var first = Checker(24.95M, "CreditSale");

            first.BeginTransaction();
            Assert.Equal(DuplicateStatus.Exact, Checker(24.95M, "CreditSale").IsDuplicateDetected());

            // After CompleteTransaction the begun record no longer counts, so an identical
            // transaction is new again.
            first.CompleteTransaction();
            Assert.Equal(DuplicateStatus.None, Checker(24.95M, "CreditSale").IsDuplicateDetected());
        }

        [Theory]
        [InlineData("CreditSale", 10.00, "CreditSale", DuplicateStatus.Update)]
        [InlineData("CreditSale", 24.95, "CreditReturn", DuplicateStatus.Update)]
        [InlineData("CreditReturn", 24.95, "CreditReturn", DuplicateStatus.Exact)]
        public void UnfinishedTransactionOfAnotherAmountOrKindIsAnUpdate(string begun, double amount, string transType, DuplicateStatus expected)
        {
            // Example: a 24.95 CreditSale is begun and a 10.00 CreditSale is checked, which gives
            // Update. The same amount and kind gives Exact. The second call on the same checker is
            // expected to find nothing, so the first detection clears the pending record.
            Checker(24.95M, begun).BeginTransaction();
            var checker = Checker((decimal)amount, transType);

            Assert.Equal(expected, checker.IsDuplicateDetected());
            Assert.Equal(DuplicateStatus.None, checker.IsDuplicateDetected());
        }

        [Fact]
        public void DuplicateLogIsWrittenInTheLogFolder()
        {
            var checker = Checker(24.95M, "CreditSale");

            checker.BeginTransaction();

            Assert.True(File.Exists(checker.FilePath));
            // The log must sit in the same folder the log tests check.
            Assert.Equal(LogTests.Folder(), Path.GetDirectoryName(checker.FilePath));
        }

        private PaxDupChecker Checker(decimal amount, string transType)
        {
            var fields = new TransFields(_ei) { TransType = transType, AmountTotal = amount };
            return new PaxDupChecker(amount, "SN-0001", 7) { TransFields = fields };
        }
    }
}
