/*
 * Holds the outcome of one payment request and fills it from several sources. It reads an XML
 * result element in setResult, a gift-card XML response in populateGiftResults, or an exception in
 * setException, and it can build a printable receipt when none was supplied. All of these share
 * the injected IEasyIntegrator, which supplies configuration, transaction fields, the device and
 * the log. Derived values are worked out inside setters: the CVV setter in EMV mode rewrites both
 * the CVV and the AVS codes. The order of assignments therefore matters. Clear resets this object
 * and also resets the integrator's TransFields, and the constructor calls it.
 */
namespace HardwareLibrary
{
    using CipDevice.Interface;
    using Messaging;
    using Messaging.Messages;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Abstractions;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;
    using System.Web.Services;
    using System.Xml;
    using cipupdater;
    using HardwareLibrary.net.cloudapp.melletro;

    /// <summary>
    /// The result from a request.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class ResultsFields : IResultsFields
    {
        #region Constants

        /// <summary>
        /// Folder name appended to the directory of the executing assembly; RegisterEIAssemblies
        /// registers every DLL found in it.
        /// </summary>
        private const string DriversSubPath = "Devices";

        #region Single Tag 
        /// <summary>
        /// The getter-only properties in this region return the element names that setResult passes
        /// to StaticMethods.GetField. Changing a returned string changes which value is read from
        /// the result XML.
        /// </summary>
        public string ACCOUNT_DATA_TRUNCATED
        {
            get
            {
                return "ACCOUNT_DATA_TRUNCATED";
            }
        }

        public string AMOUNT_BALANCE
        {
            get
            {
                return "AMOUNT_BALANCE";
            }
        }

        public string AMOUNT_CASH_BACK
        {
            get
            {
                return "AMOUNT_CASH_BACK";
            }
        }

        public string AMOUNT_FEE
        {
            get
            {
                return "AMOUNT_FEE";
            }
        }

        public string AMOUNT_BILL
        {
            get
            {
                return "AMOUNT_BILL";
            }
        }

        public string AMOUNT_TOTAL
        {
            get
            {
                return "AMOUNT_TOTAL";
            }
        }

        public string AVS_RESPONSE_CODE
        {
            get
            {
                return "AVS_RESPONSE_CODE";
            }
        }

        public string CVV_RESPONSE_CODE
        {
            get
            {
                return "CVV_RESPONSE_CODE";
            }
        }

        public string REQUEST_ID
        {
            get
            {
                return "REQUEST_ID";
            }
        }

        public string RESPONSE_TEXT
        {
            get
            {
                return "RESPONSE_TEXT";
            }
        }
        #endregion

        #region Double Tag
        public string APPROVAL_NUMBER
        {
            get
            {
                return "APPROVAL_NUMBER";
            }
        }

        public string BATCH_ID
        {
            get
            {
                return "BATCH_ID";
            }
        }

        public string BATCH_NUMBER
        {
            get
            {
                return "BATCH_NUMBER";
            }
        }

        public string TRANSACTION_CODE
        {
            get
            {
                return "TRANSACTION_CODE";
            }
        }

        public string ACCOUNT_CARD_TYPE
        {
            get
            {
                return "ACCOUNT_CARD_TYPE";
            }
        }

        public string ACCOUNT_EXPIRATION_DATE
        {
            get
            {
                return "ACCOUNT_EXPIRATION_DATE";
            }
        }

        public string BILLING_NAME
        {
            get
            {
                return "BILLING_NAME";
            }
        }

        public string RESULT_MESSAGE
        {
            get
            {
                return "RESULT_MESSAGE";
            }
        }

        public string RESULT_STATUS
        {
            get
            {
                return "RESULT_STATUS";
            }
        }

        public string MERCHANT_NUMBER
        {
            get
            {
                return "MERCHANT_NUMBER";
            }
        }

        /// <summary>
        /// Unlike the other keys, this one and LOCATIONID return mixed-case names rather than the
        /// property name in capitals.
        /// </summary>
        public string DEVICE_IP_ADDRESS
        {
            get
            {
                return "DeviceIPAddress";
            }
        }

        public string LOCATIONID
        {
            get
            {
                return "LocationID";
            }
        }
        #endregion

        private const string ACCOUNTCARDTYPE = "AccountCardType";
        private const string ACCOUNTEXPIRATIONDATE = "AccountExpirationDate";
        private const string ACCOUNTHASH = "AccountHash";
        private const string APPROVALNUMBERRESULT = "ApprovalNumberResult";
        private const string AVSRESPONSECODE = "AVSResponseCode";
        private const string AVSRESPONSETEXT = "AVSResponseText";
        private const string BATCHNUMBER = "BatchNumber";
        private const string BILLINGNAME = "BillingName";
        private const string CVVRESPONSECODE = "CVVResponseCode";
        private const string CVVRESPONSETEXT = "CVVResponseText";
        private const string MASKEDACCOUNT = "MaskedAccount";
        private const string ACCOUNTENTRYMETHOD = "AccountEntryMethod";
        private const string RESULTMESSAGE = "ResultMessage";
        private const string RESULTSTATUS = "ResultStatus";
        private const string SIGNATURE = "Signature";
        private const string TRANSACTIONTYPE = "TransactionType";
        private const string UNIQUETRANSID = "UniqueTransID";
        private const string AMOUNTBALANCE = "AmountBalance";
        private const string AMOUNTPROCESSED = "AmountProcessed";
        private const string RECEIPT = "Receipt";
        /// <summary>
        /// Element names for the EMV values; setResult copies each one into the property of the
        /// same name.
        /// </summary>
        private const string AuthorizationModeField = "AuthorizationMode";
        private const string CurrencyIndicatorField = "CurrencyIndicator";
        private const string AIDField = "AID";
        private const string TVRField = "TVR";
        private const string IADField = "IAD";
        private const string TSIField = "TSI";
        private const string ARCField = "ARC";
        private const string CardHolderVerificationMethodField = "CardHolderVerificationMethod";
        private const string EMVOfflineDataField = "EMVOfflineData";
        /// <summary>
        /// Element name for the tip amount, read by setResult as a decimal.
        /// </summary>
        private const string AMOUNT_TIPPED = "AmountTipped";
        /// <summary>
        /// Month-day-two-digit-year with a 12-hour clock and an AM/PM designator, used for the
        /// timestamp line of the generated receipt.
        /// </summary>
        private const string DateFormat = "MM-dd-yy hh:mm:ss tt";
        /// <summary>
        /// Joins the batch id and batch number in setResult, and replaces line breaks in
        /// ResultMessage so the message reads on one line.
        /// </summary>
        private const string Separator = " - ";

        #endregion

        #region Fields

        /// <summary>
        /// Per-instance cache from a MID or source key to the location id returned by the web
        /// service, so repeat lookups skip the network call.
        /// </summary>
        private readonly Dictionary<string, string> dicKeyLocationID;
        /// <summary>
        /// Shared context used throughout: its TransFields, ConfigFields, CommunicationFields,
        /// device and log are all read here, and Clear resets its TransFields.
        /// </summary>
        private readonly IEasyIntegrator _easyIntegrator;
        private string mEiVersion;
        private XmlElement _elem;

        #endregion

        #region Constructors and destructors

        /// <summary>
        /// receiptFields must be assigned before Clear runs, because Clear calls
        /// receiptFields.clear(). Constructing any instance, including the clones made below, also
        /// resets the given integrator's TransFields through Clear.
        /// </summary>
        public ResultsFields(IEasyIntegrator easyIntegrator)
        {
            this.CancelPressed = false;

            this._easyIntegrator = easyIntegrator;
            this.receiptFields = new ReceiptFields();
            if (this.dicKeyLocationID == null)
            {
                this.dicKeyLocationID = new Dictionary<string, string>();
            }

            this.Clear();
        }

        /// <summary>
        /// Resolves the integrator from the IOC container, so the container must be configured
        /// before this constructor is used.
        /// </summary>
        public ResultsFields()
            : this(IOC.Kernel.Container.GetInstance<IEasyIntegrator>())
        {
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The getter always reports the integrator's Version rather than any value passed to the
        /// setter.
        /// </summary>
        public string eiVersion
        {
            get
            {
                return this._easyIntegrator.Version;
            }

            set
            {
                this.mEiVersion = value;
            }
        }

        public bool ResultStatus { get; set; }

        private string m_ResultMessage = string.Empty;
        /// <summary>
        /// Line breaks in the stored message are replaced on every read, so a stored "Declined"
        /// plus a line break plus "Call" reads back as "Declined - Call". The stored text keeps its
        /// original breaks.
        /// </summary>
        public string ResultMessage
        {
            get
            {
                return this.m_ResultMessage.Replace(System.Environment.NewLine, Separator);
            }

            set
            {
                this.m_ResultMessage = value;
            }
        }

        private string m_TransactionType = string.Empty;
        public string TransactionType
        {
            get
            {
                return this.m_TransactionType;
            }

            set
            {
                this.m_TransactionType = value;
            }
        }

        public string Result { get; set; }

        private string m_ApprovalNumberResult = string.Empty;
        public string ApprovalNumberResult
        {
            get
            {
                return this.m_ApprovalNumberResult;
            }

            set
            {
                this.m_ApprovalNumberResult = value;
            }
        }

        public string CardNickname { get; set; }

        private string m_BatchNumber = string.Empty;
        public string BatchNumber
        {
            get
            {
                return this.m_BatchNumber;
            }

            set
            {
                this.m_BatchNumber = value;
            }
        }

        private string m_BillingName = string.Empty;
        public string BillingName
        {
            get
            {
                return this.m_BillingName;
            }

            set
            {
                this.m_BillingName = value;
            }
        }

        private string m_AVSResponseCode = string.Empty;
        public string AVSResponseCode
        {
            get
            {
                return this.m_AVSResponseCode;
            }

            set
            {
                // Surrounding whitespace is trimmed so single-character comparisons and the length
                // check in ValidateLength work on the bare code; null is kept as null.
                this.m_AVSResponseCode = value == null ? null : value.Trim();
            }
        }

        private string m_AVSResponseText = string.Empty;
        public string AVSResponseText
        {
            get
            {
                return this.m_AVSResponseText;
            }

            set
            {
                this.m_AVSResponseText = value;
            }
        }

        public string AuthorizationMode { get; set; }

        public string CurrencyIndicator { get; set; }

        public string AID { get; set; }

        public string TVR { get; set; }

        public string IAD { get; set; }

        public string TSI { get; set; }

        public string ARC { get; set; }

        public string CardHolderVerificationMethod { get; set; }

        public string EMVOfflineData { get; set; }

        public DateTime ComputerDateTime { get; set; }
        public DateTime TerminalDateTime { get; set; }
        public int ComputerTimeZoneOffset { get; set; }
        public string Route { get; set; }
        public int CVMCode { get; set; }
        public string DeviceIPAddress { get; set; }

        private string _receipt = string.Empty;
        /// <summary>
        /// When no receipt text is stored, the first read builds a standard receipt and caches it.
        /// Later changes to the fields do not alter it until the receipt is set to empty again, as
        /// Clear does. The cached timestamp is the time of that first read.
        /// </summary>
        public string Receipt {
            get
            {
                if (string.IsNullOrEmpty(_receipt)) _receipt = GetStandardReceipt();
                return _receipt;
            }
            set => _receipt = value;
        }

        private string m_CVVResponseCode = string.Empty;
        /// <summary>
        /// The setter first stores the raw value and then, only in EMV mode, replaces it with a
        /// derived CVV code and may also set the AVS code from the same string. Reading the
        /// property afterwards can therefore give a different value than the one assigned. Any
        /// exception during the mapping is logged and swallowed, leaving whatever was assigned so
        /// far.
        /// </summary>
        public string CVVResponseCode
        {
            get
            {
                return this.m_CVVResponseCode;
            }

            set
            {
                this.m_CVVResponseCode = value;

                try
                {
                    // Outside EMV mode, or when no configuration exists, the raw value is kept as
                    // it was assigned and no text or AVS fields are touched.
                    if (this._easyIntegrator.ConfigFields == null || !this._easyIntegrator.ConfigFields.IsEmv())
                    {
                        return;
                    }

                    if (string.IsNullOrEmpty(value) || value.Length < 1)
                    {
                        return;
                    }

                    // Only the first character picks the CVV code; for example "142" gives "P",
                    // "2" gives "M", and any first character other than '1', '2' or '4' gives an
                    // empty code.
                    switch (value[0])
                    {
                        case '1':
                            this.m_CVVResponseCode = "P";
                            break;
                        case '2':
                            this.m_CVVResponseCode = "M";
                            break;
                        case '4':
                            this.m_CVVResponseCode = "N";
                            break;
                        default:
                            this.m_CVVResponseCode = "";
                            break;
                    }

                    // The text is worked out from the already mapped code, so "142" gives "P" and
                    // then "Not Processed".
                    this.CVVResponseText = getCvvResponseText(this.CVVResponseCode);

                    // A value of one or two characters carries no AVS part, so the AVS fields keep
                    // their earlier values.
                    if (value.Length < 3)
                    {
                        return;
                    }

                    // Characters two and three select the AVS code: "142" yields "42" and so "A".
                    // A pair that matches no case leaves AVSResponseCode unchanged, though its
                    // text is still recomputed below.
                    switch (value.Substring(1, 2))
                    {
                        case "42":
                            this.AVSResponseCode = "A";
                            break;

                        case "44":
                            this.AVSResponseCode = "N";
                            break;

                        case "24":
                            this.AVSResponseCode = "Z";
                            break;

                        case "12":
                            this.AVSResponseCode = "B";
                            break;

                        case "11":
                            this.AVSResponseCode = "C";
                            break;

                        case "01":
                        case "10":
                            this.AVSResponseCode = "I";
                            break;

                        case "22":
                            this.AVSResponseCode = "M";
                            break;

                        case "21":
                            this.AVSResponseCode = "P";
                            break;
                    }


                    // The AVS text always follows the current AVS code, whether or not the switch
                    // changed it.
                    this.AVSResponseText = getAvsResponseText(this.AVSResponseCode);
                }
                catch (Exception e)
                {
                    // Failures are logged at normal verbosity and never rethrown, so assigning
                    // this property cannot throw.
                    this._easyIntegrator.Log.log(string.Format("Exception in ResultsFields.CVVResponseCode : {0}", e.Message), Verbosity.NORMAL);
                }
            }
        }

        private string m_CVVResponseText = string.Empty;
        public string CVVResponseText
        {
            get
            {
                return this.m_CVVResponseText;
            }

            set
            {
                this.m_CVVResponseText = value;
            }
        }

        public decimal AmountBalance { get; set; }

        public decimal AmountCashBack { get; set; }

        public decimal AmountBill { get; set; }

        public decimal AmountFee { get; set; }

        public decimal AmountProcessed { get; set; }

        public decimal AmountTipped { get; set; }

        private string m_AccountCardType = string.Empty;
        public string AccountCardType
        {
            get
            {
                return this.m_AccountCardType;
            }

            set
            {
                this.m_AccountCardType = value;
            }
        }

        /// <summary>
        /// Reading this property writes the masked form back into MaskedAccount. After the first
        /// read the stored value no longer holds the original characters. Each 'X' becomes '*', and
        /// the value is passed through MaskAndTruncate when IsASuspectedAccount flags it.
        /// </summary>
        public string safeMaskedAccount
        {
            get
            {
                this.MaskedAccount = this.MaskedAccount.Replace('X', '*');
                return (StaticMethods.IsASuspectedAccount(this.MaskedAccount)) ? StaticMethods.MaskAndTruncate(this.MaskedAccount) : this.MaskedAccount;
            }

            set
            {
                this.MaskedAccount = value;
            }
        }

        private string m_MaskedAccount = string.Empty;
        /// <summary>
        /// The stored value is masked on each read: 'X' becomes '*', and
        /// StaticMethods.MaskAndTruncate is applied when StaticMethods.IsASuspectedAccount flags
        /// the result. The backing field itself is left as assigned.
        /// </summary>
        public string MaskedAccount
        {
            get
            {
                string MA = this.m_MaskedAccount.Replace('X', '*');
                return StaticMethods.IsASuspectedAccount(MA) ? StaticMethods.MaskAndTruncate(MA) : MA;
            }

            set
            {
                this.m_MaskedAccount = value;
            }
        }
        public string First6Digits { get; set; }

        private string m_AccountEntryMethod = string.Empty;
        public string AccountEntryMethod
        {
            get
            {
                return this.m_AccountEntryMethod;
            }

            set
            {
                this.m_AccountEntryMethod = value;
            }
        }

        private string m_UniqueTransID = string.Empty;
        public string UniqueTransID
        {
            get
            {
                return this.m_UniqueTransID;
            }

            set
            {
                this.m_UniqueTransID = value;
            }
        }

        private string m_Signature = string.Empty;
        public string Signature
        {
            get
            {
                return this.m_Signature;
            }

            set
            {
                this.m_Signature = value;
            }
        }

        public string DeviceBatchNumber { get; set; }

        [DataMember]
        public IReceiptFields receiptFields { get; set; }

        private string m_AccountHash = string.Empty;
        public string AccountHash
        {
            get
            {
                return "";
            }

            set
            {
                this.m_AccountHash = value;
            }
        }

        private string m_AccountExpiryDate = string.Empty;
        /// <summary>
        /// Only values accepted by StaticMethods.IsNumeric are kept; anything else is stored as
        /// empty, so a separated form such as "12/25" would be dropped.
        /// </summary>
        public string AccountExpiryDate
        {
            get
            {
                return this.m_AccountExpiryDate;
            }

            set
            {
                this.m_AccountExpiryDate = (StaticMethods.IsNumeric(value) ? value : string.Empty);
            }
        }

        private string m_AccountEntryType = string.Empty;
        public string AccountEntryType
        {
            get
            {
                return this.m_AccountEntryType;
            }

            set
            {
                this.m_AccountEntryType = value;
            }
        }

        private string m_MerchantId = string.Empty;
        public string MerchantId
        {
            get
            {
                return this.m_MerchantId;
            }

            set
            {
                this.m_MerchantId = value;
            }
        }

        private string m_LocationID = string.Empty;
        public string LocationID
        {
            get
            {
                return this.m_LocationID;
            }

            set
            {
                this.m_LocationID = value;
            }
        }

        public bool TokenSaved { get; set; }

        public bool DuplicateTransaction { get; set; }

        public string CloverPaymentID { get; set; }

        public string PaxGlobalUID { get; set; }

        public bool RecoveredTransaction { get; set; }

        #endregion

        /// <summary>
        /// Builds a plain-text receipt from the current fields and the integrator's TransFields. It
        /// picks one of two layouts and then appends one line for each EMV value that is present.
        /// The amount comes from TransFields.AmountTotal rather than AmountProcessed. The timestamp
        /// is taken at the moment of the call.
        /// </summary>
        private string GetStandardReceipt()
        {
            // The signature layout is used only for credit transaction types whose CVMCode is 0,
            // 6, 7 or -1; every other case gets the short name-first layout.
            bool isSignature = Trans.isCredit(this._easyIntegrator.TransFields.TransType) && (CVMCode == 0 || CVMCode == 6 || CVMCode == 7 || CVMCode == -1);
            // Only the exact type "CreditReturn" makes the agreement line read REFUND; every other
            // type reads PAY.
            string action = _easyIntegrator.TransFields.TransType.Equals("CreditReturn") ? "REFUND" : "PAY";

            // Both layouts share the same lines from the masked account onward. The signature
            // layout adds a signing line, the billing name and the agreement text before them.
            string stdReceipt = isSignature
                ? $"x___________________________________{Environment.NewLine}{BillingName}{Environment.NewLine}{Environment.NewLine}I AGREE TO {action} THE BELOW{Environment.NewLine}TOTAL AMOUNT ACCORDING{Environment.NewLine}TO CARD ISSUER{Environment.NewLine}AGREEMENT{Environment.NewLine}{Environment.NewLine}{DateTime.Now.ToString(DateFormat)}{Environment.NewLine}" +
                  $"{StaticMethods.MaskAccountNumber(MaskedAccount)} {AccountCardType}{Environment.NewLine}EntryMethod:{AccountEntryMethod}{Environment.NewLine}Approval:{ApprovalNumberResult}{Environment.NewLine}BatchNo.:{BatchNumber}{Environment.NewLine}" +
                  $"{TransactionType}{Environment.NewLine}AmountTotal:{CurrencyIndicator}{StaticMethods.FormatAsAmount(this._easyIntegrator.TransFields.AmountTotal)}{Environment.NewLine}"

                : $"Name:{BillingName}{Environment.NewLine}{DateTime.Now.ToString(DateFormat)}{Environment.NewLine}{StaticMethods.MaskAccountNumber(MaskedAccount)} {AccountCardType}{Environment.NewLine}EntryMethod:{AccountEntryMethod}{Environment.NewLine}" +
                    $"Approval:{ApprovalNumberResult}{Environment.NewLine}BatchNo.:{BatchNumber}{Environment.NewLine}{TransactionType}{Environment.NewLine}AmountTotal:{CurrencyIndicator}{StaticMethods.FormatAsAmount(this._easyIntegrator.TransFields.AmountTotal)}" +
                    $"{Environment.NewLine}";

            // Blank or whitespace EMV values are left out entirely, so a receipt for a swiped card
            // has no EMV lines.
            if (!string.IsNullOrWhiteSpace(AuthorizationMode)) stdReceipt = $"{stdReceipt}Mode:{AuthorizationMode}{Environment.NewLine}";
            if (!string.IsNullOrWhiteSpace(AID)) stdReceipt = $"{stdReceipt}AID:{AID}{Environment.NewLine}";
            if (!string.IsNullOrWhiteSpace(TVR)) stdReceipt = $"{stdReceipt}TVR:{TVR}{Environment.NewLine}";
            if (!string.IsNullOrWhiteSpace(IAD)) stdReceipt = $"{stdReceipt}IAD:{IAD}{Environment.NewLine}";
            if (!string.IsNullOrWhiteSpace(TSI)) stdReceipt = $"{stdReceipt}TSI:{TSI}{Environment.NewLine}";
            if (!string.IsNullOrWhiteSpace(ARC)) stdReceipt = $"{stdReceipt}ARC:{ARC}{Environment.NewLine}";
            if (!string.IsNullOrWhiteSpace(CardHolderVerificationMethod)) stdReceipt = $"{stdReceipt}CVM:{CardHolderVerificationMethod}{Environment.NewLine}";

            return stdReceipt;
        }

        #region Methods

        /// <summary>
        /// Resolves a location id for a MID (isMID true) or a source key and returns it. A blank
        /// key returns empty, a cached key returns its cached value, and otherwise the reporting
        /// web service is asked. Any exception, including a timeout, is logged and turned into an
        /// empty string, so callers cannot tell a failure from an unknown key.
        /// </summary>
        public string getLocationID(string key, bool isMID)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(key)) return string.Empty;

                // Only non-blank ids are cached, so a key that produced no id is looked up again
                // on the next call.
                if (this.dicKeyLocationID.ContainsKey(key))
                {
                    return this.dicKeyLocationID[key];
                }

                // The SOAP client timeout is given in milliseconds, so a lookup waits at most six
                // seconds.
                ComputerSoap computerSoap = new ComputerSoap {Timeout = 6000};
                // The service address is derived from the configured reporting endpoint through
                // StaticMethods.getVTSUrl, with the asmx page appended.
                computerSoap.Url = StaticMethods.getVTSUrl(this._easyIntegrator.CommunicationFields.ReportingEndpoint) + "/computersoap.asmx";
                Location resLocation = isMID
                    ? computerSoap.GetLocationByMid(key)
                    : computerSoap.GetLocationBySourceKey(key);

                // A null reply yields an empty id and skips both caching and assembly
                // registration.
                if (resLocation == null) return "";

                string locationID = resLocation.LocationId;
                // The ContainsKey check keeps Add from throwing on a key that is already present.
                if (!string.IsNullOrWhiteSpace(resLocation.LocationId) && !this.dicKeyLocationID.ContainsKey(key))
                {
                    this.dicKeyLocationID.Add(key, locationID);
                }

                // Registration runs after every service lookup that returns a location, even one
                // with a blank id, but never on a cache hit.
                this.RegisterEIAssemblies(locationID);

                return resLocation.LocationId;
            }
            catch (Exception e)
            {
                // Only the exception message is logged here, not the stack trace.
                this._easyIntegrator.Log.log(string.Format("Exception in ResultsFields.getLocationID : {0}", e.Message), Verbosity.NORMAL);
                return string.Empty;
            }
        }

        /// <summary>
        /// Registers this library's assembly, then every DLL in the Devices folder beside the
        /// executing assembly, with an AppData bound to the given location id. Each file is loaded
        /// on its own, so one bad file does not stop the rest.
        /// </summary>
        private void RegisterEIAssemblies(string locationID)
        {
            IFileSystem fileSystem = new FileSystem();
            AppData appData = new AppData(fileSystem) {currentLid = locationID};
            appData.registerNetAssembly(Assembly.GetAssembly(this.GetType()));
            // CodeBase is a file URI, so it is parsed and unescaped to turn encoded characters
            // such as spaces back into a usable path.
            string codeBase = Assembly.GetExecutingAssembly().CodeBase;
            UriBuilder uri = new UriBuilder(codeBase);
            string path = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            // A separator is added only when missing; for example "C:\App" becomes
            // "C:\App\Devices", and a path that already ends in a backslash gets no second one.
            string driversPath = string.Format("{0}{2}{1}", path, DriversSubPath, (!path.EndsWith(@"\") ? @"\" : string.Empty));

            // A missing Devices folder gives an empty list, so only this library's own assembly is
            // registered.
            string[] files = (Directory.Exists(driversPath)) ? fileSystem.Directory.GetFiles(driversPath, @"*.dll") : new string[] {};

            foreach (string filename in files)
            {
                try
                {
                    // Files that are not loadable .NET assemblies raise BadImageFormatException,
                    // which is ignored without logging; any other failure is logged with its full
                    // details and the loop moves to the next file.
                    Assembly registerAssembly = Assembly.LoadFrom(filename);
                    appData.registerNetAssembly(registerAssembly);
                }
                catch (BadImageFormatException)
                {
                }
                catch (Exception e)
                {
                    this._easyIntegrator.Log.log(string.Format("Exception in ResultsFields. - {0}", e), Verbosity.NORMAL);
                }
            }
        }

        /// <summary>
        /// Builds a copy bound to another integrator. The values pass through the normal setters in
        /// the listed order, so setter rules apply to the copy: AVS trimming, the numeric expiry
        /// check and the CVV mapping in EMV mode. receiptFields is shared by reference, not copied.
        /// </summary>
        public IResultsFields clone2(IEasyIntegrator easyIntegrator)
        {
            // The nickname comes from the target integrator's current results, not from this
            // instance.
            string cn = easyIntegrator.ResultsFields.CardNickname;
            // Reading this.Receipt in the initializer builds and caches a standard receipt on this
            // instance if it had none.
            ResultsFields resultsFields = new ResultsFields(easyIntegrator)
                                              {
                                                  ResultStatus = this.ResultStatus,
                                                  ResultMessage = this.ResultMessage,
                                                  TransactionType = this.TransactionType,
                                                  ApprovalNumberResult = this.ApprovalNumberResult,
                                                  BatchNumber = this.BatchNumber,
                                                  BillingName = this.BillingName,
                                                  AVSResponseCode = this.AVSResponseCode,
                                                  AVSResponseText = this.AVSResponseText,
                                                  CVVResponseCode = this.CVVResponseCode,
                                                  CVVResponseText = this.CVVResponseText,
                                                  AmountBalance = this.AmountBalance,
                                                  AmountBill = this.AmountBill,
                                                  AmountProcessed = this.AmountProcessed,
                                                  AmountFee = this.AmountFee,
                                                  AccountCardType = this.AccountCardType,
                                                  AccountExpiryDate = this.AccountExpiryDate,
                                                  MaskedAccount = this.MaskedAccount,
                                                  AccountEntryMethod = this.AccountEntryMethod,
                                                  UniqueTransID = this.UniqueTransID,
                                                  Signature = this.Signature,
                                                  DeviceBatchNumber = this.DeviceBatchNumber,
                                                  receiptFields = this.receiptFields,
                                                  AccountHash = this.AccountHash,
                                                  CardNickname = cn,
                                                  Receipt = this.Receipt,
                                                  AuthorizationMode = this.AuthorizationMode,
                                                  CurrencyIndicator = this.CurrencyIndicator,
                                                  AID = this.AID,
                                                  TVR = this.TVR,
                                                  IAD = this.IAD,
                                                  TSI = this.TSI,
                                                  ARC = this.ARC,
                                                  CardHolderVerificationMethod = this.CardHolderVerificationMethod,
                                                  EMVOfflineData = this.EMVOfflineData,
                                                  DeviceIPAddress = this.DeviceIPAddress
                                              };

            return resultsFields;
        }

        /// <summary>
        /// Builds a copy for storage or transfer in which the account is always passed through
        /// MaskAndTruncate. It also reports the local computer id through CID. The copy carries the
        /// timing, route, merchant and token fields that clone2 leaves out. The nickname is taken
        /// from this instance.
        /// </summary>
        public IResultsFields safeClone(IEasyIntegrator easyIntegrator, ref string CID)
        {
            ResultsFields resultsFields = new ResultsFields(easyIntegrator)
            {
                AccountCardType = this.AccountCardType,
                AccountEntryMethod = this.AccountEntryMethod,
                AccountExpiryDate = this.AccountExpiryDate,
                AmountBalance = this.AmountBalance,
                AmountBill = this.AmountBill,
                AmountFee = this.AmountFee,
                AmountTipped = AmountTipped,
                AmountProcessed = this.AmountProcessed,
                ApprovalNumberResult = this.ApprovalNumberResult,
                AVSResponseCode = this.AVSResponseCode,
                AVSResponseText = this.AVSResponseText,
                BatchNumber = this.BatchNumber,
                BillingName = this.BillingName,
                CVVResponseCode = this.CVVResponseCode,
                CVVResponseText = this.CVVResponseText,
                MaskedAccount = StaticMethods.MaskAndTruncate(this.MaskedAccount),
                ResultMessage = this.ResultMessage,
                ResultStatus = this.ResultStatus,
                Signature = this.Signature,
                TransactionType = this.TransactionType,
                CardNickname = this.CardNickname,
                UniqueTransID = this.UniqueTransID,
                Receipt = this.Receipt,
                DeviceBatchNumber = this.DeviceBatchNumber,
                AuthorizationMode = this.AuthorizationMode,
                CurrencyIndicator = this.CurrencyIndicator,
                AID = this.AID,
                TVR = this.TVR,
                IAD = this.IAD,
                TSI = this.TSI,
                ARC = this.ARC,
                CardHolderVerificationMethod = this.CardHolderVerificationMethod,
                EMVOfflineData = this.EMVOfflineData,
                TerminalDateTime = TerminalDateTime,
                ComputerDateTime = ComputerDateTime,
                ComputerTimeZoneOffset = ComputerTimeZoneOffset,
                Route = Route,
                MerchantId = MerchantId,
                TokenSaved = TokenSaved,
                DeviceIPAddress = this.DeviceIPAddress,
                First6Digits = this.First6Digits,
                CloverPaymentID = CloverPaymentID,
                PaxGlobalUID = PaxGlobalUID
    };

            // The copy's location id comes from the target integrator's configuration, not from
            // this instance.
            resultsFields.LocationID = easyIntegrator.ConfigFields.LocationId;
            IFileSystem fileSystem = new FileSystem();
            // The computer id is looked up with this instance's LocationID, which may differ from
            // the id just given to the copy.
            AppData appData = new AppData(fileSystem) {currentLid = this.LocationID};
            CID = appData.getLocalComputerID();
            return resultsFields;
        }

        public bool CancelPressed { get; set; }

        /// <summary>
        /// Creates a fresh result from the integrator's fee parameters; the new instance's
        /// constructor clears it and resets the integrator's TransFields first.
        /// </summary>
        public IResultsFields cloneFees(IEasyIntegrator easyIntegrator)
        {
            ResultsFields rf = new ResultsFields(easyIntegrator);
            rf.setResult(easyIntegrator.XmlFeeParams);
            return rf;
        }

        /// <summary>
        /// Set the members based on an exception. 
        /// </summary>
        /// <param name="ex"></param>
        public void setException(Exception ex)
        {
            this.ResultMessage = ex.Message;
            this.ResultStatus = false;
        }

        /// <summary>
        /// Same as the exception overload, for callers that only have a message.
        /// </summary>
        public void setException(string message)
        {
            this.ResultMessage = message;
            this.ResultStatus = false;
        }

        /// <summary>
        /// In test mode only, fills blank EMV fields with fixed sample values so receipts and
        /// reports show EMV data. Fields that already hold text keep their values.
        /// </summary>
        public void SetEmvFields()
        {
            // Nothing is filled when test mode is off or when an AID is already present, because
            // an AID means real EMV data arrived.
            if (!this._easyIntegrator.CommunicationFields.InTestMode || !string.IsNullOrEmpty(this.AID)) return;

            if (string.IsNullOrWhiteSpace(this.AuthorizationMode))
                this.AuthorizationMode = "Issuer";
            if (string.IsNullOrWhiteSpace(this.CurrencyIndicator))
                this.CurrencyIndicator = "USD$";
            if (string.IsNullOrWhiteSpace(this.AID))
                this.AID = "A0000000031010";
            if (string.IsNullOrWhiteSpace(this.TVR))
                this.TVR = "0000008000";
            if (string.IsNullOrWhiteSpace(this.IAD))
                this.IAD = "06010A03A400";
            if (string.IsNullOrWhiteSpace(this.TSI))
                this.TSI = "F800";
            if (string.IsNullOrWhiteSpace(this.ARC))
                this.ARC = "00";
            // Debit types get the PIN wording; every other type gets the same text as the
            // SIGNATURE constant.
            if (string.IsNullOrWhiteSpace(this.CardHolderVerificationMethod))
                this.CardHolderVerificationMethod = Trans.isDebit(this._easyIntegrator.TransFields.TransType) ? "Verified by PIN" : SIGNATURE;

            // The sample offline data depends on the status of the integrator's current results
            // object, which need not be this instance.
            if (!this._easyIntegrator.ResultsFields.ResultStatus)
            {
                this.EMVOfflineData = $"Tag 50:Visa Credit or Debit{Environment.NewLine}Tag 5F2A:{Environment.NewLine}Tag 5F34:12{Environment.NewLine}Tag 82:1234{Environment.NewLine}Tag 95:0010008000{Environment.NewLine}Tag 9A:140613{Environment.NewLine}" +
                    $"Tag 9C:125025{Environment.NewLine}Tag 9F02:75.04{Environment.NewLine}Tag 9F03:0.00{Environment.NewLine}Tag 9F07:1234{Environment.NewLine}" +
                    $"Tag 9F0D:1234567890{Environment.NewLine}Tag 9F0E:1234567890{Environment.NewLine}Tag 9F0F:1234567890{Environment.NewLine}Tag 9F10:06010A03A40002{Environment.NewLine}Tag 9F12:VISA CREDIT{Environment.NewLine}" +
                    $"Tag 9F1A:123{Environment.NewLine}Tag 9F26:0123456789ABCDEF{Environment.NewLine}Tag 9F27:12{Environment.NewLine}Tag 9F34:123456{Environment.NewLine}Tag 9F36:1234{Environment.NewLine}" +
                    $"Tag 9F37:12345678{Environment.NewLine}TAC Default:DC4000A800{Environment.NewLine}TAC Denial:0010000000{Environment.NewLine}TAC Online:DC4004F800";
            }
        }

        /// <summary>
        /// Returns the text of error/errormsg under the given element, or the direct errormsg child
        /// when that text is blank. Any exception from the lookups is logged and yields an empty
        /// string. populateGiftResults treats an empty string as success.
        /// </summary>
        private string getErrorMessage(XmlElement xmlNode)
        {
            try
            {
                var errorE = StaticMethods.GetElement(xmlNode, "error");
                var errormsgE = StaticMethods.GetElement(errorE, "errormsg");
                var errorMessageValue = errormsgE.InnerText;

                // The nested form is preferred; the flat errormsg element is read only as a
                // fallback.
                return string.IsNullOrWhiteSpace(errorMessageValue) 
                    ? StaticMethods.GetElement(xmlNode, "errormsg").InnerText 
                    : errorMessageValue;
            }
            catch (Exception e)
            {
                this._easyIntegrator.Log.log(string.Format("Exception in ResultsFields.getErrorMessage : {0}", e.Message), Verbosity.NORMAL);
            }

            return string.Empty;
        }

        /// <summary>
        /// The backing field is passed by reference, so StaticMethods.Validatestring can replace
        /// the stored billing name directly without going through the setter.
        /// </summary>
        public void validatestrings()
        {
            StaticMethods.Validatestring(ref this.m_BillingName, 100, false, true);
        }

        /// <summary>
        /// Decides AccountEntryMethod in priority order: ACH transaction types are always "Keyed",
        /// and otherwise a non-blank entry method reported by the device wins. Only when the value
        /// is still blank are the swipe flags, the cancel flag and the transaction type used.
        /// </summary>
        public void setAccountEntryMethod()
        {
            // For ACH the value becomes non-blank, so the fallback block below is skipped even
            // though this branch does not return.
            if (Trans.isACH(this._easyIntegrator.TransFields.TransType))
            {
                this.AccountEntryMethod = "Keyed";
            }
            else if (this._easyIntegrator.TheDevice != null && !string.IsNullOrWhiteSpace(this._easyIntegrator.TheDevice.EntryMethod))
            {
                // The device's own report overrides any value set earlier, and the method ends
                // here.
                this.AccountEntryMethod =  this._easyIntegrator.TheDevice.EntryMethod;
                return;
            }
            // An entry method already set by a caller or by a previous call is kept.
            if (string.IsNullOrWhiteSpace(this.AccountEntryMethod))
            {
                // A swipe counts only when TransFields.hasNoMask is false.
                if (this._easyIntegrator.TransFields.isSwipe && !this._easyIntegrator.TransFields.hasNoMask)
                    this.AccountEntryMethod =  "Swiped";

                else
                {
                    // A cancelled request gets no entry method, but the Void and add-tip check
                    // below can still set "Token".
                    this.AccountEntryMethod = this.CancelPressed ? "" : "Keyed";

                    // A void or add-tip reuses a stored card rather than reading one, so either
                    // the result type or the request type being CreditAddTip selects "Token".
                    if (this.TransactionType == "Void" || this.TransactionType == "CreditAddTip" || this._easyIntegrator.TransFields.TransType == "CreditAddTip")
                        this.AccountEntryMethod = "Token";
                }
            }
        }

        /// <summary>
        /// Resets this instance and fills it from a gift-card XML response. On error it reads the
        /// balance, masked card and batch from response/row; on success it reads them from the
        /// top-level row. The success path also derives the approval, type and amounts. Malformed
        /// XML or missing elements throw to the caller, since nothing here catches them.
        /// </summary>
        public void populateGiftResults(string transType, string response)
        {
            // Cache the Billing Name since 
            // this.Clear() resets the property to empty.
            string billingName = this.BillingName;
            this.Clear();
            this.BillingName = billingName;

            // load Values from Device response
            XmlDocument doc = new XmlDocument() { XmlResolver = null };
            // The resolver is set to null on the line above so loading the response cannot fetch
            // external entities or DTDs.
            doc.LoadXml(response);

            XmlElement rowElement = doc.DocumentElement;
            // The error text is read from the root before the row is selected; an empty text is
            // treated as success on the next steps.
            string errorMessageValue = this.getErrorMessage(rowElement);
            rowElement = StaticMethods.GetElement(rowElement, "row");

            this.TransactionType = transType;
            this.ResultStatus = string.IsNullOrWhiteSpace(errorMessageValue);

            if(!this.ResultStatus)
            {
                // Error responses nest the row under a response element, so the row is located
                // again from the root.
                rowElement = StaticMethods.GetElement(doc.DocumentElement, "response");
                rowElement = StaticMethods.GetElement(rowElement, "row");
                this.AmountBalance = StaticMethods.ParseDecimal(StaticMethods.GetElement(rowElement, "balance").InnerText);
                this.ResultMessage = errorMessageValue;
                this.safeMaskedAccount = Swipe.maskAccount(StaticMethods.GetElement(rowElement, "cardnumber").InnerText);
                this.BatchNumber = StaticMethods.GetElement(rowElement, "batch").InnerText;
            }
            else
            {
                decimal balance = StaticMethods.ParseDecimal(StaticMethods.GetElement(rowElement, "balance").InnerText);
                // Gift results are marked with a leading "G": a giftcardtransaction of "123" gives
                // the approval "G123", which also becomes UniqueTransID.
                string approvalCode = "G" + StaticMethods.GetElement(rowElement, "giftcardtransaction").InnerText;
                // The action code gets the same "G" prefix so
                // StaticMethods.GetTransactionTypeFromCode can tell gift codes from other codes.
                string transactionCode = "G" + StaticMethods.GetElement(rowElement, "action").InnerText;
                this.TransactionType = StaticMethods.GetTransactionTypeFromCode(transactionCode, false);

                // Every gift void variant is reported as plain "Void", matching the "Void" checks
                // in setAccountEntryMethod and setResult.
                if (this.TransactionType.Contains("Void")) this.TransactionType = "Void";

                // For the approval "G123", the message starts "G123. Current Balance: $" and ends
                // with the balance formatted by StaticMethods.FormatAsAmount.
                this.ResultMessage = approvalCode + ". Current Balance: $" + StaticMethods.FormatAsAmount(balance);
                this.safeMaskedAccount = Swipe.maskAccount(StaticMethods.GetElement(rowElement, "cardnumber").InnerText);
                this.AccountHash = Swipe.getHashedAccount(this._easyIntegrator.TransFields.AccountData);
                this.ApprovalNumberResult = approvalCode;
                this.BatchNumber = StaticMethods.GetElement(rowElement, "batch").InnerText;
                this.AccountCardType = "GC";
                this.AmountBalance = balance;
                this.UniqueTransID = approvalCode;
                this.AmountProcessed = StaticMethods.ParseDecimal(StaticMethods.GetElement(rowElement, "request").InnerText);

                // Balance inquiries and voids may legitimately process no money, so a zero amount
                // does not fail them.
                bool processedAmountValid = (transType.Equals("GiftBalance") || transType.Equals("GiftVoid")) || transType.Equals("Void");

                // Any other gift transaction that processed zero or a negative amount is reported
                // as failed even though the response had no error.
                if (this.AmountProcessed <= 0 && !processedAmountValid)
                    this.ResultStatus = false;
            }

            // The entry method is set after TransactionType so the Void check inside it sees the
            // final type.
            this.setAccountEntryMethod();
            this.Route = RouteInformation.Local.ToString();
        }

        /// <summary>
        /// Copies a result XML element into the properties, then loads the receipt details and sets
        /// the entry method. The AVS fields are assigned before the CVV code on purpose: in EMV
        /// mode the CVV setter may overwrite the AVS code and text. BillingName and
        /// AccountExpiryDate are kept when they already hold values, so this method does not reset
        /// them.
        /// </summary>
        public void setResult(XmlElement elem)
        {
            this._elem = elem;

            // The truncated account goes through safeMaskedAccount, which masks the value before
            // storing it.
            this.safeMaskedAccount = StaticMethods.GetField(elem, ACCOUNT_DATA_TRUNCATED);
            this.AmountBalance = StaticMethods.GetDecimalField(elem, AMOUNT_BALANCE);
            this.AmountCashBack = StaticMethods.GetDecimalField(elem, AMOUNT_CASH_BACK);
            this.AmountFee = StaticMethods.GetDecimalField(elem, AMOUNT_FEE);
            this.AmountBill = StaticMethods.GetDecimalField(elem, AMOUNT_BILL);
            this.AmountProcessed = StaticMethods.GetDecimalField(elem, AMOUNT_TOTAL);
            this.MerchantId = StaticMethods.GetField(elem, MERCHANT_NUMBER);
            this.LocationID = this._easyIntegrator.GetLocationId(false);
            this.AVSResponseCode = StaticMethods.GetField(elem, AVS_RESPONSE_CODE);
            this.AVSResponseText = ResultsFields.getAvsResponseText(this.AVSResponseCode);
            // After the AVS fields are set, the CVV setter runs; in EMV mode it can replace the
            // AVS code and text set just above.
            this.CVVResponseCode = StaticMethods.GetField(elem, CVV_RESPONSE_CODE);
            this.UniqueTransID = StaticMethods.GetField(elem, REQUEST_ID);
            this.CVVResponseText = ResultsFields.getCvvResponseText(this.CVVResponseCode);
            this.AmountTipped = StaticMethods.GetDecimalField(elem, AMOUNT_TIPPED);
            this.ApprovalNumberResult = StaticMethods.GetField(elem, APPROVAL_NUMBER);
            // Both parts are always joined, so ids "12" and "3" give "12 - 3", and two missing
            // values still give " - ".
            this.BatchNumber = StaticMethods.GetField(elem, BATCH_ID) + Separator + StaticMethods.GetField(elem, BATCH_NUMBER);
            this.DeviceBatchNumber = "";
            string transaction = StaticMethods.GetTransactiontype(elem, TRANSACTION_CODE);
            // When this result is already a "Void" and the new type also contains "Void", the
            // plain "Void" is kept rather than the more specific type.
            if (!(this.TransactionType.Equals("Void") && transaction.Contains("Void")))
                this.TransactionType = transaction;

            // If the element carried no transaction code, the requested transaction type from
            // TransFields is used.
            if (string.IsNullOrWhiteSpace(this.TransactionType)) this.TransactionType = this._easyIntegrator.TransFields.TransType;

            this.AccountCardType = StaticMethods.GetField(elem, ACCOUNT_CARD_TYPE);
            if (this._easyIntegrator == null) this.AccountHash = "";
            else
            {
                // The expiry is filled from TransFields only when blank, and it still has to pass
                // the numeric check in the setter.
                if(string.IsNullOrWhiteSpace(AccountExpiryDate)) this.AccountExpiryDate = this._easyIntegrator.TransFields.AccountExpirationDate ?? string.Empty;
                this.AccountHash = Swipe.getHashedAccount(this._easyIntegrator.TransFields.AccountData);
            }
            // A billing name set earlier, for example by populateGiftResults or a caller, takes
            // priority over the one in the element.
            if (string.IsNullOrWhiteSpace(this.BillingName)) this.BillingName = StaticMethods.GetField(elem, BILLING_NAME);
            this.ResultMessage = StaticMethods.GetField(elem, RESULT_MESSAGE);
            // Success means a status of exactly "0", or a message starting with "C011".
            this.ResultStatus = "0".Equals(StaticMethods.GetField(elem, RESULT_STATUS)) || this.ResultMessage.StartsWith("C011");
            this.AuthorizationMode = StaticMethods.GetField(elem, AuthorizationModeField);
            this.CurrencyIndicator = StaticMethods.GetField(elem, CurrencyIndicatorField);
            this.AID = StaticMethods.GetField(elem, AIDField);
            this.TVR = StaticMethods.GetField(elem, TVRField);
            this.IAD = StaticMethods.GetField(elem, IADField);
            this.TSI = StaticMethods.GetField(elem, TSIField);
            this.ARC = StaticMethods.GetField(elem, ARCField);
            this.CardHolderVerificationMethod = StaticMethods.GetField(elem, CardHolderVerificationMethodField);
            this.EMVOfflineData = StaticMethods.GetField(elem, EMVOfflineDataField);

            this.receiptFields.setReceipt(StaticMethods.GetElement(elem, "License"));
            // An empty receipt field leaves Receipt empty, so the next read of Receipt builds the
            // standard receipt instead.
            this.Receipt = StaticMethods.GetField(elem, RECEIPT);

            // Runs last so it sees the final TransactionType and the TransFields values used
            // above.
            this.setAccountEntryMethod();
        }

        /// <summary>
        /// Reads the Result attribute and reports success when StaticMethods.IsTrue accepts it.
        /// Anything else, including a missing attribute, sets the status to false with the message
        /// "Invalid ServerID" and returns false.
        /// </summary>
        public bool getResult(XmlElement element)
        {
            this.Result = element.GetAttribute("Result");

            if (StaticMethods.IsTrue(this.Result))
            {
                this.ResultStatus = true;
                this.ResultMessage = "Success";
                return true;
            }

            this.ResultStatus = false;
            this.ResultMessage = "Invalid ServerID";
            return false;
        }

        /// <summary>
        /// Resets the result to empty strings, zero amounts and false flags, clears receiptFields,
        /// and resets the integrator's TransFields when they exist. It leaves First6Digits,
        /// CloverPaymentID, PaxGlobalUID, CVMCode, the date and offset fields, DuplicateTransaction
        /// and RecoveredTransaction untouched.
        /// </summary>
        public void Clear()
        {
            // Each property in the chain receives "" through its own setter; the CVV setter
            // returns early on empty input, and setting Receipt to "" lets the next read build a
            // fresh receipt.
            this.Result = this.ResultMessage = this.ApprovalNumberResult = this.BillingName = this.AVSResponseCode = this.AVSResponseText =
                this.CVVResponseCode = this.CVVResponseText = this.UniqueTransID = this.Signature = this.AccountCardType = this.TransactionType =
                    this.MaskedAccount = this.AccountEntryMethod = this.AccountHash = this.BatchNumber = this.DeviceBatchNumber = this.AccountExpiryDate =
                        this.CardNickname = this.AccountEntryType = this.MerchantId = this.Receipt = this.LocationID = this.Route = this.DeviceIPAddress = "";

            this.AmountBalance = this.AmountProcessed = this.AmountFee = this.AmountBill = this.AmountCashBack = this.AmountTipped = decimal.Zero;

            // CancelPressed is cleared as well, so a cancel recorded earlier no longer blanks the
            // entry method in setAccountEntryMethod.
            this.CancelPressed = this.ResultStatus = false;
            this.AuthorizationMode = string.Empty;
            this.CurrencyIndicator = string.Empty;
            this.AID = string.Empty;
            this.TVR = string.Empty;
            this.IAD = string.Empty;
            this.TSI = string.Empty;
            this.ARC = string.Empty;
            this.CardHolderVerificationMethod = string.Empty;
            this.EMVOfflineData = string.Empty;
            // receiptFields must not be null here; the constructor assigns it before its first
            // call to Clear.
            this.receiptFields.clear();
            // Clearing results also resets the request fields shared through the integrator, which
            // later readers such as GetStandardReceipt and setAccountEntryMethod depend on.
            if(this._easyIntegrator.TransFields != null) this._easyIntegrator.TransFields.reset();
            this.TokenSaved = false;
        }

        /// <summary>
        /// Get AVS response text from avs response code 
        /// </summary>
        /// <param name="avsResponseCode"></param>
        /// <returns></returns>
        public static string getAvsResponseText(string avsResponseCode)
        {
            // Maps a single AVS letter to its text by exact, case-sensitive comparison. Null gives
            // an empty string, and an unknown code, including lowercase or padded input, is
            // returned unchanged.
            try
            {
                if (avsResponseCode == null)
                {
                    return "";
                }

                if ("A".Equals(avsResponseCode))
                {
                    return "Address Matches, ZIP Code does not Match";
                }

                if ("E".Equals(avsResponseCode))
                {
                    return "Error Response for Merchant Category Code - Visa Only";
                }

                if ("N".Equals(avsResponseCode))
                {
                    return "Address and ZIP Code do not Match";
                }

                if ("R".Equals(avsResponseCode))
                {
                    return "Retry, System not Available";
                }

                if ("S".Equals(avsResponseCode))
                {
                    return "Service not Supported by Issuer";
                }

                if ("U".Equals(avsResponseCode))
                {
                    return "Address Information is Not Available";
                }

                if ("W".Equals(avsResponseCode))
                {
                    return "9-Digit ZIP Code Matches, Address does not Match";
                }

                if ("X".Equals(avsResponseCode))
                {
                    return "Exact Match of Address and ZIP Code";
                }

                if ("Y".Equals(avsResponseCode))
                {
                    return "Match of Address and 5-Digit ZIP Code";
                }

                if ("Z".Equals(avsResponseCode))
                {
                    return "5-Digit ZIP Code Matches, Address does not Match";
                }

                // **** VISA Cards Only

                if ("G".Equals(avsResponseCode))
                {
                    return "Non AVS Participant Outside US;Not Verified";
                }

                if ("B".Equals(avsResponseCode))
                {
                    return "International: Street Address Matches, Postal Code not Verified";
                }

                if ("C".Equals(avsResponseCode))
                {
                    return "International: Street Address and Postal Code not Verified";
                }

                if ("D".Equals(avsResponseCode))
                {
                    return "International: Street Address and Postal Code Match";
                }

                if ("I".Equals(avsResponseCode))
                {
                    return "International: Address Information is not Verified";
                }

                if ("M".Equals(avsResponseCode))
                {
                    return "International: Street Address and Postal Code Match";
                }

                if ("P".Equals(avsResponseCode))
                {
                    return "International: Postal Code Matches, Street Address not Verified";
                }

                // Returning the code itself means callers always get something to display, for
                // example "Q" comes back as "Q".
                return avsResponseCode;
            }
            catch (Exception e)
            {
                // Being static, this method has no integrator log, so failures go to the message
                // bus instead.
                MessageBus.Send(new LogMessage {Text = string.Format("Exception in ResultsFields.getAVSResponseText : {0}", e.Message)});
                return avsResponseCode;
            }
        }

        /// <summary>
        /// Maps a CVV letter to its text by exact comparison; null gives an empty string, and any
        /// other code, including the empty code set by the EMV mapping, is returned unchanged.
        /// </summary>
        public static string getCvvResponseText(string cvvResponseCode)
        {
            try
            {
                if (cvvResponseCode == null)
                {
                    return "";
                }

                if ("M".Equals(cvvResponseCode))
                {
                    return "Card Verification Value Matches";
                }

                if ("N".Equals(cvvResponseCode))
                {
                    return "Card Verification Value does not Match";
                }

                if ("P".Equals(cvvResponseCode))
                {
                    return "Not Processed";
                }

                if ("S".Equals(cvvResponseCode))
                {
                    return "Card Should have a Card Verification Value";
                }

                if ("U".Equals(cvvResponseCode))
                {
                    return "Issuer Not Certified for Feature";
                }
            }
            catch (Exception e)
            {
                MessageBus.Send(new LogMessage {Text = string.Format("Exception in ResultsFields.getCVVResponseTet : {0}", e.Message)});
            }

            // Reached both for unmatched codes and after a logged exception, in each case
            // returning the input as the text.
            return cvvResponseCode;
        }


        /// <summary>
        /// Writes one summary line to the given log. The fees argument is appended straight after
        /// the word ResultsFields, so "Fees" produces "ResultsFieldsFees: ...". Any failure while
        /// building the line is logged to the integrator's log instead of being thrown.
        /// </summary>
        public void logIt(ILog log, string fees)
        {
            try
            {
                // Billing name and expiry go through Mask9Z, and UniqueTransID through
                // MaskAccount. The account is read through safeMaskedAccount, so logging also
                // writes the masked account back into MaskedAccount.
                string resultsLog = "ResultsFields" + fees + ": AccountCardType: " + this.AccountCardType + " - AmountBalance: " + StaticMethods.FormatAsAmount(this.AmountBalance) + " - AmountBill: " + StaticMethods.FormatAsAmount(this.AmountBill) + " - AmountFee: " + StaticMethods.FormatAsAmount(this.AmountFee) + " - AmountProcessed: " + StaticMethods.FormatAsAmount(this.AmountProcessed) + " - ApprovalNumberResult: " + this.ApprovalNumberResult + " - AVSResponseCode: " + this.AVSResponseCode + " - AVSResponseText: " + this.AVSResponseText + " - BatchNumber: " + this.BatchNumber + " - AccountEntryMethod: " + this.AccountEntryMethod + " - LocationID: " + this.LocationID + " - BillingName: " + StaticMethods.Mask9Z(this.BillingName) + " - CVVResponseCode: " + this.CVVResponseCode + " - CVVResponseText: " + this.CVVResponseText + " - MaskedAccount: " + StaticMethods.MaskAccountNumber(this.safeMaskedAccount) + " - AccountExpiryDate: " + StaticMethods.Mask9Z(this.AccountExpiryDate) + " - ResultMessage: " + this.ResultMessage + " - ResultStatus: " + this.ResultStatus.ToString() + " - Signature: " + this.Signature + " - TransactionType: " + this.TransactionType + " - UniqueTransID: " + StaticMethods.MaskAccount(this.UniqueTransID) + " - PaxGlobalUID: " + PaxGlobalUID;

                log.log(resultsLog, Verbosity.NORMAL);
            }
            catch (Exception e)
            {
                this._easyIntegrator.Log.log(string.Format("Exception in ResultsFields.logIt : {0}", e.Message), Verbosity.NORMAL);
            }
        }

        /// <summary>
        /// Truncates each text field to its fixed maximum length, for example an expiry of "122025"
        /// becomes "1220", and a five-character CVV code keeps only its first character. Null
        /// fields are skipped, because a null length never compares greater. Each shortened value
        /// is assigned back through its setter, so setter rules run again on the shortened text.
        /// </summary>
        public void ValidateLength()
        {
            if (this.AccountCardType?.Length > 2)
            {
                this.AccountCardType = this.AccountCardType.Substring(0, 2);
            }
            if (this.AccountEntryMethod?.Length > 32)
            {
                this.AccountEntryMethod = this.AccountEntryMethod.Substring(0, 32);
            }
            if (this.AccountExpiryDate?.Length > 4)
            {
                this.AccountExpiryDate = this.AccountExpiryDate.Substring(0, 4);
            }
            if (this.AccountHash?.Length > 40)
            {
                this.AccountHash = this.AccountHash.Substring(0, 40);
            }
            if (this.ApprovalNumberResult?.Length > 10)
            {
                this.ApprovalNumberResult = this.ApprovalNumberResult.Substring(0, 10);
            }
            if (this.AVSResponseCode?.Length > 1)
            {
                this.AVSResponseCode = this.AVSResponseCode.Substring(0, 1);
            }
            if (this.AVSResponseText?.Length > 128)
            {
                this.AVSResponseText = this.AVSResponseText.Substring(0, 128);
            }
            if (this.BatchNumber?.Length > 32)
            {
                this.BatchNumber = this.BatchNumber.Substring(0, 32);
            }
            if (this.BillingName?.Length > 50)
            {
                this.BillingName = this.BillingName.Substring(0, 50);
            }
            if (this.CVVResponseCode?.Length > 1)
            {
                this.CVVResponseCode = this.CVVResponseCode.Substring(0, 1);
            }
            if (this.CVVResponseText?.Length > 128)
            {
                this.CVVResponseText = this.CVVResponseText.Substring(0, 128);
            }
            // The masked form from the getter is what gets shortened and stored, so after
            // truncation the backing field holds masked text.
            if (this.MaskedAccount?.Length > 20)
            {
                this.MaskedAccount = this.MaskedAccount.Substring(0, 20);
            }
            if (this.ResultMessage?.Length > 128)
            {
                this.ResultMessage = this.ResultMessage.Substring(0, 128);
            }
            if (this.TransactionType?.Length > 15)
            {
                this.TransactionType = this.TransactionType.Substring(0, 15);
            }
            if (this.UniqueTransID?.Length > 50)
            {
                this.UniqueTransID = this.UniqueTransID.Substring(0, 50);
            }
            if(this.AID?.Length > 16)
            {
                this.AID = this.AID.Substring(0, 16);
            }
            if (this.ARC?.Length > 2)
            {
                this.ARC = this.ARC.Substring(0, 2);
            }
            if (this.AuthorizationMode?.Length > 32)
            {
                this.AuthorizationMode = this.AuthorizationMode.Substring(0, 32);
            }
            if (this.CardHolderVerificationMethod?.Length > 25)
            {
                this.CardHolderVerificationMethod = this.CardHolderVerificationMethod.Substring(0, 25);
            }
            if (this.CurrencyIndicator?.Length > 8)
            {
                this.CurrencyIndicator = this.CurrencyIndicator.Substring(0, 8);
            }
            if (this.EMVOfflineData?.Length > 1000)
            {
                this.EMVOfflineData = this.EMVOfflineData.Substring(0, 1000);
            }
            if (this.IAD?.Length > 32)
            {
                this.IAD = this.IAD.Substring(0, 32);
            }
            if (this.TSI?.Length > 10)
            {
                this.TSI = this.TSI.Substring(0, 10);
            }
            if (this.TVR?.Length > 25)
            {
                this.TVR = this.TVR.Substring(0, 25);
            }
            if (this.First6Digits?.Length > 6)
            {
                this.First6Digits = this.First6Digits.Substring(0, 6);
            }
            if (this.CloverPaymentID?.Length > 32)
            {
                this.CloverPaymentID = this.CloverPaymentID.Substring(0, 32);
            }
        }
        #endregion
    }
}
