/*
 * Sends card payments to a remote payment service over HTTP and looks up card types by their first
 * six digits. The Process overload that takes the integrator checks the FSA amounts and registers
 * the computer when no id is configured. It then takes track data from a swipe, or falls back to
 * keyed account data, and builds a PaymentTransaction with a command mapped from the transaction
 * type. The lower-level Process posts that transaction as JSON and deserialises the reply. Network
 * and parse errors are logged to the message bus and come back as a null result instead of an
 * exception.
 */
using CipDevice.Interface;
using CipDevice.Interface.DTO;
using Messaging;
using Messaging.Messages;
using ServiceStack;
using System;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;

namespace HardwareLibrary
{
    public class PaymentServiceLayer : IPaymentServiceLayer
    {
        private readonly IEasyIntegrator _easyIntegrator;

        public const string PaymentEndPoint = "/PaymentTransaction";

        public string Url
        {
            get
            {
                // Only the two custom-URL endpoint values select the first host; every other
                // endpoint value falls back to the staging host.
                return _easyIntegrator.CommunicationFields.ReportingEndpoint == eReportingEndpoint.PaymentServiceLayerCustomUrl ||
                       _easyIntegrator.CommunicationFields.ReportingEndpoint == eReportingEndpoint.PaymentServiceLayerReleaseCustomUrl
                    ? "http://psl.payments.example"
                    : "http://psl-staging.payments.example";
            }
        }

        public PaymentServiceLayer(IEasyIntegrator easyIntegrator)
        {
            _easyIntegrator = easyIntegrator;
        }

        /// <summary>
        /// Returns null on any exception, so callers must handle both a null result and a result
        /// whose ResultStatus is false.
        /// </summary>
        public TransactionResult Process(PaymentTransaction transaction, bool testMode)
        {
            try
            {
                JavaScriptSerializer js = new JavaScriptSerializer();
                string body = js.Serialize(transaction);
                string resultJson = string.Empty;

                // Request
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // The TLS 1.2 setting just above is process-wide and affects every later request
                // in the application.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.Format("{0}{1}", Url, PaymentEndPoint));
                request.ContentType = "application/json";
                request.Method = "POST";

                request.Headers.Add("apikey", "YOUR_API_KEY");


                // The body has to be written and the request stream closed before GetResponse,
                // which sends the request; an HTTP error status makes GetResponse throw, which
                // lands in the catch below.
                using (StreamWriter streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(body);
                    streamWriter.Flush();
                    streamWriter.Close();

                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                    using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                    {
                        resultJson = streamReader.ReadToEnd();
                    }
                }
                // A malformed reply throws here, and the catch turns it into a null result.
                return js.Deserialize<TransactionResult>(resultJson);
            }
            catch (Exception ex)
            {
                MessageBus.Send(new LogMessage() { Text = string.Format("Exception in PaymentServiceLayer.Process : {0}", ex) });
                return null;
            }
        }		

