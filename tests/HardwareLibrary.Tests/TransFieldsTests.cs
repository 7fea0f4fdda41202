/*
 * Tests TransFields, with FSATransFields and the customer fields, from request parsing to the
 * attributes sent on. A request is populated, cleaned by validatestrings and written by
 * setParameters into a Params element whose attributes are checked. processSwipe, maskAccount,
 * validateUniqueTransRef and useSecureScreen are run over tables of cases, and
 * clearSensitiveFields and safeClone over fields filled by Fill.
 */
using System;
using System.Linq;
using System.Xml;
using CipDevice.Interface;
using Xunit;

namespace HardwareLibrary.Tests
{
    public class TransFieldsTests
    {
        /// <summary>
        /// Track 1 then track 2 of one card; the expiry is stored as 2812 (YYMM) and read back as
        /// 1228.
        /// </summary>
        private const string Track1And2 = "%B4111111111111111^DOE/JOHN^2812101000000000?;4111111111111111=28121010000000000?";

        [Fact]
        public void RequestFieldsReachTheProcessorRequest()
        {
            var ei = Setup.NewEasyIntegrator();
            var request = TestXml.Parse("<Request><TransFields AccountData=\"" + Track1And2 + "\" AmountTotal=\"12.50\" Cashier=\"Ann\" CVVNumber=\"123\" " +
                                        "TransactionReference=\"INV-77\" SignatureReduction=\"40\"><SecurityFields PreventAddAccount=\"true\"/></TransFields>" +
                                        "<FSATransFields HealthCareAmount=\"5.25\" RxAmount=\"2\"/><CustomerFields FirstName=\"John\" Email=\"j@example.com\"/></Request>");
            // The customer fields are read below from their own CustomerFields element, not from
            // the whole request.
            var customer = (Customer)ei.Customer;

            ((TransFields)ei.TransFields).populateTransFields(request);
            ((FSATransFields)ei.FsaTransFields).populateTransFields(request);
            ((CustomerFields)customer.customerFields).populateCustomerFields(request.GetElement("CustomerFields"));
            ei.TransFields.TransType = "CreditSale";
            ei.TransFields.validatestrings();
            var parameters = TestXml.Parse("<Params/>");
            ei.TransFields.setParameters(parameters);
            ei.FsaTransFields.setParameters(parameters);

            Assert.Equal(40, ei.TransFields.signatureReduction);
            Assert.True(((SecurityFields)customer.securityFields).PreventAddAccount);
            Assert.Equal("John", customer.customerFields.FirstName);
            Assert.Equal("j@example.com", customer.customerFields.EMail);
            var sent = new[] { "AmountTotal", "AccountData", "AccountExpDate", "Cashier", "CVVNumber", "OrderNumber", "HealthCareAmount", "RxAmount" };
            // Cashier is sent upper-cased, TransactionReference goes out as OrderNumber, RxAmount
            // 2 is sent as 2.00, and AccountExpDate comes from the track.
            Assert.Equal(new[] { "12.50", Track1And2, "1228", "ANN", "123", "INV-77", "5.25", "2.00" }, sent.Select(parameters.GetAttribute));
            Assert.Equal("411111******1111", ei.ResultsFields.MaskedAccount);
            // The track 1 name DOE/JOHN is turned around into JOHN DOE.
            Assert.Equal("JOHN DOE", ei.ResultsFields.BillingName);
        }

        [Theory]
        [InlineData(Track1And2, "JOHN DOE")]
        [InlineData(";4111111111111111=28121010000000000?", "")]
        public void ProcessSwipeReadsTheTracks(string swipe, string billingName)
        {
            var ei = Setup.NewEasyIntegrator();
            var fields = (TransFields)ei.TransFields;
            fields.TransType = "CreditSale";

            // The trailing CR LF is dropped: AccountData equals the swipe without it.
            fields.processSwipe(swipe + "\r\n");

            Assert.True(fields.isSwipe);
            Assert.Equal(swipe, fields.AccountData);
            Assert.Equal("4111111111111111", fields.acct);
            Assert.Equal("1228", fields.AccountExpirationDate);
            Assert.Equal("411111******1111", ei.ResultsFields.MaskedAccount);
            // Track 2 alone holds no name, so BillingName stays empty.
            Assert.Equal(billingName, ei.ResultsFields.BillingName);
        }

        /// <summary>
        /// Rows: a keyed number is kept; track 2 without =, track 2 without its closing ?, and
        /// track 1 without the ^ before its expiry are all refused; a gift track 2 without = is
        /// accepted for GiftRedeem.
        /// </summary>
        [Theory]
        [InlineData("CreditSale", "4111111111111111", "4111111111111111", "411111******1111")]
        [InlineData("CreditSale", ";4111111111111111?", "", "")]
        [InlineData("CreditSale", ";4111111111111111=2812", "", "")]
        [InlineData("CreditSale", "%B4111111111111111^DOE/JOHN2812?;4111111111111111=2812?", "", "")]
        [InlineData("GiftRedeem", ";6050110010021234567?", "6050110010021234567", "605011*********4567")]
        public void ProcessSwipeOnKeyedOrIncompleteTracks(string transType, string field, string accountData, string masked)
        {
            var ei = Setup.NewEasyIntegrator();
            ei.TransFields.TransType = transType;

            ei.TransFields.processSwipe(field);

            Assert.Equal(accountData, ei.TransFields.AccountData);
            Assert.Equal(masked, ei.ResultsFields.MaskedAccount);
        }

