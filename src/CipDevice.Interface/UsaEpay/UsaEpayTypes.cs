/*
 * Plain data types exchanged with the gateway client: UeSecurityToken goes with every call,
 * TransactionRequestObject and TransactionDetail carry what a transaction sends, and
 * TransactionResponse and TransactionObject carry what comes back. The customer, payment method,
 * batch and search types serve the remaining calls. The classes hold only auto-properties with no
 * checks, so null members and default zero amounts pass through unchanged.
 */
namespace CipDevice.Interface.UsaEpay
{
    /// <summary>
    /// Describes a hash by its Type name, a Seed and the resulting HashValue; UeSecurityToken
    /// carries one as PinHash.
    /// </summary>
    public class UeHash
    {
        public string Type { get; set; }
        public string Seed { get; set; }
        public string HashValue { get; set; }
    }

    /// <summary>
    /// Sent first in every IUsaEpayService call, so SourceKey, ClientIP and PinHash travel together
    /// on each request.
    /// </summary>
    public class UeSecurityToken
    {
        public string SourceKey { get; set; }
        public string ClientIP { get; set; }
        public UeHash PinHash { get; set; }
    }

    /// <summary>
    /// Shared by TransactionRequestObject and CustomerObject as their BillingAddress.
    /// </summary>
    public class Address
    {
        public string Company { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Street { get; set; }
        public string Street2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
    }

    public class TransactionDetail
    {
        public decimal Amount { get; set; }
        /// <summary>
        /// Each Specified flag pairs with the value before it, because a decimal or bool defaults
        /// to zero or false; for example, Amount 0 with AmountSpecified false can be told apart
        /// from a real zero amount.
        /// </summary>
        public bool AmountSpecified { get; set; }
        public string Clerk { get; set; }
        public string Invoice { get; set; }
        public string OrderID { get; set; }
        public string PONum { get; set; }
        public string Comments { get; set; }
        public decimal Tax { get; set; }
        public bool TaxSpecified { get; set; }
        public decimal Tip { get; set; }
        public bool TipSpecified { get; set; }
        public bool AllowPartialAuth { get; set; }
        public bool AllowPartialAuthSpecified { get; set; }
    }

    /// <summary>
    /// Card fields, including CardExpiration, are kept as strings; this type sits beside CheckData
    /// in requests and records, one for card and one for check payments.
    /// </summary>
    public class CreditCardData
    {
        public string CardNumber { get; set; }
        public string CardExpiration { get; set; }
        public string CardCode { get; set; }
        public string CardType { get; set; }
        public string AvsStreet { get; set; }
        public string AvsZip { get; set; }
        public string MagStripe { get; set; }
        public bool CardPresent { get; set; }
        public string DUKPT { get; set; }
    }

    public class CheckData
    {
        public string Account { get; set; }
        public string Routing { get; set; }
        public string AccountType { get; set; }
        public string RecordType { get; set; }
        public string CheckNumber { get; set; }
        public string DriversLicense { get; set; }
        public string DriversLicenseState { get; set; }
    }

    /// <summary>
    /// runTransaction, runSale, runCredit, runAuthOnly, runCheckSale, runCheckCredit and postAuth
    /// all take this one shape, with Command and RefNum alongside the details and payment data.
    /// </summary>
    public class TransactionRequestObject
    {
        public string Command { get; set; }
        public string RefNum { get; set; }
        public string AuthCode { get; set; }
        public string AccountHolder { get; set; }
        public Address BillingAddress { get; set; }
        public TransactionDetail Details { get; set; }
        public CreditCardData CreditCardData { get; set; }
        public CheckData CheckData { get; set; }
    }

    /// <summary>
    /// Returned by getTransaction and built from the same TransactionDetail, CreditCardData and
    /// CheckData types as a request, so a stored transaction reads the same way a request was
    /// built.
    /// </summary>
    public class TransactionObject
    {
        public string TransactionType { get; set; }
        public string AccountHolder { get; set; }
        public TransactionDetail Details { get; set; }
        public CreditCardData CreditCardData { get; set; }
        public CheckData CheckData { get; set; }
    }

