/*
 * Data shapes for the payment service layer. A PaymentTransaction wraps one Transaction, whose
 * CreditCardData and Details hold the card and the amounts, and TransactionResult and CardTypeInfo
 * carry the answers. The classes hold no logic. Every property is a plain auto-property, so an
 * unset number stays 0, a string stays null and a bool stays false.
 */
namespace CipDevice.Interface.DTO
{
    /// <summary>
    /// An error answered by one of the product's web APIs.
    /// </summary>
    public class Error
    {
    }

    /// <summary>
    /// The body that PaymentServiceLayer posts to the payment service layer's PaymentTransaction.
    /// </summary>
    public class PaymentTransaction
    {
        public Transaction Transaction { get; set; }
    }

    public class Transaction
    {
        public string Command { get; set; }
        public string AccountHolder { get; set; }
        public Creditcarddata CreditCardData { get; set; }
        public bool CustReceipt { get; set; }
        /// <summary>
        /// Many values here and in the two classes below have a ...Specified flag beside them.
        /// XmlSerializer uses this naming pattern to decide whether to write a value, and with such
        /// a serializer a value whose flag stays false is left out.
        /// </summary>
        public bool CustReceiptSpecified { get; set; }
        public Details Details { get; set; }
        public string EntryType { get; set; }
        public bool IgnoreDuplicate { get; set; }
        public bool IgnoreDuplicateSpecified { get; set; }
        public bool IsRecurring { get; set; }
        public bool IsRecurringSpecified { get; set; }
        /// <summary>
        /// These six health-care amounts match those of IFSATransFields one for one.
        /// </summary>
        public decimal HealthCareAmount { get; set; }
        public decimal RxAmount { get; set; }
        public decimal ClinicalAmount { get; set; }
        public decimal DentalAmount { get; set; }
        public decimal VisionAmount { get; set; }
        public decimal CopayAmount { get; set; }
        public string ComputerId { get; set; }
        public string LocationId { get; set; }
        public bool IsTest { get; set; }
        public string UniqueTransRef { get; set; }
        public string AuthCode { get; set; }
    }

    public class Creditcarddata
    {
        public string AvsStreet { get; set; }
        public string AvsZip { get; set; }
        public string CardExpiration { get; set; }
        public string CardNumber { get; set; }
        public string CAVV { get; set; }
        public string Track1 { get; set; }
        public string Track2 { get; set; }
        public string CardType { get; set; }
        /// <summary>
        /// Nullable as well as flagged, so it can hold no value at all as well as true or false.
        /// </summary>
        public bool? InternalCardAuth { get; set; }
        public bool InternalCardAuthSpecified { get; set; }
        public bool? CardPresent { get; set; }
        public bool CardPresentSpecified { get; set; }
        public string DUKPT { get; set; }
        public string PinData { get; set; }
    }

    public class Details
    {
        public bool AllowPartialAuth { get; set; }
        public bool AllowPartialAuthSpecified { get; set; }
        public decimal Amount { get; set; }
        public bool AmountSpecified { get; set; }
        /// <summary>
        /// CashBackAmount and Clerk have no Specified flag, unlike most other values here.
        /// </summary>
        public decimal CashBackAmount { get; set; }
        public string Clerk { get; set; }
        public decimal Discount { get; set; }
        public bool DiscountSpecified { get; set; }
        public bool NonTax { get; set; }
        public bool NonTaxSpecified { get; set; }
        public decimal Shipping { get; set; }
        public bool ShippingSpecified { get; set; }
        public decimal Subtotal { get; set; }
        public bool SubtotalSpecified { get; set; }
        public decimal Tax { get; set; }
        public bool TaxSpecified { get; set; }
        public decimal Tip { get; set; }
        public bool TipSpecified { get; set; }
    }

    /// <summary>
    /// What the payment service layer answers for a PaymentTransaction.
    /// </summary>
    public class TransactionResult
    {
        public bool ResultStatus { get; set; }
        public string ResultMessage { get; set; }
        /// <summary>
        /// A string, not a decimal like Details.Amount. StaticMethods.ParseDecimal would read
        /// "24.95" as 24.95M and give 0 for text it cannot read.
        /// </summary>
        public string AmountApproved { get; set; }
    }

    /// <summary>
    /// What the payment service layer answers for CardType/{first six digits}.
    /// </summary>
    public class CardTypeInfo
    {
        /// <summary>
        /// CardTypeParser.ParseUsaEpayCardType maps a name such as VISA or DISC to VI or DS, and
        /// returns a name it does not know unchanged.
        /// </summary>
        public string CardType { get; set; }
    }
}
