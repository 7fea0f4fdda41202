/*
 * Declares the field groups that an IEasyIntegrator holds: setup and connection settings, the
 * current transaction, its health-care amounts, results and receipt, batch close totals, reports
 * and the stored customer. Most groups take XML through setParameters, populate or a similar
 * method, so the XmlElement passed decides which values change. The transaction, health-care and
 * result groups can also copy themselves for an IEasyIntegrator through safeClone or SafeClone.
 * Amounts are decimals, and dates are mostly strings, apart from the DateTime fields of the
 * results.
 */
using System;
using System.Xml;
using CipDevice.Interface.UsaEpay;

namespace CipDevice.Interface
{
    public interface IConfigFields
    {
        string PROCESSOR_MIVONO_NET { get; }
        string Processor { get; set; }
        string LocationId { get; set; }
        string ComputerId { get; set; }
        bool AllowPartialApprovals { get; set; }
        bool DisplayResultScreen { get; set; }
        bool DisplayResultScreenOnError { get; set; }
        bool EncryptedSwipe { get; set; }
        bool Recurring { get; set; }
        bool UseFees { get; set; }
        int ScreenNumber { get; set; }
        string UserPath { get; set; }
        string security { get; set; }

        bool IsEmv();
        bool inCustomerMode();
        bool isLocalServer();
        void populate(XmlElement elem, bool quietly);
        void setParameters(XmlElement parameters);
    }

    public interface ICommunicationFields
    {
        /// <summary>
        /// StaticMethods.getVTSUrl maps this value. Preview and UAT are one value and give the
        /// preview host, and Local and LocalHost give this machine. Production and both custom-URL
        /// values fall to the default host.
        /// </summary>
        eReportingEndpoint ReportingEndpoint { get; set; }
        string MachineNameIP { get; set; }
        int Port { get; set; }
        int TimeToWait { get; set; }
        string UserName { get; set; }
        string UserPassword { get; set; }
        bool InTestMode { get; set; }
        bool IsMultiLocation { get; set; }
        string MultiLocationUserName { get; set; }
        string MultiLocationPassword { get; set; }
        string GiftServer { get; set; }
        string GiftServerPassword { get; set; }
        bool giftFailOver { get; set; }
        bool failOver { get; set; }

        string getGiftPrimaryURL();
        string getURL();
        void setServerID(XmlElement elem);
        void populate(XmlElement elem);
        void setParameters(XmlElement parameters);
    }

    public interface ITransFields
    {
        string AccountData { get; set; }
        /// <summary>
        /// StaticMethods.SwitchExpDate swaps the two halves of a four-character date, so "2712"
        /// (YYMM, as read from a track) becomes "1227" (MMYY), and back again. Shorter text comes
        /// back unchanged.
        /// </summary>
        string AccountExpirationDate { get; set; }
        string ACHFormat { get; set; }
        bool AllowPartialApprovals { get; set; }
        decimal AmountFee { get; set; }
        decimal AmountTip { get; set; }
        /// <summary>
        /// StaticMethods.FormatAsAmount writes a decimal with two places in the invariant culture,
        /// so 24.95M becomes "24.95" and 5M becomes "5.00".
        /// </summary>
        decimal AmountTotal { get; set; }
        decimal originalAmount { get; set; }
        string ApprovalNumber { get; set; }
        string BillingName { get; set; }
        string BillingStreetAddress { get; set; }
        string BillingZip { get; set; }
        decimal CashBack { get; set; }
        string Cashier { get; set; }
        string CVVNumber { get; set; }
        string devices { get; set; }
        string fileName { get; set; }
        string Format { get; set; }
        string fromDate { get; set; }
        bool hasNoMask { get; set; }
        bool isEncryptedKeyedIn { get; set; }
        bool isPreAuth { get; set; }
        bool isSwipe { get; set; }
        string Level2CustomerCode { get; set; }
        string Level2OrderNumber { get; set; }
        decimal Level2Tax { get; set; }
        string OriginalUniqueTransRef { get; set; }
        string PartnerSoftwareName { get; set; }
        string PartnerSoftwareVersion { get; set; }
        string PinpadBlock { get; set; }
        string PinPadNumber { get; set; }
        string ReportName { get; set; }
        int signatureReduction { get; set; }
        string SMID { get; set; }
        string text { get; set; }
        string toDate { get; set; }
        string TransactionReference { get; set; }
        /// <summary>
        /// Names such as CreditSale, CreditReturn or GiftRedeem are what
        /// StaticMethods.GetTransactionTypeFromCode returns for the codes 1, 2 and G7.
        /// </summary>
        string TransType { get; set; }
        /// <summary>
        /// StaticMethods tells two forms apart: a GUID passes IsValidUniqueTransRef and an
        /// all-digit reference passes IsValidLegacyUniqueTransRef. An empty string passes neither.
        /// </summary>
        string UniqueTransRef { get; set; }
        bool wasSwipeEncrypted { get; set; }

        void clearSensitiveFields();
        void processSwipe(string field);
        void reset();
        /// <summary>
        /// Spelt safeClone here and in IResultsFields but SafeClone in IFSATransFields, so each
        /// call must match its interface's spelling.
        /// </summary>
        ITransFields safeClone(IEasyIntegrator ei);
        void setParameters(XmlElement paramsNode);
        void validatestrings();
        void validateUniqueTransRef();
    }