        /// <summary>
        /// Sixteen digits keep the first 6 and last 4 and mask 6; eleven mask only one; ten are
        /// returned unchanged.
        /// </summary>
        [Theory]
        [InlineData("4111111111111111", "411111******1111")]
        [InlineData("12345678901", "123456*8901")]
        [InlineData("1234567890", "1234567890")]
        public void MaskAccountKeepsFirstSixAndLastFour(string account, string masked)
        {
            Assert.Equal(masked, ((TransFields)Setup.NewEasyIntegrator().TransFields).maskAccount(account));
        }

        [Fact]
        public void ValidatestringsCleansAndCutsTheFields()
        {
            var fields = Setup.NewEasyIntegrator().TransFields;
            // Cashier is trimmed, loses < and >, and is cut to 30 characters.
            fields.Cashier = "  Ann <Lee> of the night shift, north side  ";
            fields.AccountExpirationDate = "12/28";
            fields.CVVNumber = "1a23";
            fields.TransactionReference = "INV-000123456789";
            fields.UniqueTransRef = " 000 ";

            fields.validatestrings();

            // The expiry loses its slash, the CVV keeps only digits, TransactionReference ends as
            // its last ten digits, and " 000 " becomes empty.
            Assert.Equal(new[] { "Ann Lee of the night shift, no", "1228", "123", "0123456789", "" },
                         new[] { fields.Cashier, fields.AccountExpirationDate, fields.CVVNumber, fields.TransactionReference, fields.UniqueTransRef });
        }

        /// <summary>
        /// Rows: on MivoNo.net a CreditReturn turns GD123456 into 123456 but keeps G123456; Local
        /// Server keeps D123456; a Void of a D reference throws.
        /// </summary>
        [Theory]
        [InlineData("MivoNo.net", "CreditReturn", "GD123456", "123456")]
        [InlineData("MivoNo.net", "CreditReturn", "G123456", "G123456")]
        [InlineData("Local Server", "CreditReturn", "D123456", "D123456")]
        [InlineData("MivoNo.net", "Void", "D123456", null)]
        public void ValidateUniqueTransRefDropsTheDebitMarkInCustomerMode(string processor, string transType, string uniqueTransRef, string expected)
        {
            var fields = Setup.NewEasyIntegrator(processor).TransFields;
            fields.TransType = transType;
            fields.UniqueTransRef = uniqueTransRef;

            if (expected == null)
                Assert.Equal("Invalid Unique Transaction ID: Debit Transactions Cannot be Voided", Assert.Throws<Exception>(() => fields.validateUniqueTransRef()).Message);
            else
            {
                fields.validateUniqueTransRef();
                Assert.Equal(expected, fields.UniqueTransRef);
            }
        }

        /// <summary>
        /// Gift, Void and ACH never use the secure screen, nor does a credit sale that already has
        /// a PIN block; a plain credit sale does on both pads.
        /// </summary>
        [Theory]
        [InlineData("GiftRedeem", SelectedPINPad.PINServerII, "", false)]
        [InlineData("CreditSale", SelectedPINPad.PINServerII, "", true)]
        [InlineData("Void", SelectedPINPad.Default, "", false)]
        [InlineData("CreditSale", SelectedPINPad.Default, "", true)]
        [InlineData("CreditSale", SelectedPINPad.Default, "0123456789ABCDEF", false)]
        [InlineData("ACHSale", SelectedPINPad.Default, "", false)]
        public void UseSecureScreen(string transType, SelectedPINPad pinPad, string pinpadBlock, bool expected)
        {
            var ei = Setup.NewEasyIntegrator();
            var fields = (TransFields)ei.TransFields;
            ei.TheSelectedPinPad = pinPad;
            fields.TransType = transType;
            fields.AccountData = "6050110010021234567";
            fields.PinpadBlock = pinpadBlock;
            // Passed by ref, but only the return value is checked.
            bool usingSecureScreen = true;

            Assert.Equal(expected, fields.useSecureScreen(ref usingSecureScreen, ei));
        }

