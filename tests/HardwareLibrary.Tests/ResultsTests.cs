/*
 * Feeds hand-built replies in the local processor's XML form into ResultsFields and checks parsed
 * values, status rules, receipts, type mapping, AVS and CVV texts, length limits, close-batch sums
 * and the license round trip. Reply builds a fixed reply with the License element inside, and
 * Result sets a new integrator's TransType and TransactionType before parsing, so the parse sees
 * the type the test names. Only FailedTransactionIsSetAsException runs a transaction of its own.
 */
using System;
using System.Linq;
using System.Xml;
using Xunit;

namespace HardwareLibrary.Tests
{
    public class ResultsTests
    {
        /// <summary>
        /// These attributes feed the receipt header, and the round-trip test compares every one of
        /// them, the empty Footer2 included.
        /// </summary>
        private const string License = "<License LicenseName=\"Corner Market\" StoreName=\"Store 12\" MerchantNumber=\"4445551234\" StoreAddress=\"1 Main St\" " +
                                       "StoreAddress2=\"Suite 2\" City=\"Springfield, IL 62701\" StorePhone=\"555-0100\" Footer1=\"Thanks\" Footer2=\"\" Footer3=\"Bye\" " +
                                       "UseTips=\"True\" UseFees=\"True\" UseLevel2=\"True\"/>";

        [Fact]
        public void ProcessorReplyFillsResultsFields()
        {
            var ei = Setup.NewEasyIntegrator();
            ei.TransFields.TransType = "CreditSale";
            ei.TransFields.AmountTotal = 24.95M;

            // A transaction code of 1 keeps CreditSale as the type, as the expected
            // TransactionType shows.
            ei.ResultsFields.setResult(Reply("0", "APPROVED", "<TRANSACTION_CODE>1</TRANSACTION_CODE>"));

            var results = (ResultsFields)ei.ResultsFields;
            var receipt = (ReceiptFields)results.receiptFields;
            Assert.True(results.ResultStatus);
            Assert.Equal(24.95M, results.AmountProcessed);
            // Some values are reshaped: the Xs of ACCOUNT_DATA_TRUNCATED become asterisks,
            // BATCH_ID 1 and BATCH_NUMBER 0042 join as "1 - 0042", REQUEST_ID becomes
            // UniqueTransID, and the City attribute becomes CityStateZip.
            Assert.Equal(new[] { "APPROVED", "CreditSale", "010203", "700001", "Y", "Match of Address and 5-Digit ZIP Code", "M", "Card Verification Value Matches",
                                 "411111******1111", "VI", "1 - 0042", "4445551234", "LOC-1001", "Keyed", "Corner Market", "Springfield, IL 62701" },
                         new[] { results.ResultMessage, results.TransactionType, results.ApprovalNumberResult, results.UniqueTransID, results.AVSResponseCode,
                                 results.AVSResponseText, results.CVVResponseCode, results.CVVResponseText, results.MaskedAccount, results.AccountCardType,
                                 results.BatchNumber, results.MerchantId, results.LocationID, results.AccountEntryMethod, receipt.LicenseName, receipt.CityStateZip });
            Assert.Contains("I AGREE TO PAY THE BELOW", results.Receipt);
            // The printed receipt hides all but the last four digits, although MaskedAccount keeps
            // the first six.
            Assert.Contains("************1111 VI" + Environment.NewLine + "EntryMethod:Keyed" + Environment.NewLine + "Approval:010203", results.Receipt);
            Assert.Contains("AmountTotal:24.95", results.Receipt);
        }

        /// <summary>
        /// Status "0" is approved; status "1" counts as approved only with the C011 duplicate
        /// message in the cases here.
        /// </summary>
        [Theory]
        [InlineData("0", "APPROVED", true)]
        [InlineData("1", "C011 Duplicate, approved before", true)]
        [InlineData("1", "DECLINED", false)]
        public void ResultStatusIsZeroOrAnApprovedDuplicate(string status, string message, bool expected)
        {
            Assert.Equal(expected, Result("CreditSale", Reply(status, message, "")).ResultStatus);
        }

