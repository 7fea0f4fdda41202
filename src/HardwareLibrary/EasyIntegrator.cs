/*
 * Acts as the facade a caller drives: the caller loads XML into DocParams, calls LoadSetup to fill
 * ConfigFields and CommunicationFields, then sets transaction fields and calls Transaction.
 * Transaction either passes the whole transaction to Customer, or builds a Document/Params XML
 * request in DocRequest. It hands that request to Customer in customer mode, or otherwise posts it
 * to the local processor through GetRequest and loads the reply into ResultsFields. Each instance
 * shares one static log. The container always resolves IEasyIntegrator to the instance constructed
 * last.
 */
using System;
using System.Xml;
using CipDevice.Interface;
using IOC;
using Messaging;
using Messaging.Messages;

namespace HardwareLibrary
{
    /// <summary>
    /// The library's entry point: a point-of-sale program creates it, loads its setup into DocParams and calls
    /// LoadSetup, fills the Fields of a transaction and calls Transaction.
    /// </summary>
    public sealed class EasyIntegrator : IEasyIntegrator
    {
        /// <summary>
        /// Guards _log and _current, which every instance shares.
        /// </summary>
        private static readonly object Sync = new object();
        private static Log _log;
        /// <summary>
        /// The container lambda reads this field at resolve time, so resolving IEasyIntegrator
        /// yields the latest instance, not the one that existed when it was registered.
        /// </summary>
        private static EasyIntegrator _current;

        public EasyIntegrator()
        {
            lock (Sync)
            {
                // Only the first construction subscribes; a second LogMessage subscription would
                // write each message to the log twice.
                if (_log == null)
                {
                    _log = new Log();
                    MessageBus.Receive<LogMessage>(_log, m => _log.log(m.Text));
                    Kernel.Container.Register<IEasyIntegrator>(() => _current);
                }
                // Outside the null check, so every new instance replaces the one the container
                // hands out.
                _current = this;
            }

            Log = _log;
            TransFields = new TransFields(this);
            ConfigFields = new ConfigFields(this);
            CommunicationFields = new CommunicationFields(this);
            ResultsFields = new ResultsFields(this);
            // A separate ResultsFields object from ResultsFields, so fee results and transaction
            // results do not overwrite each other.
            ResultsFeeFields = new ResultsFields(this);
            FsaTransFields = new FSATransFields(this);
            ReportsFields = new ReportsFields(this);
            CloseBatchFields = new CloseBatchFields();
            Customer = new Customer(this);
            // Starts empty: DocumentElement stays null until the caller loads XML, so this must
            // happen before LoadSetup.
            DocParams = new XmlDocument();
        }

        public ILog Log { get; }
        public IConfigFields ConfigFields { get; }
        public ICommunicationFields CommunicationFields { get; }
        public ITransFields TransFields { get; }
        public IResultsFields ResultsFields { get; }
        public IResultsFields ResultsFeeFields { get; }
        public IFSATransFields FsaTransFields { get; }
        public IReportsFields ReportsFields { get; }
        public ICloseBatchFields CloseBatchFields { get; }
        public ICustomer Customer { get; set; }
        public string Swipe { get; set; }
        public XmlDocument DocRequest { get; set; }
        public XmlDocument DocParams { get; set; }
        public XmlElement XmlFeeParams { get; set; }
        public IDevice TheDevice { get; set; }
        public SelectedPINPad TheSelectedPinPad { get; set; }
        public bool IgnoreDevice { get; set; }
        public IsnDevice SerialNumberDeviceInfo { get; set; }

        public string Version
        {
            get { return EIVersion.GetVersion(false); }
        }

        public bool IsConfiguredAsEncryptedSwipe
        {
            get { return ConfigFields.EncryptedSwipe; }
        }

        /// <summary>
        /// Populates ConfigFields and CommunicationFields from DocParams and, in customer mode, connects the
        /// Customer to the gateway.
        /// </summary>
        public void LoadSetup()
        {
            // ConfigFields must be filled first, because inCustomerMode below reads it.
            ConfigFields.populate(DocParams.DocumentElement.GetElement("ConfigFields"), true);
            CommunicationFields.populate(DocParams.DocumentElement.GetElement("CommunicationFields"));
            if (ConfigFields.inCustomerMode()) Customer.setConnectionParams(CommunicationFields);
        }

        public bool CreditAuth()
        {
            return Transaction("CreditAuth");
        }