    public interface IFSATransFields
    {
        /// <summary>
        /// These six amounts match the health-care amounts of the DTO Transaction one for one.
        /// </summary>
        decimal HealthCareAmount { get; set; }
        decimal RxAmount { get; set; }
        decimal ClinicalAmount { get; set; }
        decimal DentalAmount { get; set; }
        decimal VisionAmount { get; set; }
        decimal CopayAmount { get; set; }

        IFSATransFields SafeClone(IEasyIntegrator ei);
        void setParameters(XmlElement paramsNode);
    }

    public interface IResultsFields
    {
        string ACCOUNT_CARD_TYPE { get; }
        string ACCOUNT_DATA_TRUNCATED { get; }
        string ACCOUNT_EXPIRATION_DATE { get; }
        string AMOUNT_TOTAL { get; }
        string APPROVAL_NUMBER { get; }
        string AVS_RESPONSE_CODE { get; }
        string BATCH_NUMBER { get; }
        string BILLING_NAME { get; }
        string CVV_RESPONSE_CODE { get; }
        string REQUEST_ID { get; }
        string RESULT_MESSAGE { get; }
        string RESULT_STATUS { get; }

        string AccountCardType { get; set; }
        string AccountEntryMethod { get; set; }
        string AccountExpiryDate { get; set; }
        string AccountHash { get; set; }
        decimal AmountProcessed { get; set; }
        string ApprovalNumberResult { get; set; }
        string AVSResponseCode { get; set; }
        string AVSResponseText { get; set; }
        string BatchNumber { get; set; }
        string BillingName { get; set; }
        string CardNickname { get; set; }
        DateTime ComputerDateTime { get; set; }
        int ComputerTimeZoneOffset { get; set; }
        string CVVResponseCode { get; set; }
        string CVVResponseText { get; set; }
        bool DuplicateTransaction { get; set; }
        string LocationID { get; set; }
        /// <summary>
        /// StaticMethods offers several masks. MaskAccount turns 4111111111111111 into
        /// ************1111, MaskAndTruncate gives ****1111, and SmartMask keeps the first six and
        /// last four digits: 411111******1111.
        /// </summary>
        string MaskedAccount { get; set; }
        string MerchantId { get; set; }
        string Receipt { get; set; }
        IReceiptFields receiptFields { get; set; }
        string ResultMessage { get; set; }
        bool ResultStatus { get; set; }
        string Route { get; set; }
        string safeMaskedAccount { get; set; }
        string Signature { get; set; }
        DateTime TerminalDateTime { get; set; }
        bool TokenSaved { get; set; }
        string TransactionType { get; set; }
        string UniqueTransID { get; set; }

        void Clear();
        string getLocationID(string key, bool isMID);
        void populateGiftResults(string transType, string response);
        /// <summary>
        /// CID is passed by ref, so the clone may change the caller's variable.
        /// </summary>
        IResultsFields safeClone(IEasyIntegrator easyIntegrator, ref string CID);
        void setException(Exception ex);
        void setResult(XmlElement elem);
        void ValidateLength();
    }

    public interface IReceiptFields
    {
        void clear();
        void setReceipt(XmlElement elem);
    }

    public interface ICloseBatchFields
    {
        string CreditResultMessage { get; set; }
        decimal CreditSubmitted { get; set; }
        decimal CreditSettled { get; set; }
        /// <summary>
        /// Credit, debit and gift totals each come as submitted, settled and count. Only credit and
        /// debit carry a result message.
        /// </summary>
        int CreditCount { get; set; }
        string DebitResultMessage { get; set; }
        decimal DebitSubmitted { get; set; }
        decimal DebitSettled { get; set; }
        int DebitCount { get; set; }
        decimal GiftSubmitted { get; set; }
        decimal GiftSettled { get; set; }
        int GiftCount { get; set; }
    }

    public interface IReportsFields
    {
        string DateTimeStart { get; set; }
        string DateTimeEnd { get; set; }
        string ReportData { get; set; }
        string ReportFileName { get; set; }

        bool ReportHistory();
        bool ReportOpenBatch();
        bool ReportOpenBatchToFile(string fileName);
        /// <summary>
        /// Dates go in as strings, like fromDate and toDate of ITransFields, and each method here
        /// answers only with a bool.
        /// </summary>
        bool ReportTransactionsToFile(string fileName, string fromDate, string toDate);
    }

    public interface ICustomerFields
    {
        string CustomerID { get; set; }
        string FirstName { get; set; }
        string LastName { get; set; }
        string Company { get; set; }
        string Address { get; set; }
        string Address2 { get; set; }
        string City { get; set; }
        string State { get; set; }
        string Zip { get; set; }
        string Country { get; set; }
        string Phone { get; set; }
        string EMail { get; set; }
        bool ScheduledPayments { get; set; }

        void Clear();
    }

    public interface ISecurityFields
    {
        void populateFields(XmlElement transFields);
    }

    public interface ICustomer
    {
        string CustomerRef { get; set; }
        string PaymentID { get; set; }
        CustomerObject CustomerObject { get; set; }
        ISecurityFields securityFields { get; set; }

        bool customReport(bool isCurrentBatch);
        bool runCustomerTransaction(string transType, IEasyIntegrator easyIntegrator);
        /// <summary>
        /// Takes a whole XmlDocument and answers with a string. runCustomerTransaction instead
        /// reads its fields through an IEasyIntegrator and answers with a bool.
        /// </summary>
        string runTransaction(XmlDocument docRequest);
        void setConnectionParams(ICommunicationFields communicationFields);
    }
}
