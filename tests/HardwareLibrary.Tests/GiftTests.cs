/*
 * Runs gift card add-value, redeem, void and balance transactions through an integrator set up for
 * a gift server in test mode, and checks the balances and messages that come back. Every test runs
 * inside a StandIns("gift") scope that is disposed at its end, and each uses the same card number.
 * The Gift helper overwrites the account, amount and reference on each call without clearing other
 * fields. Extra host attributes given to NewGiftEasyIntegrator set primary and secondary gift
 * URLs, which the failover test uses to make the primary unreachable.
 */
using System.Net;
using Xunit;

namespace HardwareLibrary.Tests
{
    public class GiftTests
    {
        private const string Card = "6036000012345678";

        private static EasyIntegrator NewGiftEasyIntegrator(string hosts = "")
        {
            // The password goes through Hatzfana.hatzfen before it becomes an attribute; hosts is
            // appended after it as it stands.
            return Setup.NewEasyIntegrator("MivoNo.net", communicationAttributes:
                "InTestMode=\"True\" GiftServer=\"GM-4411\" GiftServerPassword=\"" + Hatzfana.hatzfen("gift-secret") + "\" " + hosts);
        }

        private static bool Gift(EasyIntegrator ei, string transType, decimal amount, string uniqueTransRef = "")
        {
            ei.TransFields.AccountData = Card;
            ei.TransFields.AmountTotal = amount;
            // The reference is reset on every call, to empty unless given, so a void's reference
            // never carries over to the next transaction.
            ei.TransFields.UniqueTransRef = uniqueTransRef;
            return ei.Transaction(transType);
        }

        private static decimal Balance(EasyIntegrator ei)
        {
            // Cast to the concrete ResultsFields to reach AmountBalance.
            return ((ResultsFields)ei.ResultsFields).AmountBalance;
        }

        [Fact]
        public void AddValueRedeemVoidAndBalanceKeepTheCardBalance()
        {
            using (new StandIns("gift"))
            {
                var ei = NewGiftEasyIntegrator();

                Assert.True(Gift(ei, "GiftAddValue", 50M));
                Assert.Equal("GiftAddValue", ei.ResultsFields.TransactionType);
                Assert.Equal(50M, ei.ResultsFields.AmountProcessed);
                Assert.Equal(50M, Balance(ei));
                Assert.StartsWith("G", ei.ResultsFields.ApprovalNumberResult);
                Assert.Equal("GC", ei.ResultsFields.AccountCardType);

                Assert.True(Gift(ei, "GiftRedeem", 20.5M));
                // 50.00 − 20.50 = 29.50; the message is the approval number followed by the new
                // balance.
                Assert.Equal(ei.ResultsFields.ApprovalNumberResult + ". Current Balance: $29.50", ei.ResultsFields.ResultMessage);

                // A gift void names the redeem by its approval number, not by a UniqueTransID, and
                // processes the redeemed 20.50.
                Assert.True(Gift(ei, "Void", 0M, ei.ResultsFields.ApprovalNumberResult));
                Assert.Equal("Void", ei.ResultsFields.TransactionType);
                Assert.Equal(20.5M, ei.ResultsFields.AmountProcessed);
                // After the gift calls, the process-wide security protocol is TLS 1.2.
                Assert.Equal(SecurityProtocolType.Tls12, ServicePointManager.SecurityProtocol);

                Assert.True(Gift(ei, "GiftBalance", 0M));
                Assert.Equal("GiftBalance", ei.ResultsFields.TransactionType);
                // The void gave back the 20.50, so the balance is again 50.00.
                Assert.Equal(50M, Balance(ei));
            }
        }

        [Fact]
        public void RedeemPastTheBalanceShowsTheServersError()
        {
            using (new StandIns("gift"))
            {
                var ei = NewGiftEasyIntegrator();
                Gift(ei, "GiftAddValue", 10M);

                // A redeem over the 10.00 balance fails with the server's message and leaves the
                // balance unchanged.
                Assert.False(Gift(ei, "GiftRedeem", 15M));
                Assert.Equal("INSUFFICIENT FUNDS", ei.ResultsFields.ResultMessage);
                Assert.Equal(10M, Balance(ei));
                Assert.Equal("************5678", ei.ResultsFields.MaskedAccount);
            }
        }

        [Theory]
        [InlineData("www.mivonogserver2.example", true)]
        [InlineData("psl.payments.example", false)]
        public void UnreachablePrimaryFailsOverToAGiftServerOnly(string secondary, bool approved)
        {
            using (new StandIns("gift"))
            {
                // The primary host cannot be reached, so the call can succeed only through the
                // secondary.
                var ei = NewGiftEasyIntegrator("GiftTestPrimaryURL=\"down.mivonotestserver.example\" GiftTestSecondaryURL=\"" + secondary + "\"");

                Assert.Equal(approved, Gift(ei, "GiftAddValue", 5M));
                // giftFailOver follows the outcome: true when the secondary host answers as a gift
                // server, false for the other host, where the transaction fails.
                Assert.Equal(approved, ei.CommunicationFields.giftFailOver);
            }
        }
    }
}