        public bool Transaction(string transType)
        {
            // Any exception, including validation failures and failed posts, ends in setException,
            // so Transaction reports failure through its return value rather than by throwing.
            try
            {
                TransFields.TransType = transType;
                ResultsFields.TransactionType = transType;
                bool inCustomerMode = ConfigFields.inCustomerMode();
                if (inCustomerMode)
                {
                    Customer.setConnectionParams(CommunicationFields);
                    // When CustomerRef is not blank or true zero, runCustomerTransaction handles
                    // the whole transaction and its result is returned directly; no XML request is
                    // built.
                    if (!StaticMethods.IsBlankOrTrueZero(Customer.CustomerRef))
                        return Customer.runCustomerTransaction(transType, this);
                }

                // Validation runs before DocRequest is replaced, so a rejected transaction leaves
                // the previous request in place.
                TransFields.validateUniqueTransRef();
                TransFields.validatestrings();
                DocRequest = new XmlDocument();
                // The request is a root Document element (Command="Transaction" plus whatever
                // setServerID adds) with one Params child that carries the transaction attributes.
                XmlElement docElem = DocRequest.CreateElement("", "Document", "");
                docElem.SetAttribute("Command", "", "Transaction");
                CommunicationFields.setServerID(docElem);
                DocRequest.AppendChild(docElem);

                XmlElement paramsElem = DocRequest.CreateElement("", "Params", "");
                paramsElem.SetAttribute("Command", "Transaction");
                paramsElem.SetAttribute("AllowPartialApprovals", ConfigFields.AllowPartialApprovals.ToString());
                TransFields.setParameters(paramsElem);
                FsaTransFields.setParameters(paramsElem);
                // Set after TransFields.setParameters, so any TransactionType attribute written
                // there is overwritten with TransType.
                paramsElem.SetAttribute("TransactionType", TransFields.TransType);
                docElem.AppendChild(paramsElem);

                if (inCustomerMode)
                {
                    // In customer mode the reply is read into ResultsFields only for gift
                    // transactions; for other types this method does not set a result from it.
                    string reply = Customer.runTransaction(DocRequest);
                    if (Trans.isGift(TransFields.TransType, TransFields.UniqueTransRef))
                        ResultsFields.populateGiftResults(TransFields.TransType, reply);
                }
                else
                {
                    // A null XmlResolver keeps the parser from fetching external resources such as
                    // DTDs that are named in the reply.
                    XmlDocument docReply = new XmlDocument { XmlResolver = null };
                    // Passing true makes a failed post throw, which the catch turns into an
                    // exception result.
                    docReply.LoadXml(GetRequest(true));
                    ResultsFields.setResult(docReply.DocumentElement);
                }
            }
            catch (Exception e)
            {
                Log.log(string.Format("Exception in EasyIntegrator.Transaction : {0}", e.Message), Verbosity.Exception);
                ResultsFields.setException(e);
            }
            return ResultsFields.ResultStatus;
        }

        /// <summary>
        /// Posts DocRequest to the local processor and answers its reply; when the post fails, throws or
        /// answers the failure's message.
        /// </summary>
        public string GetRequest(bool throwOnError)
        {
            string url = string.Format("http://{0}:{1}/", CommunicationFields.MachineNameIP, CommunicationFields.Port);
            CipWebRequest request = new CipWebRequest(url, CommunicationFields.Port) { timeout = CommunicationFields.TimeToWait };
            string xml = DocRequest.OuterXml;
            string reply = null;
            Log.logRequest(xml, Verbosity.Info);
            // getRequest reports success and fills reply; on failure, reply holds the failure text
            // instead.
            if (!request.getRequest(ref reply, xml))
            {
                Log.log(string.Format("Request to {0} failed : {1}", url, reply), Verbosity.Error);
                // Without throwing, the failure text is returned just like a reply, so the caller
                // cannot tell the two apart from the string alone.
                if (throwOnError) throw new Exception(reply);
                return reply;
            }
            Log.logReply(reply, Verbosity.Info);
            return reply;
        }

        public bool ReportTransactions()
        {
            // As in Transaction, customer mode refreshes the connection parameters before it runs
            // the report.
            if (!ConfigFields.inCustomerMode()) return ReportsFields.ReportHistory();
            Customer.setConnectionParams(CommunicationFields);
            return Customer.customReport(false);
        }

        public string GetLocationId(bool useMerchantNumber)
        {
            // A configured LocationId wins; otherwise the lookup key is the merchant id or, when
            // useMerchantNumber is false, the transformed user name.
            if (!string.IsNullOrWhiteSpace(ConfigFields.LocationId)) return ConfigFields.LocationId;
            string key = useMerchantNumber ? ResultsFields.MerchantId : Hatzfana.iHatzfen(CommunicationFields.UserName);
            return ResultsFields.getLocationID(key, useMerchantNumber);
        }

        public string GetComputerId(string locationId)
        {
            Computer computer = VtsUpdate.RegisterComputer(locationId, CommunicationFields.ReportingEndpoint);
            // An unregistered computer gives an empty string, not null.
            return computer == null ? "" : computer.ComputerId;
        }

        public void ShowProcessingDialog()
        {
            // Send runs the handlers directly, so any progress-label update happens on this thread
            // before the method returns.
            MessageBus.Send(new UpdateProgressLabel { Text = "Processing..." });
        }
    }
}
