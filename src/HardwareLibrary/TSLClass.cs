/*
 * Builds a snapshot of the current payment transaction from the integrator object and posts it as
 * JSON to a reporting web service chosen by the configured reporting endpoint, with every request
 * carrying an apikey header. The constructor copies fields from the integrator and resolves the
 * base address and key. BeginTransaction then obtains transaction ids on a background thread, the
 * public SendData posts the final result on another background thread, and
 * SendRecoveredTransaction posts a recovered result on the caller's thread. Results that fail to
 * post are appended to dated MissingTransactionResult files under one static lock, and each
 * background send afterwards tries to replay all such files in a single batch, deleting them only
 * on a confirmed success. GetTransactionToken, GetReport and GetTransaction read data back from
 * the service at the same endpoint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using CipDevice.Interface;
using Messaging;
using Messaging.Messages;
using ServiceStack;
using ServiceStack.Text;

namespace HardwareLibrary
{
    /// <summary>
    /// JavaScriptSerializer, which every send uses on this object, ignores these DataMember
    /// attributes and writes all public readable properties, so any public property added here
    /// becomes part of every payload; the private BaseUrl and _apiKey never do.
    /// </summary>
    [DataContract]
    public class TSLClass : ITslClass
    {
        /// <summary>
        /// Kept for the object's lifetime because SendData, SendRecoveredTransaction and
        /// BeginTransaction re-read the integrator's current values at send time instead of relying
        /// on the constructor's copies.
        /// </summary>
        private readonly IEasyIntegrator _easyIntegrator;
        /// <summary>
        /// Static, so one lock covers every instance and thread: appends to the missing-transaction
        /// files and the replay that reads and deletes them never overlap.
        /// </summary>
        private static readonly object MissingTransactionFiles = new object();

        [DataMember]
        public CommunicationFields communicationFields { get; set; }

        [DataMember]
        public ITransFields transFields { get; set; }

        [DataMember]
        public IResultsFields resultsFields { get; set; }

        [DataMember]
        public IFSATransFields fsaTransFields { get; set; }

        [DataMember]
        public IsnDevice Device { get; set; }

        /// <summary>
        /// Constant value, emitted in every serialized payload alongside the copied fields.
        /// </summary>
        [DataMember]
        public string software => "EIServer";

        [DataMember]
        public string CID { get; set; }

        [DataMember]
        public string ComputerName { get; set; }

        [DataMember]
        public string DeviceName { get; set; }

        [DataMember]
        public string Version { get; set; }

        /// <summary>
        /// Stays Guid.Empty until BeginTransaction's background thread assigns it, or until
        /// SendRecoveredTransaction generates one.
        /// </summary>
        [DataMember]
        public Guid TransactionId { get; set; }
        
        [DataMember]
        public string ExternalTransactionId { get; set; }

        [DataMember]
        public DateTime InitialDate { get; set; }

        [DataMember]
        public string Processor { get; set; }
		
	    [DataMember]
	    public DateTime ComputerDateTime { get; set; }

	    [DataMember]
	    public DateTime TerminalDateTime { get; set; }

	    [DataMember]
	    public int ComputerTimeZoneOffset { get; set; }

	    [DataMember]
	    public string Route { get; set; }

		private string BaseUrl { get; set; }
		/// <summary>
		/// Picks the service root for the configured endpoint; any value not matched by a case
		/// leaves BaseUrl unchanged, which is null on a new instance, and every later request path
		/// is appended to it.
		/// </summary>
		private void setBaseURL()
        {
           
            switch (_easyIntegrator.CommunicationFields.ReportingEndpoint)
            {
                case eReportingEndpoint.Production:
                    BaseUrl = "https://api.reporting.example";
                    break;
                case eReportingEndpoint.UAT:
                    BaseUrl = "https://api-preview.reporting.example";
                    break;
                case eReportingEndpoint.Local:
                    BaseUrl = "http://localhost:8811";
                    break;
                case eReportingEndpoint.Dev:
                    BaseUrl = "https://api-dev.reporting.example";
                    break;
                case eReportingEndpoint.Staging:
                    BaseUrl = "https://api-staging.reporting.example";
                    break;
            }
        }

        private string _apiKey { get; set; }
        /// <summary>
        /// The key is chosen from the same endpoint value as BaseUrl, so the address and the apikey
        /// header always belong to the same environment.
        /// </summary>
        private void setApiKey ()
        {
            _apiKey = StaticMethods.getTSLApiKey(_easyIntegrator.CommunicationFields.ReportingEndpoint);
        }

        /// <summary>
        /// Assigning _easyIntegrator comes first because setBaseURL and setApiKey read it. All
        /// steps share one try, so an exception at any step is only logged and every later
        /// property, including Device, BaseUrl and _apiKey, keeps its default.
        /// </summary>
        public TSLClass(IEasyIntegrator easyIntegrator)
        {
            _easyIntegrator = easyIntegrator;
            try
            {
                // cid starts as the machine name and is passed by reference into safeClone below,
                // which may replace it; whatever comes back becomes CID.
                var cid = ComputerName = Environment.MachineName;
				
                communicationFields = new CommunicationFields(easyIntegrator);

                var username = easyIntegrator.CommunicationFields.UserName;
                // The user name goes through Validatestring by reference before it is stored, so
                // the snapshot's UserName can differ from the integrator's value.
                StaticMethods.Validatestring(ref username, 10, false, true);
                communicationFields.UserName = username;

				resultsFields = easyIntegrator.ResultsFields.safeClone(easyIntegrator ,ref cid);
				// After cloning, receiptFields is reassigned straight from the integrator, so the
				// snapshot holds the integrator's own value rather than what safeClone produced.
				resultsFields.receiptFields = easyIntegrator.ResultsFields.receiptFields;

                CID = cid;

                Version = _easyIntegrator.Version;

                transFields = easyIntegrator.TransFields.safeClone(easyIntegrator);
                fsaTransFields = easyIntegrator.FsaTransFields.SafeClone(easyIntegrator);

	            // The selected device name is the SelectedDevice attribute of the Pinpads element
	            // inside Devices in the integrator's settings document.
	            var devices = StaticMethods.GetElement(easyIntegrator.DocParams.DocumentElement, "Devices");
                var pinPads = StaticMethods.GetElement(devices, "Pinpads");

                DeviceName = pinPads.GetAttribute("SelectedDevice");

                Processor = _easyIntegrator.ConfigFields.Processor;

		        // The configuration's partial-approval setting overrides whatever the cloned
		        // transFields carried.
		        transFields.AllowPartialApprovals = _easyIntegrator.ConfigFields.AllowPartialApprovals;

				// Starts empty; the public SendData fills in the serial number later.
				Device = new SnDevice();
                setBaseURL();
                setApiKey();
            }
            catch (Exception e)
            {
                easyIntegrator.Log.log("Exception in TSLClass constructor : " + e.Message, Verbosity.Minimal);
            }
        }

        /// <summary>
        /// Runs on a background thread so the caller does not wait for the network. Each payload is
        /// first appended to the dated Transactions file. The prefix "hh:mm:ss tt" plus " - " is 14
        /// characters, for example "02:05:09 PM - ", which SendMissingTransactionLogs strips again
        /// with Substring(14).
        /// </summary>
        private void SendData(string dataToSend)
        {
            LogInfoMessage("------ Attempting to send Transaction to TSL ------ " + dataToSend);

            new System.Threading.Thread(() =>
            {
                var time = DateTime.Now.ToString("hh:mm:ss tt");
                string date = DateTime.Now.ToString("yyyy-M-dd");
                Log.AdhocLog(date + "Transactions.txt", time + " - " + dataToSend + Environment.NewLine);

                var failedTransaction = false;
                try
                {
                    // Forces TLS 1.2 process-wide on ServicePointManager before the request is
                    // created.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    var httpWebRequest =
                        (HttpWebRequest)WebRequest.Create(BaseUrl + @"/TransactionResult");
                    httpWebRequest.ContentType = "application/json";
                    httpWebRequest.Method = "POST";
                    httpWebRequest.Headers.Add("apikey", _apiKey);
                    using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                    {
                        streamWriter.Write(dataToSend);
                        streamWriter.Flush();
                        streamWriter.Close();

                        HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                        // HttpWebRequest throws for 4xx and 5xx statuses, so this branch only sees
                        // other non-200 codes; it marks the send failed but still reads and parses
                        // the body below.
                        if (httpResponse.StatusCode != HttpStatusCode.OK)
                        {
                            LogInfoMessage("------ Transaction failed to send to TSL - Writing to Missing Transaction file. ------ Error: " + httpResponse.StatusCode);
                            failedTransaction = true;
                        }
                        using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                        {
                            var result = streamReader.ReadToEnd();

                            var sameTransactionResult =
                                new System.Web.Script.Serialization.JavaScriptSerializer().
                                    Deserialize<TransactionResultResponse>(result);

                            // Success needs both the Success flag and a non-blank Result.Id; a
                            // missing Result counts as failure through the null-conditional.
                            if (!sameTransactionResult.Success || string.IsNullOrWhiteSpace(sameTransactionResult.Result?.Id))
                            {
                                LogInfoMessage("------ Transaction failed to send to TSL - Writing to Missing Transaction file. ------ Error: " + httpResponse.StatusCode);

                                failedTransaction = true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogInfoMessage("------ Transaction failed to send to TSL - Writing to Missing Transaction file. ------");
                    failedTransaction = true;
                    MessageBus.Send(new LogMessage { Text = "Exception in TSLClass.sendData : " + e.Message });
                }
                finally
                {
                    // Runs whether or not the send worked. Under the lock the failed payload is
                    // appended with the same 14-character prefix, then every missing file,
                    // including the one just written, is replayed, so a fresh failure gets an
                    // immediate batch retry.
                    lock (MissingTransactionFiles)
                    {
                        if (failedTransaction)
                            Log.AdhocLog(date + "MissingTransactionResult.txt", time + " - " + dataToSend + Environment.NewLine);
                        SendMissingTransactionLogs();
                    }
                }
            })
            {
                IsBackground = true
            }.Start();
        }

        /// <summary>
        /// Callers hold MissingTransactionFiles. With no files it returns at once; otherwise every
        /// line of every file, minus its 14-character time prefix, becomes one element of a single
        /// batch. Lines "{a}" and "{b}" are sent as {"TransactionResults" : [{a},{b}]}.
        /// </summary>
        private void SendMissingTransactionLogs()
        {
            var missingTransactionFileLogs = Log.GetMissingTransactionLogs("MissingTransactionResult.txt");
            if (!missingTransactionFileLogs.Any())
            {
                return;
            }
            var missingTransactions = new List<string>();
            try
            {
                foreach (var missingTransactionFile in missingTransactionFileLogs)
                {
                    // A line shorter than 14 characters makes Substring throw; the catch below
                    // logs it and no file is deleted.
                    missingTransactions.AddRange(System.IO.File.ReadAllLines(missingTransactionFile).Select(l => l.Substring(14)));
                }
                
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var httpWebRequest =
                    (HttpWebRequest)WebRequest.Create(BaseUrl + @"/TransactionResults");
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method = "POST";
                httpWebRequest.Headers.Add("apikey", _apiKey);
                var dataToSend = $"{{\"TransactionResults\" : [{string.Join(",", missingTransactions)}]}}";
                LogInfoMessage("------ Attempting to send Missing Transactions to TSL ------ " + dataToSend);
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(dataToSend);
                    streamWriter.Flush();
                    streamWriter.Close();

                    var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                    if (httpResponse.StatusCode != HttpStatusCode.OK)
                    {
                        MessageBus.Send(new LogMessage { Text = $"Unable to send missing transactions to TSL - HttpStatusCode {httpResponse.StatusCode}." });
                    }
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        var result = streamReader.ReadToEnd();

                        var missingTransactionsResult =
                        new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<MissingTransactionsResponse>(result);

                        // Files are deleted only when Success, Result and StatusCode 200 all hold;
                        // otherwise they stay and are sent again after the next background
                        // SendData.
                        if (missingTransactionsResult.Success && missingTransactionsResult.Result && missingTransactionsResult.StatusCode == 200)
                        {
                            // Deletes exactly the paths read above; since the caller holds the
                            // lock, no send from this class appends to them in between.
                            foreach (var missingTransactionFile in missingTransactionFileLogs)
                                System.IO.File.Delete(missingTransactionFile);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and the files are left in place for a later replay.
                MessageBus.Send(new LogMessage { Text = $"Exception in TSLClass.SendMissingTransactionLogs - {e}" });
            }
        }
	    /// <summary>
	    /// Re-clones results at send time so the payload reflects the finished transaction. The
	    /// local cid receives any update from safeClone, but CID itself is not changed here. Runs
	    /// of two or more whitespace characters in BillingName collapse to one space, so "A   B  C"
	    /// becomes "A B C".
	    /// </summary>
	    public void SendData()
	    {
		    var cid = CID;
			resultsFields = _easyIntegrator.ResultsFields.safeClone(_easyIntegrator ,ref cid);
		    const string pattern = @"\s\s+";
		    var reg = new Regex(pattern);
			resultsFields.BillingName = reg.Replace(resultsFields.BillingName, " ");

		    Route = resultsFields.Route;
		    // A DateTime.MinValue timestamp means none was supplied, so the current UTC time is
		    // used; the terminal time below follows the same rule.
		    ComputerDateTime = resultsFields.ComputerDateTime == DateTime.MinValue ? DateTime.UtcNow : resultsFields.ComputerDateTime;						
		    // An offset of 0 is taken as unset and replaced by the local UTC offset's whole hours,
		    // so +05:30 gives 5 and the minutes are dropped.
		    ComputerTimeZoneOffset = resultsFields.ComputerTimeZoneOffset == 0 ? TimeZoneInfo.Local.GetUtcOffset(ComputerDateTime).Hours : resultsFields.ComputerTimeZoneOffset;
		    TerminalDateTime = resultsFields.TerminalDateTime == DateTime.MinValue ? DateTime.UtcNow : resultsFields.TerminalDateTime; 
		    resultsFields.receiptFields = _easyIntegrator.ResultsFields.receiptFields;
		    resultsFields.DuplicateTransaction = _easyIntegrator.ResultsFields.DuplicateTransaction;
			
		    transFields = _easyIntegrator.TransFields.safeClone(_easyIntegrator);
		    // The comparison is with "" only, so when the serial number or its container is null
		    // the condition is still true and Device.SerialNumber is set to null.
		    if (_easyIntegrator?.SerialNumberDeviceInfo?.SerialNumber != "")
				Device.SerialNumber= _easyIntegrator.SerialNumberDeviceInfo?.SerialNumber;		    

			//we populate the ExternalTransactionId on the transFields property so we Need to add it here
			if (_easyIntegrator.TransFields.TransType == "CreditAddTip")
				ExternalTransactionId = _easyIntegrator.TransFields.OriginalUniqueTransRef;
		    
		    // ValidateLength is applied to the results before the snapshot is serialized.
		    resultsFields.ValidateLength();
		    // Serializes this whole object, ids and copied fields together, then hands the JSON to
		    // the background sender.
		    var datasToSend = new JavaScriptSerializer().Serialize(this);
		    SendData(datasToSend);
	    }

	    /// <summary>
	    /// Posts one recovered result synchronously on the caller's thread as a one-element
	    /// TransactionResults batch. An existing TransactionId is kept and only Guid.Empty is
	    /// replaced, while InitialDate is always reset to now. This method never replays the
	    /// missing files itself.
	    /// </summary>
	    public void SendRecoveredTransaction()
	    {
		    var cid = CID;
		    resultsFields = _easyIntegrator.ResultsFields.safeClone(_easyIntegrator, ref cid);
		    Route = resultsFields.Route;
		    ComputerDateTime = resultsFields.ComputerDateTime == DateTime.MinValue ? DateTime.UtcNow : resultsFields.ComputerDateTime;						
		    ComputerTimeZoneOffset = resultsFields.ComputerTimeZoneOffset == 0 ? TimeZoneInfo.Local.GetUtcOffset(ComputerDateTime).Hours : resultsFields.ComputerTimeZoneOffset;
		    TerminalDateTime = resultsFields.TerminalDateTime == DateTime.MinValue ? DateTime.UtcNow : resultsFields.TerminalDateTime;						
		    resultsFields.receiptFields = _easyIntegrator.ResultsFields.receiptFields;
		    resultsFields.Signature = string.Empty; //Don't need to send the signature back on recovered transactions

		    // InitialDate is overwritten with the current UTC time even when BeginTransaction set
		    // it earlier.
		    InitialDate = DateTime.UtcNow;
		    if (TransactionId == Guid.Empty)
			    TransactionId = Guid.NewGuid();

		    var dataToSend = new JavaScriptSerializer().Serialize(this);

		    // The batch envelope is added by hand here because this goes to the plural
		    // TransactionResults endpoint.
		    var body = "{\"TransactionResults\" : [" + dataToSend + "]}"; //Since this method we build the json here

		    var date = DateTime.Now.ToString("yyyy-M-dd");
		    var time = DateTime.Now.ToString("hh:mm:ss tt");
		    var failedTransaction = false;
		    try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var httpWebRequest =
                    (HttpWebRequest) WebRequest.Create(BaseUrl + @"/TransactionResults");
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method = "POST";
                httpWebRequest.Headers.Add("apikey", _apiKey);
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {

                    streamWriter.Write(body);
                    streamWriter.Flush();
                    streamWriter.Close();

                    var httpResponse = (HttpWebResponse) httpWebRequest.GetResponse();
                    if (httpResponse.StatusCode != HttpStatusCode.OK)
                    {
                        MessageBus.Send(new LogMessage { Text = $"Unable to send recovered transactions to TSL - HttpStatusCode {httpResponse.StatusCode}." });
                        failedTransaction = true;
                    }
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        var result = streamReader.ReadToEnd();

                        var sameTransactionResult =
                            new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<MissingTransactionsResponse>(result);

                        // Failure unless Success and Result are both true and StatusCode is 200.
                        if (!(sameTransactionResult.Success && sameTransactionResult.Result) ||
                            sameTransactionResult.StatusCode != 200)
                        {
                            failedTransaction = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MessageBus.Send(new LogMessage { Text = $"Exception in TSLClass.SendRecoveredTransaction - {e}" });
                failedTransaction = true;
            }
            finally
            {
                // The bare dataToSend is saved, not the enveloped body, because
                // SendMissingTransactionLogs adds the envelope itself when it replays the file;
                // the lock is taken only when there is something to write.
                if (failedTransaction)
                    lock (MissingTransactionFiles)
                        Log.AdhocLog(date + "MissingTransactionResult.txt", time + " - " + dataToSend + Environment.NewLine);
            }
        }

	    /// <summary>
	    /// Returns immediately; ids are filled in later on a background thread, so TransactionId
	    /// may still be Guid.Empty right after this call. CID is refreshed when either the location
	    /// id or CID is blank before the object is serialized and posted to the Begin endpoint.
	    /// </summary>
	    public void BeginTransaction()
	    {
            new System.Threading.Thread(() =>
            {
                if (string.IsNullOrWhiteSpace(_easyIntegrator.ConfigFields.LocationId) ||
                    string.IsNullOrWhiteSpace(CID))
                {
                    var locationId = _easyIntegrator.GetLocationId(false);
                    CID = _easyIntegrator.GetComputerId(locationId);
                }

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                try
                {
                    var httpWebRequest =
                        (HttpWebRequest) WebRequest.Create(BaseUrl + $"/Transaction/Begin");
                    httpWebRequest.ContentType = "application/json";
                    httpWebRequest.Method = "POST";
                    httpWebRequest.Headers.Add("apikey", _apiKey);
                    var datasToSend = new JavaScriptSerializer().Serialize(this);
                    using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                    {
                        streamWriter.Write(datasToSend);
                        streamWriter.Flush();
                        streamWriter.Close();

                        var httpResponse = (HttpWebResponse) httpWebRequest.GetResponse();
                        if (httpResponse.StatusCode != HttpStatusCode.OK)
                        {
                            MessageBus.Send(new LogMessage{Text = $"Unable to send missing transactions to TSL - HttpStatusCode {httpResponse.StatusCode}."});
                        }
                        using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                        {
                            var result = streamReader.ReadToEnd();

                            var initialTransactionResult =
                                new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<InitialTransactionResponse>(result);
                            // When the service reports failure, local ids stand in: a new Guid,
                            // and an ExternalTransactionId made of the first 10 of the 32 hex
                            // digits in its "N" form.
                            if (!initialTransactionResult.Success || initialTransactionResult.StatusCode != 200)
                            {
                                MessageBus.Send(new LogMessage { Text = "TSL ERROR - Could not get TransactionId. Creating local values for transaction results." });
                                // A failed response may carry no Result object, so one is created
                                // before its fields are set.
                                initialTransactionResult.Result = initialTransactionResult.Result ?? new InitialTransactionResponse.InitialTransactionResult();
                                initialTransactionResult.Result.TransactionId = Guid.NewGuid();
                                initialTransactionResult.Result.ExternalTransactionId = initialTransactionResult.Result.TransactionId.ToString("N").Substring(0, 10);
                                initialTransactionResult.Result.InitialDate = DateTime.UtcNow;
                            }
                            TransactionId = initialTransactionResult.Result.TransactionId;
                            ExternalTransactionId = initialTransactionResult.Result.ExternalTransactionId;
                            // Gives the device the same external id so both sides carry one
                            // reference.
                            if (_easyIntegrator.TheDevice != null)
                                _easyIntegrator.TheDevice.UniqueTransId = ExternalTransactionId;
                            InitialDate = initialTransactionResult.Result.InitialDate;
                        }
                    }
                    MessageBus.Send(new LogMessage { Text = $"TransactionID: {MaskedTransactionId()} - Transaction started." });
                    // Subscribes this instance to TransactionComplete; the handler unregisters
                    // itself, so the completion line is logged once. The exception path below
                    // skips this subscription and the device update.
                    MessageBus.Receive<TransactionComplete>(this, _ => LogTransactionComplete());
                }
                catch (Exception e)
                {
                    MessageBus.Send(new LogMessage { Text = "Exception in TSLClass.BeginTransaction - " + e.Message });
                    // A failed request still leaves usable ids, built the same way as in the
                    // failure branch above.
                    TransactionId = Guid.NewGuid();
                    ExternalTransactionId = TransactionId.ToString("N").Substring(0, 10);
                    InitialDate = DateTime.UtcNow;
                }
            })
            {
                IsBackground = true
            }.Start();
	    }

        /// <summary>
        /// Logs completion and drops the subscription made in BeginTransaction so a later
        /// TransactionComplete does not log for this instance again.
        /// </summary>
        private void LogTransactionComplete()
        {
            MessageBus.Send(new LogMessage { Text = $"TransactionID: {MaskedTransactionId()} - Transaction completed." });
            MessageBus.UnRegister<TransactionComplete>(this);
        }

        private void LogInfoMessage(string message)
        {
            MessageBus.Send(new LogMessage { Text = $"{message}" });
        }

        /// <summary>
        /// Lets the owner drop the TransactionComplete subscription without waiting for completion.
        /// </summary>
        public void UnRegisterSubscriptions()
        {
            MessageBus.UnRegister<TransactionComplete>(this);
        }

        /// <summary>
        /// The Guid's default 36-character text keeps only its last 8 characters, behind a fixed
        /// run of asterisks; an unset id therefore shows as zeros.
        /// </summary>
        private string MaskedTransactionId()
        {
            var transactionIdString = TransactionId.ToString();
            return $"****************************{transactionIdString.Substring(transactionIdString.Length - 8)}";
        }

        /// <summary>
        /// Synchronous. uniqueTransRef is sent as the request's TransactionId; the method returns
        /// null on a non-OK status, an unsuccessful body, or any exception, so callers must check
        /// for null.
        /// </summary>
        public TransactionTokenInfo GetTransactionToken(IEasyIntegrator ei, string uniqueTransRef)
        {
            var tokenRequest = new TransactionTokenRequest
            {
                TransactionId = uniqueTransRef
            };

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                var httpWebRequest =
                    (HttpWebRequest) WebRequest.Create(BaseUrl + $"/Transaction/Token");
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method = "POST";
                httpWebRequest.Headers.Add("apikey", _apiKey);
                var datasToSend = new JavaScriptSerializer().Serialize(tokenRequest);
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(datasToSend);
                    streamWriter.Flush();
                    streamWriter.Close();

                    var httpResponse = (HttpWebResponse) httpWebRequest.GetResponse();
                    if (httpResponse.StatusCode != HttpStatusCode.OK)
                    {
                        MessageBus.Send(new LogMessage { Text = $"Unable to get transaction reference from TSL - HttpStatusCode {httpResponse.StatusCode}." });
                        httpResponse.Close();
                        return null;
                    }
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        var result = streamReader.ReadToEnd();

                        var initialTransactionResult =
                            new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<TransactionTokenResult>(result);
                        if (initialTransactionResult.Success && initialTransactionResult.StatusCode == 200)
                            return initialTransactionResult.Result;

                        MessageBus.Send(new LogMessage { Text = "TSL ERROR - Could not get transaction reference."});
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                MessageBus.Send(new LogMessage { Text = "Exception in TSLClass.GetTransactionToken - " + e.Message });
                return null;
            }
        }

        /// <summary>
        /// Returns true only when a report body is stored in ReportsFields.ReportData. A blank
        /// report name sets a ResultMessage and fails; a blank location id fails without a message.
        /// </summary>
        public bool GetReport()
        {
            if (string.IsNullOrWhiteSpace(_easyIntegrator.TransFields.ReportName))
            {
                _easyIntegrator.ResultsFields.ResultMessage = "Please specify report name.";
                return false;
            }
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            //Locate the LocationId somewhere
            var locationId = _easyIntegrator.GetLocationId(false);
            if (string.IsNullOrEmpty(locationId))
                return false;
            try
            {
                var Url = "";
                // Builds the address from its own copy of the endpoint table rather than BaseUrl;
                // an unmatched endpoint leaves Url empty, and the request creation then fails into
                // the outer catch.
                switch (_easyIntegrator.CommunicationFields.ReportingEndpoint) {
                    case eReportingEndpoint.Production :
                        Url = "https://api.reporting.example/Locations/" + locationId + "/Reports/" +
                              _easyIntegrator.TransFields.ReportName;
                        break;
                    case eReportingEndpoint.UAT :
                        Url = "https://api-preview.reporting.example/Locations/" + locationId + "/Reports/" +
                              _easyIntegrator.TransFields.ReportName;
                        break;
                    case eReportingEndpoint.Local :
                        Url = "http://localhost:8811/Locations/" + locationId + "/Reports/" +
                              _easyIntegrator.TransFields.ReportName;
                        break;
                    case eReportingEndpoint.Dev :
                        Url = "https://api-dev.reporting.example/Locations/" + locationId + "/Reports/" +
                              _easyIntegrator.TransFields.ReportName;
                        break;
                    case eReportingEndpoint.Staging :
                        Url = "https://api-staging.reporting.example/Locations/" + locationId + "/Reports/" +
                              _easyIntegrator.TransFields.ReportName;
                        break;
                }
                // The default "Text" format is written back into the integrator's TransFields, not
                // only into the query.
                if (string.IsNullOrWhiteSpace(_easyIntegrator.TransFields.Format))
                    _easyIntegrator.TransFields.Format = "Text";

                DateTime frmDate;
                DateTime toDate;
                // The range is added only when both dates are present, both parse and from is
                // strictly earlier than to; otherwise only the format is sent and the service
                // picks the range.
                if (!string.IsNullOrWhiteSpace(_easyIntegrator.TransFields.fromDate) &&
                    !string.IsNullOrWhiteSpace(_easyIntegrator.TransFields.toDate) &&
                    DateTime.TryParse(_easyIntegrator.TransFields.fromDate, out frmDate) &&
                    DateTime.TryParse(_easyIntegrator.TransFields.toDate, out toDate) &&
                    frmDate < toDate)
                {
                    // Math.Abs drops the sign, so both -05:00 and +05:00 send TimeZoneOffset=5;
                    // the raw date strings, not the parsed values, are URL-encoded.
                    int timeZoneOffset = Math.Abs(TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).Hours);
                    Url = Url + $@"?startDate={System.Web.HttpUtility.UrlEncode(_easyIntegrator.TransFields.fromDate)}&endDate={System.Web.HttpUtility.UrlEncode(_easyIntegrator.TransFields.toDate)}&format={_easyIntegrator.TransFields.Format}&TimeZoneOffset={timeZoneOffset}";
                }
                else 
                    Url = Url + $@"?format={_easyIntegrator.TransFields.Format}";

                var httpWebRequest =
                    (HttpWebRequest) WebRequest.Create(Url);
                httpWebRequest.ContentType = "text";
                httpWebRequest.Method = "GET";
                httpWebRequest.Headers.Add("apikey", _apiKey);
                var httpResponse = (HttpWebResponse) httpWebRequest.GetResponse();
                if (httpResponse.StatusCode != HttpStatusCode.OK)
                {
                    MessageBus.Send(new LogMessage{Text = $"Unable to get report from TSL - HttpStatusCode {httpResponse.StatusCode}."});
                    httpResponse.Close();
                    return false;
                }
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    var result = streamReader.ReadToEnd();
                    try
                    {
                        // The body is first treated as an error object: if it parses and has an
                        // Error, its message gets a "-TSL" suffix and the method returns false.
                        // Any exception here, including a null Error, sends the body down the
                        // report path instead.
                        var webError = JsonSerializer.DeserializeFromString<WebResult>(result);
                        _easyIntegrator.ResultsFields.ResultMessage = webError.Error.Message + "-TSL";
                    }
                    catch (Exception)
                    {
                        _easyIntegrator.ReportsFields.ReportData =  result;
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                MessageBus.Send(new LogMessage { Text = "Exception in TSLClass.GetReport - " + e.Message });
                return false;
            }
            return false;
        }

        /// <summary>
        /// Fetches details by reference through a ServiceStack client; returns null when the call
        /// fails, throws or reports no Success, so callers must handle null.
        /// </summary>
        public TransactionDetails GetTransaction(string transRef)
        {
            TransactionDetails details = null;
            try
            {
                using (var client = GetClient(BaseUrl))
                {
                    var transactionResult = client.Get<TransactionDetailResult>("/Transaction/Token/" + transRef);
                    if (transactionResult.Success)
                    {
                        details = transactionResult.Result;
                    }
                }
            }
            catch (Exception e)
            {
                MessageBus.Send(new LogMessage { Text = e.Message});
            }

            return details;
        }

        /// <summary>
        /// Every client made here carries the apikey header; the caller owns the client and
        /// disposes it.
        /// </summary>
        private JsonServiceClient GetClient(string url)
        {
            var retval = new JsonServiceClient(url);
            retval.Headers.Add("apikey", _apiKey);
            return retval;
        }
    }
}