    /// <summary>
    /// AuthAmount is a double while TransactionDetail amounts are decimal; RefNum and BatchRefNum
    /// are strings of the kind that other calls take as refNum and batchRefNum.
    /// </summary>
    public class TransactionResponse
    {
        public string ResultCode { get; set; }
        public string Error { get; set; }
        public string ErrorCode { get; set; }
        public string RefNum { get; set; }
        public string AuthCode { get; set; }
        public double AuthAmount { get; set; }
        public string BatchNum { get; set; }
        public string BatchRefNum { get; set; }
        public string AvsResultCode { get; set; }
        public string AvsResult { get; set; }
        public string CardCodeResultCode { get; set; }
        public string CardCodeResult { get; set; }
    }

    /// <summary>
    /// MethodID is a string of the kind that deleteCustomerPaymentMethod and runCustomerTransaction
    /// take as paymentMethodID; the card fields and Account share one type for card and check
    /// methods.
    /// </summary>
    public class PaymentMethod
    {
        public string MethodID { get; set; }
        public string MethodName { get; set; }
        public string MethodType { get; set; }
        public string SecondarySort { get; set; }
        public string CardNumber { get; set; }
        public string CardExpiration { get; set; }
        public string CardType { get; set; }
        public string Account { get; set; }
    }

    /// <summary>
    /// CustNum is the key that the customer calls take, while CustomerID is the value that
    /// searchCustomerID looks up; Schedule and Next stay as strings.
    /// </summary>
    public class CustomerObject
    {
        public string CustNum { get; set; }
        public string CustomerID { get; set; }
        public Address BillingAddress { get; set; }
        public PaymentMethod[] PaymentMethods { get; set; }
        public bool Enabled { get; set; }
        public string Schedule { get; set; }
        public string Next { get; set; }
    }

    /// <summary>
    /// Used by runCustomerTransaction, which names the customer and payment method separately, so
    /// this type carries no card or check data.
    /// </summary>
    public class CustomerTransactionRequest
    {
        public string Command { get; set; }
        public TransactionDetail Details { get; set; }
    }

    /// <summary>
    /// Counts are strings while amounts are decimal, so counts need parsing before any arithmetic.
    /// </summary>
    public class BatchStatus
    {
        public string BatchRefNum { get; set; }
        public string Sequence { get; set; }
        public string SalesCount { get; set; }
        public decimal SalesAmount { get; set; }
        public string CreditsCount { get; set; }
        public decimal CreditsAmount { get; set; }
    }

    public class BatchSearchResult
    {
        public BatchStatus[] Batches { get; set; }
    }

    /// <summary>
    /// Amounts here are float, unlike the decimal amounts in BatchStatus.
    /// </summary>
    public class TransactionSearchResult
    {
        public float SalesAmount { get; set; }
        public float CreditsAmount { get; set; }
    }

    /// <summary>
    /// One search condition; arrays of them go to searchBatches and to both transaction searches.
    /// </summary>
    public class SearchParam
    {
        public string Field { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Field and value pairs sent to quickUpdateCustomer to change single customer fields without a
    /// full CustomerObject.
    /// </summary>
    public class FieldValue
    {
        public string Field { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// A stored card: CardRef stands for the card in later transactions.
    /// </summary>
    public class CreditCardToken
    {
        /// <summary>
        /// Returned by saveCard for the CreditCardData it was given.
        /// </summary>
        public string CardRef { get; set; }
    }

    /// <summary>
    /// Returned by getAccountDetails; platforms and industry are strings, and debit support is a
    /// bool.
    /// </summary>
    public class AccountDetails
    {
        public string CreditCardPlatform { get; set; }
        public string CheckPlatform { get; set; }
        public bool DebitCardSupport { get; set; }
        public string Industry { get; set; }
    }
}
