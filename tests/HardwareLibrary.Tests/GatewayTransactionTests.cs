/*
 * Helpers and tests that run card, check, token and pre-authorisation transactions through an
 * EasyIntegrator in customer mode, checking the fields the gateway answers with. Gateway builds
 * integrators whose communication attributes carry a source key and PIN, and hands out source keys
 * no other test uses. It also fills TransFields for a keyed card, a reference to an earlier
 * transaction, or a check; each fill clears the fields first and ends in ei.Transaction. The tests
 * chain these calls: one transaction's UniqueTransID becomes the next one's UniqueTransRef for
 * voids, captures, tips and quick transactions.
 */
using System;
using System.Threading;
using Xunit;

namespace HardwareLibrary.Tests
{
    /// <summary>
    /// The "MivoNo.net" processor as a point of sale drives it: customer mode through the UsaEpay stand-in.
    /// </summary>
    internal static class Gateway
    {
        /// <summary>
        /// Counter behind UnusedSourceKey, shared by every test class, so it is changed only
        /// through Interlocked.
        /// </summary>
        private static int _usedAccounts;

        public static EasyIntegrator NewEasyIntegrator(string sourceKey, string more = "", string pin = "1234")
        {
            // The key and the PIN both go through Hatzfana.hatzfen before they become the UserName
            // and Password attributes; more is appended as it stands after them.
            return Setup.NewEasyIntegrator("MivoNo.net", communicationAttributes: "UserName=\"" + Hatzfana.hatzfen(sourceKey) +
                                                                                "\" Password=\"" + Hatzfana.hatzfen(pin) + "\" " + more);
        }

        /// <summary>
        /// The source key of an account of stubs/CipProcessor.UsaEpay/accounts.json that no other test uses.
        /// </summary>
        public static string UnusedSourceKey()
        {
            // Interlocked.Increment gives each caller a distinct number even when test classes run
            // in parallel: the first call returns "gw-account-1", the second "gw-account-2".
            return "gw-account-" + Interlocked.Increment(ref _usedAccounts);
        }

        public static TransFields Fields(this EasyIntegrator ei)
        {
            // Cast to the concrete TransFields for Clear and for the check fields Routing, ACHType
            // and ACHFormat.
            return (TransFields)ei.TransFields;
        }

        /// <summary>
        /// Expiry in MMyy two years from now, so keyed cards are not expired; the month stays the
        /// current one and the two-digit year moves on by two.
        /// </summary>
        public static string ValidThru { get { return DateTime.Now.AddYears(2).ToString("MMyy"); } }

        /// <summary>
        /// Runs the transaction on a keyed card.
        /// </summary>
        public static bool Card(EasyIntegrator ei, string transType, decimal amount, string account = "4111111111111111", string expiry = null)
        {
            // Clearing first keeps a reference, tip or approval number from the previous
            // transaction on this integrator out of the new request.
            ei.Fields().Clear();
            ei.TransFields.AmountTotal = amount;
            ei.TransFields.AccountData = account;
            // A null expiry means ValidThru; tests pass a past MMyy to get the expired-card
            // decline.
            ei.TransFields.AccountExpirationDate = expiry ?? ValidThru;
            return ei.Transaction(transType);
        }

        /// <summary>
        /// Runs the transaction on the earlier transaction that the reference names.
        /// </summary>
        public static bool OnReference(EasyIntegrator ei, string transType, string reference, decimal amount = 0M, decimal tip = 0M)
        {
            ei.Fields().Clear();
            // Only the reference, amount and tip are set, with no card data; voids leave amount
            // and tip at 0.
            ei.TransFields.UniqueTransRef = reference;
            ei.TransFields.AmountTotal = amount;
            ei.TransFields.AmountTip = tip;
            return ei.Transaction(transType);
        }

        public static bool Check(EasyIntegrator ei, string transType, decimal amount)
        {
            ei.Fields().Clear();
            ei.TransFields.AmountTotal = amount;
            // A fixed checking account and routing number; results mask the account to its last
            // four digits.
            ei.TransFields.AccountData = "123456789";
            ei.Fields().Routing = "021000021";
            ei.Fields().ACHType = "Checking";
            ei.Fields().ACHFormat = "PPD";
            ei.TransFields.BillingName = "Jo Check";
            return ei.Transaction(transType);
        }
    }

    public class GatewayTransactionTests
    {
        /// <summary>
        /// These tests share one account key, so they assert only on the references and results of
        /// their own transactions, never on batch totals.
        /// </summary>
        private readonly EasyIntegrator _ei = Gateway.NewEasyIntegrator("gw-trans-key");