		/// <summary>
		/// Fails without contacting the service when the FSA health care amount exceeds the total;
		/// for example, a total of 50 with 60 health care fails, while equal amounts pass.
		/// </summary>
		public TransactionResult Process(IEasyIntegrator easyIntegrator)
        {
            if (easyIntegrator.TransFields.AmountTotal < easyIntegrator.FsaTransFields.HealthCareAmount)
            {
                return new TransactionResult() { ResultStatus = false, ResultMessage = "FSA amounts cannot be more than AmountTotal" };
            }

            string computerId = easyIntegrator.ConfigFields.ComputerId;
            string locationId = easyIntegrator.ConfigFields.LocationId;

            // When no computer id is stored, the computer is registered for the location on the
            // spot; the new id is used for this request and is not written back to ConfigFields
            // here.
            if (string.IsNullOrWhiteSpace(computerId))
            {
                Computer computer = VtsUpdate.RegisterComputer(locationId, easyIntegrator.CommunicationFields.ReportingEndpoint);
                if (computer == null) // If a bad result throw new tran result instead of null
                {
                    return new TransactionResult()
                    {
                        ResultMessage = "Cannot authenticate computer.",
                        ResultStatus = false,
                        AmountApproved = "0"
                    };
                }
                computerId = computer.ComputerId;
            }

            //The course of events should be such that we should never get almost null track1 and track2.  The empty strings
            //defaulted here should therefore only happen with manually entered cards and thus do not check for manual entry
            //at this point.
            string track1 = string.Empty;
            string track2 = string.Empty;
            string accountData = string.Empty;
            string expirationDate = string.Empty;

            // A swipe is parsed only when it starts with a track 1 or track 2 start marker;
            // otherwise the tracks stay empty and the keyed account number is used.
            if (!string.IsNullOrWhiteSpace(easyIntegrator.Swipe) && (easyIntegrator.Swipe.StartsWith(Swipe.T1_START) || easyIntegrator.Swipe.StartsWith(Swipe.T2_START)))
            {
                int t2StartLocation = easyIntegrator.Swipe.IndexOf(Swipe.T2_START);
                // Track 1 runs from the second character up to the track 1 end marker, and track 2
                // runs from after its start marker to its end marker. These Substring calls throw
                // if a marker or the '=' is missing, and nothing in this method catches that.
                track1 = easyIntegrator.Swipe.Substring(1, easyIntegrator.Swipe.IndexOf(Swipe.T1_END) - 1);
                track2 = easyIntegrator.Swipe.Substring(t2StartLocation + 1);
                track2 = track2.Substring(0, track2.IndexOf(Swipe.T2_END));
                // The account number is the part of track 2 before the first '='.
                accountData = track2.Substring(0, track2.IndexOf('='));
                // The expiry still comes from TransFields, not from the swipe, and is reordered
                // with a 20 prefix, so 0927 becomes 202709; this branch does not check its length.
                expirationDate = string.Format("20{0}{1}", easyIntegrator.TransFields.AccountExpirationDate.Substring(2, 2), easyIntegrator.TransFields.AccountExpirationDate.Substring(0, 2));
            }
			else
            {
                accountData = easyIntegrator.TransFields.AccountData;
                // If the expiry is not exactly four characters, it stays empty and is sent that
                // way.
                if (!string.IsNullOrWhiteSpace(easyIntegrator.TransFields.AccountExpirationDate) && easyIntegrator.TransFields.AccountExpirationDate.Length == 4)
                    expirationDate = string.Format("20{0}{1}", easyIntegrator.TransFields.AccountExpirationDate.Substring(2, 2), easyIntegrator.TransFields.AccountExpirationDate.Substring(0, 2));
            }

			// EntryType is chosen from the swipe alone, as Keyed or SwipeNoPin.
			PaymentTransaction transaction = new PaymentTransaction()
            {
                Transaction = new Transaction()
                {
                    AccountHolder = easyIntegrator.TransFields.BillingName,
                    CreditCardData = new Creditcarddata()
                    {
                        AvsStreet = easyIntegrator.TransFields.BillingStreetAddress,
                        AvsZip = easyIntegrator.TransFields.BillingZip,
                        CardExpiration = expirationDate,
                        CardNumber = accountData,
                        CAVV = easyIntegrator.TransFields.CVVNumber,
                        Track1 = track1, 
                        Track2 = track2,
                        CardType = easyIntegrator.ResultsFields.AccountCardType,
                        InternalCardAuth = false,           //These props were changed to nullable in PSL and having
                        InternalCardAuthSpecified = false,  //to specify true or false in spec was denotating EI from NC.
                        CardPresent = true,                 
                        CardPresentSpecified = false,      
                        DUKPT = easyIntegrator.TransFields.PinpadBlock,
                        PinData = easyIntegrator.TransFields.SMID
                    },
                    CustReceipt = false,
                    CustReceiptSpecified = false,
                    Details = new Details()
                    {
                        AllowPartialAuth = false,
                        AllowPartialAuthSpecified = false,
                        Amount = easyIntegrator.TransFields.AmountTotal,
                        CashBackAmount = easyIntegrator.TransFields.CashBack,
                        Clerk = easyIntegrator.TransFields.Cashier,
                        AmountSpecified = false,
                        Discount = 0,
                        DiscountSpecified = false,
                        NonTax = false,
                        NonTaxSpecified = false,
                        Shipping = 0,
                        ShippingSpecified = false,
                        Subtotal = 0,
                        SubtotalSpecified = false,
                        Tax = 0,
                        TaxSpecified = false,
                        Tip = 0,
                        TipSpecified = false
                    },
                    EntryType = Swipe.isManualEntry(easyIntegrator.Swipe) ? "Keyed" : "SwipeNoPin",
                    IgnoreDuplicate = false,
                    IgnoreDuplicateSpecified = false,
                    IsRecurring = false,
                    IsRecurringSpecified = false,
                    HealthCareAmount = easyIntegrator.FsaTransFields.HealthCareAmount,
                    RxAmount = easyIntegrator.FsaTransFields.RxAmount,
                    ClinicalAmount = easyIntegrator.FsaTransFields.ClinicalAmount,
                    DentalAmount = easyIntegrator.FsaTransFields.DentalAmount,
                    VisionAmount = easyIntegrator.FsaTransFields.VisionAmount,
                    CopayAmount = easyIntegrator.FsaTransFields.CopayAmount,
                    ComputerId = computerId,
                    LocationId = locationId,
                    IsTest = easyIntegrator.CommunicationFields.InTestMode,
                    UniqueTransRef = easyIntegrator.TransFields.UniqueTransRef,
                    AuthCode= easyIntegrator.TransFields.ApprovalNumber
                }
            };

            // Return, void and auth are checked in that order, CreditForce is renamed Completion,
            // and any other type is sent unchanged as the command name.
            if (Trans.isReturn(easyIntegrator.TransFields.TransType))
                transaction.Transaction.Command = "Refund";
            else if (Trans.isVoid(easyIntegrator.TransFields.TransType))
                transaction.Transaction.Command = "Void";
            else if (Trans.isAuth(easyIntegrator.TransFields.TransType))
                transaction.Transaction.Command = "CreditAuthorization";
            else if (easyIntegrator.TransFields.TransType == "CreditForce")
                transaction.Transaction.Command = "Completion";
            else
                transaction.Transaction.Command = easyIntegrator.TransFields.TransType;

            return Process(transaction, easyIntegrator.CommunicationFields.InTestMode);
        }

        /// <summary>
        /// Only a prefix of exactly six characters triggers a lookup; any other length, or a failed
        /// request, returns null, and the failure is logged instead of thrown. A null firstSix
        /// throws at the length check.
        /// </summary>
        public CardTypeInfo GetCardTypeInfo(string firstSix)
        {
            CardTypeInfo typeInfo = null;
            if (firstSix.Length == 6)
            {
                try
                {
                    JsonServiceClient client = new JsonServiceClient(Url) { Headers = { { "apikey" , "YOUR_API_KEY" } } };
                    using (client)
                    {
                        typeInfo = client.Get<CardTypeInfo>("/CardType/" + firstSix);
                    }
                }
                catch (Exception)
                {
                    MessageBus.Send(new LogMessage() { Text = "Could not retrieve card type information from " + Url });
                }
            }
            return typeInfo;
        }
    }
}