        /// <summary>
        /// A replied Receipt element is used as it stands; without one a standard receipt is built
        /// whose wording depends on the type, e.g. refund wording for a return and the billing name
        /// for a debit sale.
        /// </summary>
        [Theory]
        [InlineData("CreditSale", "<Receipt>SALE 24.95</Receipt>", "SALE 24.95")]
        [InlineData("CreditReturn", "", "I AGREE TO REFUND THE BELOW")]
        [InlineData("DebitSale", "", "Name:JOHN DOE")]
        public void ReceiptIsTheRepliedOneElseTheStandardOne(string transType, string receiptElement, string expected)
        {
            Assert.Contains(expected, Result(transType, Reply("0", "APPROVED", receiptElement)).Receipt);
        }

        /// <summary>
        /// Void with G11 stays Void and an empty code keeps CreditSale, but code "2" turns a
        /// CreditSale into CreditReturn.
        /// </summary>
        [Theory]
        [InlineData("Void", "G11", "Void")]
        [InlineData("CreditSale", "", "CreditSale")]
        [InlineData("CreditSale", "2", "CreditReturn")]
        public void TransactionTypeComesFromTheTransactionCode(string transType, string code, string expected)
        {
            Assert.Equal(expected, Result(transType, Reply("0", "APPROVED", "<TRANSACTION_CODE>" + code + "</TRANSACTION_CODE>")).TransactionType);
        }

        /// <summary>
        /// An unknown code such as "Q" comes back as its own text, and null gives an empty text.
        /// </summary>
        [Theory]
        [InlineData("Y", "Match of Address and 5-Digit ZIP Code", "M", "Card Verification Value Matches")]
        [InlineData("N", "Address and ZIP Code do not Match", "N", "Card Verification Value does not Match")]
        [InlineData("Q", "Q", "Q", "Q")]
        [InlineData(null, "", null, "")]
        public void AvsAndCvvTexts(string avs, string avsText, string cvv, string cvvText)
        {
            Assert.Equal(avsText, ResultsFields.getAvsResponseText(avs));
            Assert.Equal(cvvText, ResultsFields.getCvvResponseText(cvv));
        }

        [Theory]
        [InlineData("True", true, "Success")]
        [InlineData("False", false, "Invalid ServerID")]
        public void GetResultReadsTheResultAttribute(string result, bool expected, string message)
        {
            var results = (ResultsFields)Setup.NewEasyIntegrator().ResultsFields;

            // Only the Result attribute is read; "True" sets the message to "Success" and "False"
            // to "Invalid ServerID".
            Assert.Equal(expected, results.getResult(TestXml.Parse("<Document Result=\"" + result + "\"/>")));
            Assert.Equal(message, results.ResultMessage);
        }

        [Fact]
        public void ValidateLengthCutsTheFieldsToTheirColumns()
        {
            var results = (ResultsFields)Setup.NewEasyIntegrator().ResultsFields;
            results.AccountCardType = "VISA";
            results.AVSResponseCode = "YZ";
            results.ResultMessage = new string('m', 200);
            results.TransactionType = "CreditSaleWithCashBack";
            results.BillingName = new string('n', 60);
            results.AccountExpiryDate = "122028";

            // Each field is cut to its first characters: card type to 2, AVS code to 1, message to
            // 128, transaction type to 15, billing name to 50 and the expiry to 4.
            results.ValidateLength();

            Assert.Equal("VI", results.AccountCardType);
            Assert.Equal("Y", results.AVSResponseCode);
            Assert.Equal(128, results.ResultMessage.Length);
            Assert.Equal("CreditSaleWithC", results.TransactionType);
            Assert.Equal(50, results.BillingName.Length);
            Assert.Equal("1220", results.AccountExpiryDate);
        }

        [Fact]
        public void FailedTransactionIsSetAsException()
        {
            var ei = Setup.NewEasyIntegrator();
            ei.TransFields.AmountTotal = 5M;
            ei.TransFields.AccountData = "4111111111111111";

            // A debit sale from a keyed number fails before any reply, and its message is the
            // invalid swipe or account text.
            Assert.False(ei.Transaction("DebitSale"));
            Assert.Equal("Invalid swipe or account number.", ei.ResultsFields.ResultMessage);
        }