        [Fact]
        public void SwipedSaleIsApprovedAndItsReferenceVoidsIt()
        {
            _ei.Fields().Clear();
            _ei.TransFields.AmountTotal = 24.95M;
            // Track data from Setup.Track2 makes this a swiped sale instead of a keyed one, so no
            // expiry is set.
            _ei.TransFields.AccountData = Setup.Track2("5454545454545454");

            Assert.True(_ei.Transaction("CreditSale"));
            string reference = _ei.ResultsFields.UniqueTransID;
            Assert.Equal(24.95M, _ei.ResultsFields.AmountProcessed);
            Assert.Equal("MC", _ei.ResultsFields.AccountCardType);
            Assert.Equal(6, _ei.ResultsFields.ApprovalNumberResult.Length);
            // BatchNumber has the form "<digits> - <digits>".
            Assert.Matches(@"^\d+ - \d+$", _ei.ResultsFields.BatchNumber);

            // Voiding by the sale's UniqueTransID returns the card number masked to its last four
            // digits.
            Assert.True(Gateway.OnReference(_ei, "Void", reference));
            Assert.Equal("Transaction Voided", _ei.ResultsFields.ResultMessage);
            Assert.Equal("************5454", _ei.ResultsFields.MaskedAccount);
            Assert.True(Gateway.OnReference(_ei, "Void", reference)); // "Transaction already voided." counts as voided
        }

        [Theory]
        [InlineData("4111111111111112", null, "Invalid Card Number [GW:11]")]
        [InlineData("4111111111111111", "0120", "Card Expired [GW:17]")]
        public void DeclinedCardEndsInTheGatewaysError(string account, string expiry, string message)
        {
            // Declines come back as false with the gateway's message, which ends in a bracketed
            // gateway code.
            Assert.False(Gateway.Card(_ei, "CreditSale", 10M, account, expiry));
            Assert.Equal(message, _ei.ResultsFields.ResultMessage);
        }

        [Theory]
        [InlineData("Void", 0, "", "Voids require a unique transaction reference.")]
        [InlineData("CreditAddTip", 5, "", "Add Tip requires a unique transaction reference.")]
        [InlineData("CreditSale", -1, "4111111111111111", "Invalid amount.")]
        public void RequestTheCodeRefusesNeverReachesTheGateway(string transType, int amount, string account, string message)
        {
            // Card clears the fields, so the Void and CreditAddTip rows carry no UniqueTransRef
            // and are refused for that, while the third row is refused for its negative amount.
            // Unlike the declines above, these messages carry no bracketed gateway code.
            Assert.False(Gateway.Card(_ei, transType, amount, account));
            Assert.Equal(message, _ei.ResultsFields.ResultMessage);
        }

        [Fact]
        public void ForceCapturesAnAuthorisationOnce()
        {
            Assert.True(Gateway.Card(_ei, "CreditAuth", 40M));
            string auth = _ei.ResultsFields.UniqueTransID;

            // The capture may be for less than the 40.00 authorised; AmountProcessed is the
            // captured 35.00.
            Assert.True(Gateway.OnReference(_ei, "CreditForce", auth, 35M));
            Assert.Equal(35M, _ei.ResultsFields.AmountProcessed);
            // Once captured, the reference names a sale, so a second force on it is refused.
            Assert.False(Gateway.OnReference(_ei, "CreditForce", auth, 35M));
            Assert.Equal("The transaction reference is a Sale.", _ei.ResultsFields.ResultMessage);
        }

        [Fact]
        public void ForceWithoutReferencePostsTheApprovalNumber()
        {
            _ei.Fields().Clear();
            _ei.TransFields.AmountTotal = 12M;
            _ei.TransFields.AccountData = "4111111111111111";
            _ei.TransFields.AccountExpirationDate = Gateway.ValidThru;
            // With no UniqueTransRef, the force posts this approval number, which comes back in
            // ApprovalNumberResult.
            _ei.TransFields.ApprovalNumber = "OFF123";

            Assert.True(_ei.Transaction("CreditForce"));
            Assert.Equal("OFF123", _ei.ResultsFields.ApprovalNumberResult);
        }

        [Fact]
        public void AddTipCapturesTheSaleWithTheTip()
        {
            Assert.True(Gateway.Card(_ei, "CreditSale", 20M));

            // AmountTotal 23 is the 20.00 sale plus the 3.00 tip, and the whole 23.00 is
            // processed.
            Assert.True(Gateway.OnReference(_ei, "CreditAddTip", _ei.ResultsFields.UniqueTransID, 23M, 3M));
            Assert.Equal(23M, _ei.ResultsFields.AmountProcessed);
        }

        [Fact]
        public void ReturnIsVoidedWithoutRelease()
        {
            // A return is voided by its reference just as a sale is, with the same message.
            Assert.True(Gateway.Card(_ei, "CreditReturn", 8M));

            Assert.True(Gateway.OnReference(_ei, "Void", _ei.ResultsFields.UniqueTransID));
            Assert.Equal("Transaction Voided", _ei.ResultsFields.ResultMessage);
        }

        [Theory]
        [InlineData("ACHSale")]
        [InlineData("ACHReturn")]
        public void CheckTransactionsAreApproved(string transType)
        {
            Assert.True(Gateway.Check(_ei, transType, 55M));
            // Checks report card type CK for both sale and return.
            Assert.Equal("CK", _ei.ResultsFields.AccountCardType);
            Assert.Equal("****6789", _ei.ResultsFields.MaskedAccount);
        }

