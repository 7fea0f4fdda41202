/*
 * Drives PaymentServiceLayer.Process, with most tests running inside a StandIns object made with
 * "psl" that a using block disposes when the test ends. NewPslEasyIntegrator presets the card, a
 * two-year expiry, 20.00, a computer ID and a reporting endpoint. Process sets TransType and
 * UniqueTransRef on TransFields and passes the integrator to a new PaymentServiceLayer. A
 * follow-up transaction takes its reference from the second word of an earlier result's
 * ResultMessage, and one test runs without StandIns and expects no result.
 */
using System;
using CipDevice.Interface;
using CipDevice.Interface.DTO;
using Xunit;

namespace HardwareLibrary.Tests
{
    public class PaymentServiceLayerTests
    {
        private const string Visa = "4111111111111111";

        /// <summary>
        /// Staging is the default endpoint; only the custom-URL test chooses another.
        /// </summary>
        private static EasyIntegrator NewPslEasyIntegrator(eReportingEndpoint endpoint = eReportingEndpoint.Staging)
        {
            var ei = Setup.NewEasyIntegrator();
            ei.ConfigFields.ComputerId = "CMP-2001";
            ei.CommunicationFields.ReportingEndpoint = endpoint;
            ei.TransFields.AccountData = Visa;
            ei.TransFields.AccountExpirationDate = DateTime.Now.AddYears(2).ToString("MMyy");
            ei.TransFields.AmountTotal = 20M;
            return ei;
        }

        private static TransactionResult Process(EasyIntegrator ei, string transType, string uniqueTransRef = "")
        {
            ei.TransFields.TransType = transType;
            ei.TransFields.UniqueTransRef = uniqueTransRef;
            // A new PaymentServiceLayer for each call means that only the integrator carries
            // anything between calls.
            return new PaymentServiceLayer(ei).Process(ei);
        }

        private static string Reference(TransactionResult result)
        {
            // Takes the second space-separated word, e.g. "APPROVED 123" gives "123"; a message
            // without a space throws IndexOutOfRangeException.
            return result.ResultMessage.Split(' ')[1];
        }

        [Fact]
        public void SwipedFsaSaleIsApproved()
        {
            using (new StandIns("psl"))
            {
                var ei = NewPslEasyIntegrator();
                string expiry = DateTime.Now.AddYears(2).ToString("yyMM");
                // Joins a track 1 and a track 2 built on the same card and yyMM expiry;
                // processSwipe then fills TransFields from this text.
                ei.Swipe = "%B" + Visa + "^DOE/JANE^" + expiry + "1010000000?" + Setup.Track2(Visa);
                ei.TransFields.processSwipe(ei.Swipe);
                ei.TransFields.AmountTotal = 24.95M;
                // Healthcare 20 lies within the 24.95 total and Rx 12.5 within healthcare, so both
                // limits checked by the next theory are met.
                ei.FsaTransFields.HealthCareAmount = 20M;
                ei.FsaTransFields.RxAmount = 12.5M;

                var result = Process(ei, "CreditSale");

                Assert.True(result.ResultStatus, result.ResultMessage);
                Assert.StartsWith("APPROVED ", result.ResultMessage);
                Assert.Equal("24.95", result.AmountApproved);
            }
        }

        [Theory]
        [InlineData("CreditSale", null, "APPROVED")]
        [InlineData("CreditAuth", null, "AUTHORIZED")]
        [InlineData("CreditReturn", "CreditSale", "REFUNDED")]
        [InlineData("Void", "CreditSale", "VOIDED")]
        [InlineData("CreditForce", "CreditAuth", "COMPLETED")]
        public void EachTransTypeSendsItsCommand(string transType, string earlier, string answer)
        {
            using (new StandIns("psl"))
            {
                var ei = NewPslEasyIntegrator();
                // A null earlier type means no reference; otherwise the earlier transaction runs
                // first and its reference is used.
                string reference = earlier == null ? "" : Reference(Process(ei, earlier));

                var result = Process(ei, transType, reference);

                Assert.True(result.ResultStatus, result.ResultMessage);
                Assert.StartsWith(answer + " ", result.ResultMessage);
                // Every case expects the preset 20 as the string "20.00".
                Assert.Equal("20.00", result.AmountApproved);
            }
        }

        /// <summary>
        /// Rx 12 above healthcare 10 gives one message; healthcare 25 above the total of 20 gives
        /// the other.
        /// </summary>
        [Theory]
        [InlineData(10, 12, "DECLINED: FSA AMOUNTS EXCEED HEALTHCARE AMOUNT")]
        [InlineData(25, 0, "FSA amounts cannot be more than AmountTotal")]
        public void FsaAmountsPastTheirTotalsAreRefused(decimal healthCare, decimal rx, string message)
        {
            using (new StandIns("psl"))
            {
                var ei = NewPslEasyIntegrator();
                ei.FsaTransFields.HealthCareAmount = healthCare;
                ei.FsaTransFields.RxAmount = rx;

                var result = Process(ei, "CreditSale");

                Assert.False(result.ResultStatus);
                Assert.Equal(message, result.ResultMessage);
            }
        }

        [Fact]
        public void CustomUrlEndpointsPostToTheReleaseServiceOthersToStaging()
        {
            using (new StandIns("psl"))
            {
                // The sale is made through PaymentServiceLayerCustomUrl; a void of it is expected
                // to fail through Staging and succeed through PaymentServiceLayerReleaseCustomUrl.
                var ei = NewPslEasyIntegrator(eReportingEndpoint.PaymentServiceLayerCustomUrl);
                string reference = Reference(Process(ei, "CreditSale"));

                ei.CommunicationFields.ReportingEndpoint = eReportingEndpoint.Staging;
                Assert.False(Process(ei, "Void", reference).ResultStatus);
                ei.CommunicationFields.ReportingEndpoint = eReportingEndpoint.PaymentServiceLayerReleaseCustomUrl;
                Assert.True(Process(ei, "Void", reference).ResultStatus);
            }
        }

        [Fact]
        public void UnreachableServiceAnswersNoResult()
        {
            // With no StandIns running nothing answers, and Process is expected to return null
            // instead of throwing.
            Assert.Null(Process(NewPslEasyIntegrator(), "CreditSale"));
        }

        /// <summary>
        /// Only a full six digits can be named; five digits or an unknown prefix give null info,
        /// which info?. turns into a null card type.
        /// </summary>
        [Theory]
        [InlineData("411111", "Visa")]
        [InlineData("41111", null)]
        [InlineData("990000", null)]
        public void CardTypeInfoNamesTheTypeOfSixDigits(string firstSix, string cardType)
        {
            using (new StandIns("psl"))
            {
                var info = new PaymentServiceLayer(NewPslEasyIntegrator()).GetCardTypeInfo(firstSix);

                Assert.Equal(cardType, info?.CardType);
            }
        }
    }
}