        [Fact]
        public void CloseBatchResultsAppendAndClone()
        {
            var batch = new CloseBatchFields();
            batch.setResult(TestXml.Parse("<Document><RESULT_MESSAGE>Credit closed</RESULT_MESSAGE><CREDIT_SUBMITTED>100.50</CREDIT_SUBMITTED>" +
                                          "<CREDIT_SETTLED>90.25</CREDIT_SETTLED><CREDIT_COUNT>3</CREDIT_COUNT><DEBIT_RESULT_MESSAGE>Debit closed</DEBIT_RESULT_MESSAGE>" +
                                          "<DEBIT_SUBMITTED>20</DEBIT_SUBMITTED><DEBIT_SETTLED>20</DEBIT_SETTLED><DEBIT_COUNT>1</DEBIT_COUNT>" +
                                          "<GIFT_SUBMITTED>5</GIFT_SUBMITTED><GIFT_SETTLED>4</GIFT_SETTLED><GIFT_COUNT>2</GIFT_COUNT></Document>"));

            // Cloning before the append leaves the clone with the single values to compare
            // against.
            var clone = (CloseBatchFields)batch.Clone();
            batch.AppendCloseBatchFields(clone);

            Assert.Equal(new object[] { "Credit closed", 100.50M, 90.25M, 3, "Debit closed", 20M, 20M, 1, 5M, 4M, 2 }, Values(clone));
            // Appending adds each amount and count and joins the messages with a space, e.g.
            // 100.50 + 100.50 = 201.00 and 3 + 3 = 6.
            Assert.Equal(new object[] { "Credit closed Credit closed", 201.00M, 180.50M, 6, "Debit closed Debit closed", 40M, 40M, 2, 10M, 8M, 4 }, Values(batch));
        }

        [Fact]
        public void ReceiptFieldsAreWrittenBackAsTheLicense()
        {
            // The license from the parsed reply's receipt fields is written as attributes onto
            // this empty element.
            var written = TestXml.Parse("<License/>");

            ((ReceiptFields)Result("CreditSale", Reply("0", "APPROVED", "")).receiptFields).getReceiptFieldsAsXml(written);

            var license = TestXml.Parse(License);
            // The written element must have the same number of attributes and every value must
            // match.
            Assert.Equal(license.Attributes.Count, written.Attributes.Count);
            Assert.All(license.Attributes.OfType<XmlAttribute>(), a => Assert.Equal(a.Value, written.GetAttribute(a.Name)));
        }

        /// <summary>
        /// The results of a transaction of the type after the reply.
        /// </summary>
        private static ResultsFields Result(string transType, XmlElement reply)
        {
            var ei = Setup.NewEasyIntegrator();
            // Both are set to the same type so the parse and its result see one transaction type.
            ei.TransFields.TransType = ei.ResultsFields.TransactionType = transType;
            ei.ResultsFields.setResult(reply);
            return (ResultsFields)ei.ResultsFields;
        }

        /// <summary>
        /// The order matches the expected arrays in CloseBatchResultsAppendAndClone.
        /// </summary>
        private static object[] Values(CloseBatchFields b)
        {
            return new object[] { b.CreditResultMessage, b.CreditSubmitted, b.CreditSettled, b.CreditCount, b.DebitResultMessage, b.DebitSubmitted,
                                  b.DebitSettled, b.DebitCount, b.GiftSubmitted, b.GiftSettled, b.GiftCount };
        }

        /// <summary>
        /// A reply in the form of the local processor's.
        /// </summary>
        private static XmlElement Reply(string status, string message, string more)
        {
            // `more` goes before License, so a test can add a TRANSACTION_CODE or Receipt element;
            // status and message are text so cases can pass "0", "1" or any message.
            return TestXml.Parse("<Document><RESULT_STATUS>" + status + "</RESULT_STATUS><RESULT_MESSAGE>" + message + "</RESULT_MESSAGE>" +
                                 "<APPROVAL_NUMBER>010203</APPROVAL_NUMBER><REQUEST_ID>700001</REQUEST_ID><AVS_RESPONSE_CODE>Y</AVS_RESPONSE_CODE>" +
                                 "<CVV_RESPONSE_CODE>M</CVV_RESPONSE_CODE><ACCOUNT_DATA_TRUNCATED>411111XXXXXX1111</ACCOUNT_DATA_TRUNCATED>" +
                                 "<ACCOUNT_CARD_TYPE>VI</ACCOUNT_CARD_TYPE><BATCH_ID>1</BATCH_ID><BATCH_NUMBER>0042</BATCH_NUMBER><AMOUNT_TOTAL>24.95</AMOUNT_TOTAL>" +
                                 "<BILLING_NAME>JOHN DOE</BILLING_NAME><MERCHANT_NUMBER>4445551234</MERCHANT_NUMBER>" + more + License + "</Document>");
        }
    }
}