        /// <summary>
        /// A DebitSale sends SMID followed by the block as PinPad; a CreditDebitSale with a
        /// PinPadNumber sends that number and is rewritten to DebitSale; a CreditSale sends no
        /// PinPad even with a block.
        /// </summary>
        [Theory]
        [InlineData("DebitSale", "0123456789ABCDEF", "", "SMID0123456789ABCDEF", "DebitSale")]
        [InlineData("CreditDebitSale", "", "77", "77", "DebitSale")]
        [InlineData("CreditSale", "0123456789ABCDEF", "", "", "CreditSale")]
        public void SetParametersSendsThePinPadBlockOfADebit(string transType, string pinpadBlock, string pinPadNumber, string pinPad, string sentAs)
        {
            var fields = Setup.NewEasyIntegrator().TransFields;
            fields.TransType = transType;
            fields.AccountData = Setup.Track2("4111111111111111");
            fields.SMID = "SMID";
            fields.PinpadBlock = pinpadBlock;
            fields.PinPadNumber = pinPadNumber;
            var parameters = TestXml.Parse("<Params/>");

            fields.setParameters(parameters);

            Assert.Equal(pinPad, parameters.GetAttribute("PinPad"));
            // setParameters can change TransType, so it is read after the call.
            Assert.Equal(sentAs, fields.TransType);
        }

        /// <summary>
        /// A 15-character block is refused as invalid, a debit with a keyed number instead of a
        /// track is refused with Swipe.swipeError, and so is a credit account containing a dash.
        /// </summary>
        [Theory]
        [InlineData("DebitSale", "0123456789ABCDE", "track 2", "Invalid PINpad block.")]
        [InlineData("DebitSale", "0123456789ABCDEF", "4111111111111111", Swipe.swipeError)]
        [InlineData("CreditSale", "", "4111-1111", Swipe.swipeError)]
        public void SetParametersRefusesAShortPinPadBlockAKeyedDebitOrABadAccount(string transType, string pinpadBlock, string account, string error)
        {
            var fields = Setup.NewEasyIntegrator().TransFields;
            fields.TransType = transType;
            // The row text track 2 selects a swiped track from Setup.Track2.
            fields.AccountData = account == "track 2" ? Setup.Track2("4111111111111111") : account;
            fields.SMID = "SMID";
            fields.PinpadBlock = pinpadBlock;

            Assert.Equal(error, Assert.Throws<Exception>(() => fields.setParameters(TestXml.Parse("<Params/>"))).Message);
        }

        [Theory]
        [InlineData("CreditSale", "")]
        [InlineData("CreditForce", "AP1234")]
        public void ClearSensitiveFieldsKeepsOnlyTheApprovalOfAForce(string transType, string approval)
        {
            var ei = Setup.NewEasyIntegrator();
            var fields = ei.TransFields;
            Fill(fields, transType);
            // The swipe is held on the EasyIntegrator, and clearing the fields must empty it too.
            ei.Swipe = Track1And2;

            fields.clearSensitiveFields();

            // Card data and name are blanked; the approval number survives only for CreditForce,
            // and the amount stays.
            Assert.Equal(new[] { "", "", "", "", "", "", approval },
                         new[] { ei.Swipe, fields.AccountData, fields.AccountExpirationDate, fields.CVVNumber, fields.BillingName, fields.PinpadBlock, fields.ApprovalNumber });
            Assert.Equal(12.5M, fields.AmountTotal);
        }

        [Fact]
        public void SafeCloneKeepsTheAmountsAndDropsTheCard()
        {
            var ei = Setup.NewEasyIntegrator();
            var fields = (TransFields)ei.TransFields;
            Fill(fields, "CreditSale");
            fields.OriginalUniqueTransRef = "700001";
            fields.UniqueTransRef = "D700001";

            // safeClone leaves the original intact; the copy drops the card data and takes
            // OriginalUniqueTransRef 700001 as its UniqueTransRef, not D700001.
            var copy = fields.safeClone(ei);

            Assert.Null(copy.AccountData);
            Assert.Null(copy.CVVNumber);
            Assert.Null(copy.PinpadBlock);
            Assert.Equal(12.5M, copy.AmountTotal);
            Assert.Equal(1.25M, copy.AmountTip);
            Assert.Equal("Ann", copy.Cashier);
            Assert.Equal("CreditSale", copy.TransType);
            Assert.Equal("700001", copy.UniqueTransRef);
            Assert.Equal(Track1And2, fields.AccountData);
        }

        /// <summary>
        /// Sets card data, PIN block, approval and amounts, the values the clear and clone tests
        /// check for.
        /// </summary>
        private static void Fill(ITransFields fields, string transType)
        {
            fields.TransType = transType;
            fields.AccountData = Track1And2;
            fields.AccountExpirationDate = "1228";
            fields.CVVNumber = "123";
            fields.BillingName = "John Doe";
            fields.PinpadBlock = "0123456789ABCDEF";
            fields.ApprovalNumber = "AP1234";
            fields.AmountTotal = 12.5M;
            fields.AmountTip = 1.25M;
            fields.Cashier = "Ann";
        }
    }

    internal static class TestXml
    {
        /// <summary>
        /// Each call has its own XmlDocument; the root element is returned, and malformed XML
        /// throws from LoadXml.
        /// </summary>
        internal static XmlElement Parse(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }
    }
}