        [Theory]
        [InlineData("CreditSale", "", 39)]
        [InlineData("CreditReturn", "", 21)]
        [InlineData("ACHSale", "Invalid Transaction. The Transaction Reference points to a Credit Transaction", 30)]
        public void QuickTransactionRunsAgainOnAnEarlierCard(string transType, string refused, int settled)
        {
            // This test gets its own account, so the batch totals read below hold only its
            // transactions.
            var ei = Gateway.NewEasyIntegrator(Gateway.UnusedSourceKey());
            Assert.True(Gateway.Card(ei, "CreditSale", 30M, "371449635398431"));
            string earlier = ei.ResultsFields.UniqueTransID, batch = ei.ResultsFields.BatchNumber.Split(' ')[0];

            // The new transaction runs on the earlier card with 9.00. A sale settles 30 + 9 = 39
            // and a return 30 − 9 = 21, while a check is refused for pointing at a card and leaves
            // 30. An empty refused means approved, and StartsWith with an empty prefix always
            // passes.
            Assert.Equal(refused == "", Gateway.OnReference(ei, transType, earlier, 9M));
            Assert.StartsWith(refused, ei.ResultsFields.ResultMessage);
            if (refused == "") Assert.Equal("AX", ei.ResultsFields.AccountCardType);
            ((Customer)ei.Customer).getBatchStatus(ei, batch);
            Assert.Equal(settled, ei.CloseBatchFields.CreditSettled);
        }

        [Theory]
        [InlineData("ACHSale", "")]
        [InlineData("CreditSale", "Invalid Transaction. The Transaction Reference points to a Check Transaction")]
        public void QuickTransactionOnAnEarlierCheckRunsOnlyACheck(string transType, string refused)
        {
            Assert.True(Gateway.Check(_ei, "ACHSale", 20M));
            // Fields are not cleared after the check, so its account, routing and ACH fields stay
            // set while the reference and amount are replaced.
            _ei.TransFields.UniqueTransRef = _ei.ResultsFields.UniqueTransID;
            _ei.TransFields.AmountTotal = 21M;

            // Called directly, a refused quick transaction throws with its message; through
            // Transaction in the test above, the refusal came back as false with the message in
            // ResultMessage.
            if (refused == "") Assert.True(((Customer)_ei.Customer).QuickTransaction(transType));
            else Assert.Equal(refused, Assert.ThrowsAny<Exception>(() => ((Customer)_ei.Customer).QuickTransaction(transType)).Message);
            // An approved run gets a new UniqueTransID; a refused one leaves the earlier check's
            // ID in place, equal to the reference.
            Assert.Equal(refused == "", _ei.ResultsFields.UniqueTransID != _ei.TransFields.UniqueTransRef);
        }

        [Fact]
        public void TokenTransactionChargesTheSavedCard()
        {
            var customer = (Customer)_ei.Customer;
            // saveCard returns a card reference that serves as the token; the later call with an
            // expired MMyy returns null instead.
            string token = customer.saveCard(Gateway.ValidThru, "6011000990139424", "123", "30301", "1 Main St").CardRef;
            _ei.Fields().Clear();
            _ei.TransFields.UniqueTransRef = token;
            _ei.TransFields.AmountTotal = 17M;
            _ei.TransFields.BillingZip = "30301";

            // The token replaces the card number: results show the saved card's last four digits,
            // type DS and entry method Token.
            Assert.True(customer.TokenTransaction("CreditSale"));
            Assert.Equal("************9424", _ei.ResultsFields.MaskedAccount);
            Assert.Equal("DS", _ei.ResultsFields.AccountCardType);
            Assert.Equal("Token", _ei.ResultsFields.AccountEntryMethod);
            Assert.Null(customer.saveCard("0120", "6011000990139424", "123", "30301", "1 Main St"));
        }

        [Fact]
        public void PreAuthAuthorisesFiveCentsAndKeepsTheTotal()
        {
            _ei.Fields().Clear();
            _ei.TransFields.AmountTotal = 80M;

            // preAuth authorises only 0.05, gets address and CVV answers Y and M, and leaves
            // AmountTotal at the 80.00 set before.
            Assert.True(((Customer)_ei.Customer).preAuth("4111111111111111", Gateway.ValidThru, "1 Main St", "30301", "999", "Jo Buyer"));
            Assert.Equal(0.05M, _ei.ResultsFields.AmountProcessed);
            Assert.Equal("Y", _ei.ResultsFields.AVSResponseCode);
            Assert.Equal("M", _ei.ResultsFields.CVVResponseCode);
            Assert.Equal(80M, _ei.TransFields.AmountTotal);
        }

        [Fact]
        public void AccountWithoutSourceKeyIsRefused()
        {
            // With no communication attributes there is no UserName, and the refusal matches the
            // one for an unknown key.
            var ei = Setup.NewEasyIntegrator("MivoNo.net");

            Assert.False(Gateway.Card(ei, "CreditSale", 10M));
            Assert.Equal("Specified source key not found.", ei.ResultsFields.ResultMessage);
        }
    }
}
