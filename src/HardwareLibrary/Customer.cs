using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Web.Services.Protocols;
using System.Xml;
using CipDevice.Interface;
using CipDevice.Interface.UsaEpay;
using CipEiServerWpf.Interfaces;
using CipEiServerWpf.Interfaces.Utilities;
using CipHAL;
using Messaging;
using Messaging.Messages;
using SimpleInjector.Lifestyles;

namespace HardwareLibrary {
    using Swipe = CipDevice.Interface.Swipe;

    /// <summary>
    /// ClassInterfaceType.None stops COM from generating a class interface, so COM clients reach
    /// this class only through ICustomer.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class Customer : ICustomer {
        /// <summary>
        /// Created once in the constructor by CipHal.LoadService and never replaced;
        /// setConnectionParams only changes its Url, so every gateway call, including failover
        /// retries, goes through this instance.
        /// </summary>
        private readonly IUsaEpayService client;
        /// <summary>
        /// Rebuilt by every getToken call with a fresh seed, so it describes only the token built
        /// most recently.
        /// </summary>
        private UeHash hash = null;
        /// <summary>
        /// Copied from the communication fields in setConnectionParams; when true,
        /// runCustomerTransaction copies the vault customer into the location account instead of
        /// charging it directly.
        /// </summary>
        private bool useMultiLocation = false;
        /// <summary>
        /// _token authenticates against the transaction account and masterToken against the
        /// customer vault; without multi-location both refer to the same object. Both stay null
        /// until setConnectionParams has run.
        /// </summary>
        private UeSecurityToken _token = null, masterToken = null;
        /// <summary>
        /// Given a fresh Address whenever UpdateCustomer or UpdatePayments creates a new customer,
        /// and attached as that customer's BillingAddress.
        /// </summary>
        private Address address = null;
        /// <summary>
        /// Detail block of the request being built; QuickTransaction, VoidTransaction, the add-tip
        /// path and runTransaction each replace it.
        /// </summary>
        private TransactionDetail _transDetails = null;
        /// <summary>
        /// Original transaction fetched by reference, used for quick sales, voids, tips and forces
        /// to copy amounts and account data.
        /// </summary>
        private TransactionObject _transObject = null;
        /// <summary>
        /// Last gateway response. runTransaction reads it when it writes the result XML, and
        /// nothing resets it between calls.
        /// </summary>
        private TransactionResponse _response = null;
        /// <summary>
        /// Filled from getCustomerPaymentMethods during customer transactions and used as the
        /// PaymentMethods list of customers created later by UpdateCustomer or UpdatePayments.
        /// </summary>
        private PaymentMethod[] _payments = null;
        /// <summary>
        /// Request being sent. runTransaction's finally blanks its card number and magstripe on
        /// every exit so card data does not outlive the call.
        /// </summary>
        private TransactionRequestObject _transaction = null;
        /// <summary>
        /// Kept so that switchFailover can flip failOver and pass the same object back to
        /// setConnectionParams.
        /// </summary>
        private ICommunicationFields communicationFields = null;
        /// <summary>
        /// LastError carries the message of the latest validation or failure; runTransaction throws
        /// it when validate fails.
        /// </summary>
        private string LastError = "", billingName = "", paymentName = "", transName = null, _transType = null,
                       account = null, uniqueTransRef = null;

        /// <summary>
        /// These flags are recomputed from TransactionType and UniqueTransRef at the start of each
        /// runTransaction call; validate and the branch selection in runTransaction read them.
        /// </summary>
        private bool isVoid = false;
        private bool isCustomerTransaction = false;
        private bool isAddTip = false;
        private bool isForce = false;
        private bool isGift = false;
        private bool isRefund = false;
        private bool isQuickTransaction = false;
        /// <summary>
        /// Reset to zero at the start of runTransaction; amountTip is echoed as AMOUNT_TIP in the
        /// result XML even when no tip was sent.
        /// </summary>
        private decimal amount = 0M, amountTip = 0M;
        /// <summary>
        /// node is the current Document element and _param its Params child. getAttribute,
        /// setAttribute and isAttributeSet all work on _param, which runTransaction switches from
        /// the request element to the result element partway through.
        /// </summary>
        private XmlElement node = null, _param = null;

        // ReSharper disable UnusedMember.Global
        public bool WasOneTimeTransaction { get; set; }
        // ReSharper restore UnusedMember.Global

        // ReSharper disable MemberCanBePrivate.Global
        public string CustomerRef { get; set; }
        /// <summary>
        /// Vault payment method ID; blank or "0" makes runCustomerTransaction ask the user to pick
        /// a method.
        /// </summary>
        public string PaymentID { get; set; }
        /// <summary>
        /// When true, AddCreditPayment skips the customer reference check and the customer lookup.
        /// </summary>
        public bool IsFake { get; set; }
        // ReSharper restore MemberCanBePrivate.Global

        // ReSharper disable AutoPropertyCanBeMadeGetOnly.Global
        public ICustomerFields customerFields { get; set; }
        public ISecurityFields securityFields { get; set; }
        public IEasyIntegrator easyIntegrator { get; set; }
        /// <summary>
        /// Card data of the last keyed or swiped runTransaction or TokenTransaction request.
        /// </summary>
        public CreditCardData cc { get; set; }
        public CheckData checkData { get; set; }
        /// <summary>
        /// Not assigned in this class.
        /// </summary>
        public BatchStatus Batch { get; set; }
        /// <summary>
        /// Last customer loaded by getCustomerObject. The payment method helpers, setAsDefault and
        /// the multi-location path all read its PaymentMethods.
        /// </summary>
        public CustomerObject CustomerObject { get; set; }
        // ReSharper restore AutoPropertyCanBeMadeGetOnly.Global


        // ReSharper disable InconsistentNaming
        public string METHODTYPE_CREDITCARD { get { return "cc"; } }
        public string METHODTYPE_ACH { get { return "check"; } }
        public string METHODTYPE_STOREDVALUE { get { return "StoredValue"; } }
        // ReSharper restore InconsistentNaming

        public bool isCreditCard(PaymentMethod payment) {
            // Throws NullReferenceException when payment or its MethodType is null; callers that
            // can pass null wrap the call in a try block.
            return payment.MethodType.Equals(METHODTYPE_CREDITCARD);
        }

        public bool isACH(PaymentMethod payment) {
            return payment.MethodType.Equals(METHODTYPE_ACH);
        }

        public bool isStoredValue(PaymentMethod payment) {
            return payment.MethodType.Equals(METHODTYPE_STOREDVALUE);
        }

        /// <summary>
        /// Exports gateway transactions to a CSV file, either for the open batch or for a date
        /// range. Returns true after writing the file; any failure returns false with the message
        /// in ResultsFields.
        /// </summary>
        public bool customReport(bool isCurrentBatch) {
            bool res = true;
            try {
                // A blank file name raises here; the outer catch turns it into ResultMessage and a
                // false result.
                if (string.IsNullOrWhiteSpace(easyIntegrator.ReportsFields.ReportFileName))
                    throw new Exception("Undefined ReportFileName");
                try {
                    // An old report is removed before the new export; delete failures are ignored,
                    // so a locked file fails only later at export time.
                    if (File.Exists(easyIntegrator.ReportsFields.ReportFileName))
                        File.Delete(easyIntegrator.ReportsFields.ReportFileName);
                } catch (Exception) {
                }

                int searchParamCount;
                SearchParam[] filter_searchparams;
                if (isCurrentBatch) {
                    BatchStatus currentBatch = null;
                    try {
                        // Batch "0" asks for the currently open batch; any lookup failure is
                        // reported as "No transactions found on open batch".
                        currentBatch = client.getBatchStatus(_token, "0");
                    } catch (Exception) {
                        throw new Exception("No transactions found on open batch");
                    }
                    searchParamCount = 1;
                    // res is already true and is passed as the third argument of every
                    // searchTransactionsCustom call below, in both branches.
                    res = true;
                    filter_searchparams = new SearchParam[searchParamCount];
                    // A single equality filter on the open batch's refnum, so only that batch's
                    // transactions are returned.
                    filter_searchparams[0] = new SearchParam
                                             {
                                                 Field = "response.batchrefnum",
                                                 Type = "eq",
                                                 Value = currentBatch.BatchRefNum.ToString()
                                             };
                }
                else {
                    // Two filters on Created, gte and lte, make the range inclusive at both ends;
                    // the start and end values are passed through unchanged from ReportsFields.
                    searchParamCount = 2;
                    filter_searchparams = new SearchParam[searchParamCount];
                    filter_searchparams[0] = new SearchParam
                                             {
                                                 Field = "Created",
                                                 Type = "gte",
                                                 Value = easyIntegrator.ReportsFields.DateTimeStart
                                             };
                    filter_searchparams[1] = new SearchParam
                                             {
                                                 Field = "Created",
                                                 Type = "lte",
                                                 Value = easyIntegrator.ReportsFields.DateTimeEnd
                                             };
                }

                bool isOk = false;
                string[] fields = null;
                try {
                    // UserPath is concatenated directly with "Fields.cip", so it must already end
                    // with a path separator for the file to be found.
                    string fileToRead = easyIntegrator.ConfigFields.UserPath + "Fields.cip";
                    if (File.Exists(fileToRead)) {
                        string fieldList = File.ReadAllText(fileToRead);
                        fields = fieldList.Split(new[] { ',' });
                        // A custom list is used only when it has at least three comma-separated
                        // entries, e.g. "a,b" gives 2 and falls back to the default list. Entries
                        // are not trimmed, so spaces become part of the column names.
                        isOk = fields.Length > 2;
                    }
                } catch (Exception ex) {
                    easyIntegrator.Log.log(String.Format("Exception in Customer.customReport : {0}", ex.Message), Verbosity.Error);
                }

                if (!isOk) {
                    // Default column list; it contains every column that the post-processing loop
                    // below rewrites.
                    fields = ("datetime,"
                             + "creditcarddata.cardtype,"
                             + "creditcarddata.cardnumber,"
                             + "details.amount,"
                             + "response.resultcode,"
                             + "transactiontype,"
                             + "response.authcode,"
                             + "details.clerk,"
                             + "details.invoice,"
                             + "response.refnum,"
                             + "response.batchnum,"
                             + "response.batchrefnum,"
                             + "response.custnum,"
                             + "checkdata.checknumber,"
                             + "checkdata.recordtype,"
                             + "response.statuscode,"
                             + "response.status").Split(new[] { ',' });
                }

                // One table whose columns are named after the field list; the column lookups below
                // return null when a custom list omits a name, and each rewrite checks for null
                // first.
                DataSet customDataSet = StaticMethods.GetDataSet(fields);
                DataTable table1 = customDataSet.Tables[0];

                DataColumnCollection columns = table1.Columns;
                DataColumn accountColumn = columns["creditcarddata.cardnumber"];
                DataColumn batchColumn = columns["response.batchnum"];
                DataColumn batchRefColumn = columns["response.batchrefnum"];
                DataColumn cardTypeColumn = columns["creditcarddata.cardtype"];
                DataColumn typeColumn = columns["transactiontype"];
                DataColumn resultcodeColumn = columns["response.resultcode"];

                // Paging state: each call asks for up to 1000 rows starting at offset, and offset
                // advances by 1000 after each non-blank page.
                int offset = 0;
                bool more = true;
                const int limit = 1000;
                bool isDebit;
                while (more) {
                    // The loop ends only when the gateway returns a blank page, e.g. pages at
                    // offsets 0, 1000 and 2000 followed by an empty reply at 3000.
                    string response = client.searchTransactionsCustom(_token, filter_searchparams, res, offset.ToString(), limit.ToString(), fields, "csv", null);
                    more = !string.IsNullOrWhiteSpace(response);
                    if (more) {
                        // Each page is Base64 text holding CSV; it is decoded as ASCII and
                        // appended to the same table.
                        byte[] b = Convert.FromBase64String(response);
                        string csv = Encoding.ASCII.GetString(b);
                        StaticMethods.PopulateDataSet(customDataSet, csv);
                        offset += limit;
                    }
                }

                // An empty result raises an exception, which the outer catch reports as a failure
                // instead of writing an empty file.
                if (customDataSet.Tables[0].Rows.Count == 0)
                    throw new Exception("No Transactions Found");

                // isDebit becomes true only for rows whose mapped transaction type starts with
                // "ACH"; without a type column it stays false for every row.
                isDebit = false;

                foreach (DataRow t in table1.Rows) {
                    if (typeColumn != null) {
                        // The gateway's type text is replaced by the mapped caption, and the ACH
                        // test on the next line runs on the mapped text.
                        t[typeColumn] = StaticMethods.CustomerTransactionType((string)t[typeColumn]);
                        isDebit = (t[typeColumn].ToString()).StartsWith("ACH");
                    }
                    if (accountColumn != null) {
                        // Keeps the last seven characters and swaps X for *, e.g.
                        // "XXXXXXXXXXXX1234" becomes "XXX1234" and then "***1234".
                        string trunc = StaticMethods.LastChars(t[accountColumn].ToString(), 7);
                        t[accountColumn] = trunc.Replace('X', '*');
                    }

                    if (batchColumn != null && batchRefColumn != null) {
                        // For card rows the batch column becomes "batchrefnum - batchnum", e.g.
                        // "812 - 3"; ACH rows keep the plain batch number.
                        if (!isDebit)
                            t[batchColumn] = t[batchRefColumn] + " - " + t[batchColumn];
                    }

                    if (cardTypeColumn != null) {
                        // ACH rows get the fixed type "CK"; card rows get the mapped card type
                        // name.
                        if (isDebit) {
                            t[cardTypeColumn] = "CK";
                        }
                        else
                            t[cardTypeColumn] = StaticMethods.CustomerCardType((string)t[cardTypeColumn]);
                    }

                    if (resultcodeColumn != null) {
                        // Only the gateway code "A" becomes "True"; any other code, including
                        // blank, becomes "False".
                        t[resultcodeColumn] = (t[resultcodeColumn].Equals("A")) ? "True" : "False";
                    }
                }

                if (batchRefColumn != null) {
                    // The batch refnum column is dropped after the merge above, so it is not
                    // exported as a separate column.
                    table1.Columns.Remove(batchRefColumn);
                }

                StaticMethods.ExportDataSetToCsv(customDataSet.Tables[0], easyIntegrator.ReportsFields.ReportFileName);

                return true;
            } catch (Exception ex) {
                // On failure ReportData is blanked, so callers never see a stale report next to a
                // false status.
                easyIntegrator.ReportsFields.ReportData = "";
                easyIntegrator.ResultsFields.ResultMessage = ex.Message;
                easyIntegrator.ResultsFields.ResultStatus = false;

                return false;
            }
        }

        /// <summary>
        /// Finds the first payment method in CustomerObject whose SecondarySort is "0" and returns
        /// its ID, type and masked account through the ref parameters. The ref values stay
        /// unchanged when no method matches, and only paymentID is set when the match has neither a
        /// card number nor an ACH account. Errors, such as a null CustomerObject, are logged and
        /// swallowed.
        /// </summary>
        public void getDefaultPayment(ref string paymentID, ref string accountType, ref string maskedAccount) {
            bool done = false;
            try {
                int index = 0;
                // done stops the scan at the first default method, so later methods with sort "0"
                // are ignored.
                while (!done && index < CustomerObject.PaymentMethods.Length) {
                    if (CustomerObject.PaymentMethods[index].SecondarySort.Equals("0")) {
                        done = true;
                        paymentID = CustomerObject.PaymentMethods[index].MethodID.ToString();
                        if (isCreditCard(CustomerObject.PaymentMethods[index]) && !string.IsNullOrWhiteSpace(CustomerObject.PaymentMethods[index].CardNumber)) {
                            accountType = StaticMethods.CustomerCardType(CustomerObject.PaymentMethods[index].CardType);
                            maskedAccount = StaticMethods.MaskAccount(CustomerObject.PaymentMethods[index].CardNumber);
                        }
                        else if (isACH(CustomerObject.PaymentMethods[index]) && !string.IsNullOrWhiteSpace(CustomerObject.PaymentMethods[index].Account)) {
                            accountType = "CK";
                            maskedAccount = StaticMethods.MaskAndTruncate(CustomerObject.PaymentMethods[index].Account);
                        }
                    }
                    index++;
                }
            } catch (Exception ex) {
                easyIntegrator.Log.log(String.Format("Exception in Customer.getDefaultPayment : {0}", ex.Message), Verbosity.Error);
            }
        }

        /// <summary>
        /// ServicePointManager is process-wide, so forcing TLS 1.2 here affects every HTTP
        /// connection in the AppDomain. The tokens stay null until setConnectionParams is called.
        /// </summary>
        public Customer(IEasyIntegrator easyIntegrator) {
            CustomerRef = null;
            PaymentID = null;
            IsFake = false;
            this.easyIntegrator = easyIntegrator;
            customerFields = new CustomerFields();
            securityFields = new SecurityFields();
            client = CipHal.LoadService("CipProcessor.UsaEpay.dll", "CipProcessor.UsaEpay.UsaEpayService");
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        public void Clear() {
            // Blanks the references and the error text but keeps the tokens and the loaded
            // CustomerObject.
            LastError = PaymentID = CustomerRef = "";
            if (customerFields != null) customerFields.Clear();
        }

        /// <summary>
        /// A SoapException is a reply from the gateway and is rethrown without a retry; any other
        /// exception flips the failover flag and tries once more. If the retry also fails without a
        /// SOAP fault, the flag is flipped back before rethrowing, so the original endpoint is used
        /// next time.
        /// </summary>
        private CustomerObject getCustomerObject(UeSecurityToken token, string customerRef) {
            try {
                CustomerObject = client.getCustomer(token, customerRef);
                return CustomerObject;
            } catch (SoapException) {
                throw;
            }
            catch {
                switchFailover();
                try {
                    CustomerObject = client.getCustomer(token, customerRef);
                    return CustomerObject;
                } catch (SoapException) {
                    throw;
                } catch (Exception) {
                    switchFailover();
                    throw;
                }
            } finally {
                // This runs after success and failure alike and reads the CustomerObject field, so
                // after a failed lookup BillingName can still come from the previously loaded
                // customer.
                try {
                    if ((CustomerObject != null) && (CustomerObject.BillingAddress != null))
                        easyIntegrator.ResultsFields.BillingName = CustomerObject.BillingAddress.FirstName + " " +
                                                                   CustomerObject.BillingAddress.LastName;
                } catch (Exception ex) {
                    easyIntegrator.Log.log(String.Format("Exception in Customer.getCustomerObject : {0}", ex.Message), Verbosity.Error);
                }
            }
        }

        /// <summary>
        /// Same retry rule as getCustomerObject; returns the new customer reference from the vault.
        /// </summary>
        private string addCustomer(UeSecurityToken token, CustomerObject customerObject) {
            try {
                return client.addCustomer(token, customerObject);
            } catch (SoapException) {
                throw;
            } catch {
                switchFailover();
                try {
                    return client.addCustomer(token, customerObject);
                } catch (SoapException) {
                    throw;
                } catch (Exception) {
                    switchFailover();
                    throw;
                }
            }
        }

        /// <summary>
        /// Picks a quick credit for return types and a quick sale otherwise, passing the auth flag
        /// so a quick auth-only can be run. Unlike the other wrappers, any exception on the retry,
        /// SOAP faults included, flips the failover flag back.
        /// </summary>
        private TransactionResponse runQuickTransaction(UeSecurityToken token, string UTRef, TransactionDetail details) {
            bool isAuth = Trans.isAuth(easyIntegrator.TransFields.TransType);
            bool isRefund = Trans.isReturn(easyIntegrator.TransFields.TransType);
            try {
                return isRefund ?
                           client.runQuickCredit(token, UTRef, details) :
                           client.runQuickSale(token, UTRef, details, isAuth);
            } catch (SoapException) {
                throw;
            }
            catch {
                switchFailover();
                try {
                    return isRefund ?
                               client.runQuickCredit(token, UTRef, details) :
                               client.runQuickSale(token, UTRef, details, isAuth);
                } catch (Exception) {
                    switchFailover();
                    throw;
                }
            }
        }

        /// <summary>
        /// Same retry rule as the other wrappers: a SOAP fault is rethrown at once, anything else
        /// gets one retry on the other endpoint.
        /// </summary>
        private TransactionResponse runSale(UeSecurityToken token, TransactionRequestObject transaction) {
            try {
                return client.runSale(token, transaction);
            } catch (SoapException) {
                throw;
            }
            catch (Exception) {
                switchFailover();
                try {
                    return client.runSale(token, transaction);
                } catch (SoapException) {
                    throw;
                } catch (Exception) {
                    switchFailover();
                    throw;
                }
            }
        }

        /// <summary>
        /// Refund wrapper with the same single-retry failover rule as runSale.
        /// </summary>
        private TransactionResponse runCredit(UeSecurityToken token, TransactionRequestObject transaction) {
            try {
                return client.runCredit(token, transaction);
            } catch (SoapException) {
                throw;
            }
            catch {
                switchFailover();
                try {
                    return client.runCredit(token, transaction);
                } catch (SoapException) {
                    throw;
                } catch (Exception) {
                    switchFailover();
                    throw;
                }
            }
        }

        /// <summary>
        /// Auth-only wrapper with the same single-retry failover rule as runSale.
        /// </summary>
        private TransactionResponse runAuthOnly(UeSecurityToken token, TransactionRequestObject transaction) {
            try {
                return client.runAuthOnly(token, transaction);
            } catch (SoapException se) {
                throw se;
            }
            catch {
                switchFailover();
                try {
                    return client.runAuthOnly(token, transaction);
                } catch (SoapException) {
                    throw;
                } catch (Exception) {
                    switchFailover();
                    throw;
                }
            }
        }

        /// <summary>
        /// Posts a force with an external approval code; same single-retry failover rule as
        /// runSale.
        /// </summary>
        private TransactionResponse postAuth(UeSecurityToken token, TransactionRequestObject transaction) {
            try {
                return client.postAuth(token, transaction);
            } catch (SoapException) {
                throw;
            }
            catch {
                switchFailover();
                try {
                    return client.postAuth(token, transaction);
                } catch (SoapException) {
                    throw;
                } catch (Exception) {
                    switchFailover();
                    throw;
                }
            }
        }

        /// <summary>
        /// Only a success on the first attempt fills the account result fields from the fetched
        /// transaction; QuickTransaction and the void path also call populateAccountWithTrans
        /// themselves.
        /// </summary>
        private TransactionObject getTransaction(UeSecurityToken token, string refNum) {
            try {
                TransactionObject res = client.getTransaction(token, refNum);
                if (res != null) populateAccountWithTrans(res);
                return res;
            } catch (SoapException) {
                throw;
            }
            catch {
                switchFailover();
                try {

                    return client.getTransaction(token, refNum);
                } catch (SoapException) {
                    throw;
                } catch (Exception) {
                    switchFailover();
                    throw;
                }
            }
        }

        /// <summary>
        /// Card data wins when a card number is present; otherwise check data is used only when it
        /// has an account, and with neither nothing changes. Check accounts get the type "CK" and
        /// an empty expiry date.
        /// </summary>
        private void populateAccountWithTrans(TransactionObject transObject) {
            if ((transObject.CreditCardData != null) && (transObject.CreditCardData.CardNumber != null)) {
                easyIntegrator.ResultsFields.safeMaskedAccount = StaticMethods.MaskAccount(transObject.CreditCardData.CardNumber);
                easyIntegrator.ResultsFields.AccountCardType = StaticMethods.CustomerCardType(transObject.CreditCardData.CardType);
                easyIntegrator.ResultsFields.AccountExpiryDate = transObject.CreditCardData.CardExpiration;
            }
            else {
                if ((transObject.CheckData == null) || (transObject.CheckData.Account == null)) return;
                easyIntegrator.ResultsFields.safeMaskedAccount = StaticMethods.MaskAndTruncate(transObject.CheckData.Account);
                easyIntegrator.ResultsFields.AccountExpiryDate = "";
                easyIntegrator.ResultsFields.AccountCardType = "CK";
            }
        }

        /// <summary>
        /// Comments take the form "machine / DLL version", plus " - Proxy version" when a proxy
        /// version is known, then a space and the devices text; the previous comment is
        /// overwritten.
        /// </summary>
        private void setComments(TransactionDetail transDetails, bool addRunningMode) {
            transDetails.Comments = Environment.MachineName + " / DLL " + EIVersion.GetVersion(true);
            if (!string.IsNullOrWhiteSpace(EIVersion.ProxyVersion))
                transDetails.Comments += " - Proxy " + EIVersion.ProxyVersion;
            transDetails.Comments = transDetails.Comments + " " + easyIntegrator.TransFields.devices;
        }

        /// <summary>
        /// Reruns an earlier transaction by its unique reference with a new amount. The amount and
        /// reference checks throw before the try block, so the caller sees those exceptions
        /// directly. Returns true only for the gateway code "A".
        /// </summary>
        public bool QuickTransaction(string transType) {
            if (string.IsNullOrWhiteSpace(easyIntegrator.TransFields.UniqueTransRef))
                throw new Exception("No Unique Transaction Reference found.");

            if (easyIntegrator.TransFields.AmountTotal <= 0M)
                throw new Exception("Invalid amount: " + StaticMethods.FormatAsAmount(easyIntegrator.TransFields.AmountTotal) + ".");

            try {
                easyIntegrator.TransFields.TransType = transType;

                // The original must exist; a null result raises "Transaction not found." before
                // any request is built.
                _transObject = getTransaction(_token, easyIntegrator.TransFields.UniqueTransRef);
                if (_transObject == null)
                    throw new Exception("Transaction not found.");

                // An ACH request against a card original is refused; TransType is switched to
                // "CreditSale" first, so the caller's state shows the original's kind.
                if ((Trans.isACH(transType)) && (_transObject.CreditCardData != null) &&
                    !string.IsNullOrEmpty(_transObject.CreditCardData.CardNumber)) {
                    easyIntegrator.TransFields.TransType = "CreditSale";
                    throw new Exception("Invalid Transaction. The Transaction Reference points to a Credit Transaction");
                }
                // A card request against a check original is refused only when the account type is
                // CHECKING or SAVINGS, compared in upper case; TransType becomes "ACHSale" before
                // the throw.
                if ((!Trans.isACH(transType)) && (_transObject.CheckData != null)) {
                    string accountType = "";
                    if (_transObject != null && _transObject.CheckData != null && !string.IsNullOrWhiteSpace(_transObject.CheckData.AccountType))
                        accountType = _transObject.CheckData.AccountType.ToUpper();
                    if (accountType.Equals("CHECKING") || accountType.Equals("SAVINGS")) {
                        easyIntegrator.TransFields.TransType = "ACHSale";
                        throw new Exception("Invalid Transaction. The Transaction Reference points to a Check Transaction");
                    }
                }

                populateAccountWithTrans(_transObject);

                _transDetails = new TransactionDetail();
                // Called before the string fields below are read and upper-cased.
                easyIntegrator.TransFields.validatestrings();
                _transDetails.Amount = easyIntegrator.TransFields.AmountTotal;
                _transDetails.AmountSpecified = true;
                _transDetails.Clerk = easyIntegrator.TransFields.Cashier.ToUpper();
                _transDetails.Invoice = easyIntegrator.TransFields.TransactionReference.ToUpper();
                _transDetails.OrderID = easyIntegrator.TransFields.Level2OrderNumber.ToUpper();
                // When there is no Level 2 order number, the invoice reference doubles as the
                // order ID.
                if (string.IsNullOrWhiteSpace(_transDetails.OrderID))
                    _transDetails.OrderID = easyIntegrator.TransFields.TransactionReference.ToUpper();
                _transDetails.Tax = easyIntegrator.TransFields.Level2Tax;
                // Tax is marked as specified only when it is non-zero, so a zero tax is not sent.
                _transDetails.TaxSpecified = _transDetails.Tax != 0M;
                _transDetails.PONum = easyIntegrator.TransFields.Level2CustomerCode.ToUpper();

                setComments(_transDetails, false);

                // A provisional value; populateResults replaces it with the authorized amount once
                // the response arrives.
                easyIntegrator.ResultsFields.AmountProcessed = easyIntegrator.TransFields.AmountTotal;

                _response = runQuickTransaction(_token, easyIntegrator.TransFields.UniqueTransRef, _transDetails);

                populateResults(_response);

                easyIntegrator.ResultsFields.TransactionType = transType;

                return _response.ResultCode.Equals("A");
            }
            finally {
            }
        }

        /// <summary>
        /// Toggles the failOver flag, logs the new value and rebuilds the tokens and client URL
        /// from the same fields, so two calls return to the starting endpoint. communicationFields
        /// must already be set by setConnectionParams.
        /// </summary>
        private void switchFailover() {
            easyIntegrator.Log.log("*** FailOver *** to " + (!communicationFields.failOver), Verbosity.Error);
            communicationFields.failOver = !communicationFields.failOver;
            setConnectionParams(communicationFields);
        }

        /// <summary>
        /// Deletes one stored payment method after the user confirms. The customer is loaded first
        /// with the master token, which also refreshes BillingName; a "no" answer returns false
        /// without calling the gateway. Sensitive fields are cleared on every exit, and
        /// ResultStatus always equals the return value.
        /// </summary>
        public bool DeletePayment(string custRef, string paymentID) {
            bool res;
            try {
                easyIntegrator.ResultsFields.Clear();
                CustomerRef = custRef;
                PaymentID = paymentID;

                // IsBlankOrTrueZero treats "0" like a blank, so a zero reference or ID is
                // rejected.
                if (StaticMethods.IsBlankOrTrueZero(CustomerRef))
                    throw new Exception("CustomerRef not set.");
                if (StaticMethods.IsBlankOrTrueZero(PaymentID))
                    throw new Exception("PaymentID not set.");

                CustomerObject = getCustomerObject(masterToken, CustomerRef);
                if (CustomerObject == null)
                    throw new Exception("Invalid CustomerRef " + CustomerRef + ".");

                bool result = false;
                // WPF dialogs need an STA thread, and the thread scope gives scoped container
                // registrations a lifetime tied to this thread. Join blocks the caller until the
                // dialog closes, after which the captured result is read.
                Thread t = new Thread(() => {
                    using (ThreadScopedLifestyle.BeginScope(IOC.Kernel.Container)) {
                        var f = IOC.Kernel.Container.GetInstance<ICipQuestion>();
                        f.SetParams(string.Format("Delete Payment {0}?", paymentID), "Confirm", System.Windows.Forms.MessageBoxIcon.Question, false);
                        f.ShowDialog();
                        result = f.DialogResult.Value;
                    }
                });
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                t.Join();

                if (result) {
                    easyIntegrator.ShowProcessingDialog();
                    // The deletion uses masterToken because payment methods live in the customer
                    // vault.
                    res = client.deleteCustomerPaymentMethod(masterToken, CustomerRef, PaymentID);
                } else {
                    res = result;
                }
            } catch (Exception ex) {
                easyIntegrator.ResultsFields.ResultMessage = ex.Message;
                MessageBus.Send(new ShowExceptionMessage { Message = ex.Message });
                easyIntegrator.ResultsFields.BillingName = "";
                PaymentID = "";
                res = false;
            }
            finally {
                easyIntegrator.TransFields.clearSensitiveFields();
            }
            easyIntegrator.ResultsFields.ResultStatus = res;

            return res;
        }

        /// <summary>
        /// Opens the add-card screen for a customer. Unless IsFake is set, the customer reference
        /// must be valid and the customer is loaded first, which the screen can then read through
        /// this object.
        /// </summary>
        public bool AddCreditPayment(string custRef) {
            bool res = false;
            try {
                CustomerRef = custRef;
                easyIntegrator.ResultsFields.Clear();
                if (!IsFake) {
                    if (StaticMethods.IsBlankOrTrueZero(CustomerRef))
                        throw new Exception("CustomerRef not set.");
                    CustomerObject = getCustomerObject(masterToken, CustomerRef);
                    if (CustomerObject == null)
                        throw new Exception("Invalid CustomerRef " + CustomerRef + ".");
                }

                Thread t = new Thread(() => {
                    using (ThreadScopedLifestyle.BeginScope(IOC.Kernel.Container)) {
                        // For "CreditSaveCard" the outcome is whatever ResultStatus the screen
                        // left behind; otherwise a null dialog result counts as false.
                        if (easyIntegrator.TransFields.TransType == "CreditSaveCard") {
                            ICipScreen frm = IOC.Kernel.Container.GetInstance<ICipScreen>();
                            frm.ShowDialog();
                            res = easyIntegrator.ResultsFields.ResultStatus;
                        }
                        else {
                            ICipScreen frm = IOC.Kernel.Container.GetInstance<ICipScreen>();
                            frm.ShowDialog();
                            res = (frm.DialogResult.HasValue) && (frm.DialogResult.Value);
                        }
                    }
                });
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                t.Join();
            } catch (Exception ex) {
                MessageBus.Send(new ShowException { Exception = ex });
                easyIntegrator.Log.log(String.Format("Exception in Customer.AddCreditPayment : {0}", ex.Message), Verbosity.Error);
                easyIntegrator.ResultsFields.BillingName = "";
                PaymentID = "";
                res = false;
            }
            finally {
                easyIntegrator.TransFields.clearSensitiveFields();
            }
            easyIntegrator.ResultsFields.ResultStatus = res;

            return res;
        }

        /// <summary>
        /// Lets the user change the expiry of a stored card, then writes it back to the vault. The
        /// payment must be a credit card with a number; the new expiry is returned in
        /// ResultsFields.AccountExpiryDate as MMyy, or empty when nothing was saved.
        /// </summary>
        public bool UpdateExpirationDate(string custRef, string paymentID) {
            bool res = false;
            DateTime cardExpirationDate = DateTime.MinValue;
            
            try {
                CustomerRef = custRef;
                PaymentID = paymentID;
                easyIntegrator.ResultsFields.Clear();
                if (StaticMethods.IsBlankOrTrueZero(CustomerRef))
                    throw new Exception("CustomerRef not set.");
                CustomerObject = getCustomerObject(masterToken, CustomerRef);
                if (CustomerObject == null)
                    throw new Exception("Invalid CustomerRef " + CustomerRef + ".");
                PaymentMethod paymentMethod = getPaymentMethod(CustomerObject.PaymentMethods, PaymentID);
                if (paymentMethod == null)
                    throw new Exception("Invalid PaymentID " + PaymentID + ".");
                if (!isCreditCard(paymentMethod) || string.IsNullOrWhiteSpace(paymentMethod.CardNumber))
                    throw new Exception("Not a Credit Card Payment.");

                ThreadGuard.RunSta(() => {
                    using (ThreadScopedLifestyle.BeginScope(IOC.Kernel.Container)) {
                        var dialog = IOC.Kernel.Container.GetInstance<ICipDialog>();
                        var frm = dialog.SetViewModel<IUpdateExpirationDateDialogViewModel>();
                        frm.PaymentName = paymentMethod.MethodName;
                        string[] formatExpirationDate = paymentMethod.CardExpiration.Split('-');
                        // The stored value has the form YYYY-MM..., so the dialog gets the first
                        // two characters of the month part followed by the last two digits of the
                        // year part, i.e. MMYY.
                        frm.ExpirationDate = formatExpirationDate[1].Substring(0, 2) + formatExpirationDate[0].Substring(2, 2);
                        res = (dialog.ShowDialog() == true);
                        if (res) {
                            string expirationDateFormatted = frm.ExpirationDate;
                            // The dialog value is read as MMYY and the year is prefixed with "20",
                            // then stored back as YYYY-MM.
                            int year = int.Parse("20" + expirationDateFormatted.Substring(2, 2));
                            int month = int.Parse(expirationDateFormatted.Substring(0, 2));
                            paymentMethod.CardExpiration = string.Format("{0:D4}-{1:D2}", year, month);
                        }
                    }
                });
                if (res) {
                    // updatePaymentMethod masks the first six digits of the card number before
                    // sending, so the vault never receives the full number from this path.
                    res = updatePaymentMethod(paymentMethod, false);
                    cardExpirationDate = DateTime.Parse(paymentMethod.CardExpiration);
                }
            }
            catch (Exception ex) {
                MessageBus.Send(new ShowException {Exception = ex});
                easyIntegrator.ResultsFields.BillingName = "";
                easyIntegrator.ResultsFields.ResultMessage = ex.Message;
                PaymentID = "";
                res = false;
            }
            finally {
                easyIntegrator.TransFields.clearSensitiveFields();
            }

            easyIntegrator.ResultsFields.ResultStatus = res;
            easyIntegrator.ResultsFields.AccountExpiryDate = cardExpirationDate == DateTime.MinValue ? string.Empty : cardExpirationDate.ToString("MMyy");

            return res;
        }

        /// <summary>
        /// Opens the add-check screen for an existing customer; checks need a billing first or last
        /// name, so a customer with neither is refused before the screen opens.
        /// </summary>
        public bool AddCheckPayment(string custRef) {
            bool res = false;
            try {
                CustomerRef = custRef;
                easyIntegrator.ResultsFields.Clear();
                if (StaticMethods.IsBlankOrTrueZero(CustomerRef))
                    throw new Exception("CustomerRef not set.");
                CustomerObject = getCustomerObject(masterToken, CustomerRef);
                if (CustomerObject == null)
                    throw new Exception("Invalid CustomerRef " + CustomerRef + ".");
                // Throws NullReferenceException when the loaded customer has no BillingAddress;
                // the catch below turns that into a false result.
                if (string.IsNullOrWhiteSpace(CustomerObject.BillingAddress.FirstName) &&
                    string.IsNullOrWhiteSpace(CustomerObject.BillingAddress.LastName))
                    throw new Exception("First or last name is required to process checks.");

                Thread t = new Thread(() => {
                    using (ThreadScopedLifestyle.BeginScope(IOC.Kernel.Container)) {
                        ICipScreen frm = IOC.Kernel.Container.GetInstance<ICipScreen>();
                        res = (frm.ShowDialog() == true);
                    }
                });
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                t.Join();
            } catch (Exception ex) {
                easyIntegrator.ResultsFields.BillingName = "";
                PaymentID = "";
                MessageBus.Send(new ShowException { Exception = ex });
                easyIntegrator.Log.log(String.Format("Exception in Customer.AddCheckPayment : {0}", ex.Message), Verbosity.Error);
                res = false;
            }
            finally {
                easyIntegrator.TransFields.clearSensitiveFields();
            }
            easyIntegrator.ResultsFields.ResultStatus = res;

            return res;
        }

        /// <summary>
        /// Makes the given method the default by setting its SecondarySort to "0" and pushing the
        /// change; a method already at "0" is skipped. Other methods keep their sort values here.
        /// The customer is reloaded by CustNum afterwards, even when nothing changed.
        /// </summary>
        public void setAsDefault(string paymentID) {
            foreach (PaymentMethod payment in CustomerObject.PaymentMethods.Where(payment => payment.MethodID.Equals(paymentID)).Where(payment => !payment.SecondarySort.Equals("0"))) {
                payment.SecondarySort = "0";
                paymentName = payment.MethodName;
                easyIntegrator.ResultsFields.BillingName = payment.MethodName;
                updatePaymentMethod(payment, false);
            }
            CustomerObject = getCustomerObject(CustomerObject.CustNum);
        }

        public bool UpdateCustomer(string custRef) {
            bool res = false;
            CustomerRef = custRef;

            if (!easyIntegrator.ConfigFields.inCustomerMode()) {
                easyIntegrator.ResultsFields.ResultStatus = true;
                return false;
            }

            try {
                easyIntegrator.ResultsFields.Clear();
                // The concatenation is blank only when both the last name and the company are
                // blank.
                if (string.IsNullOrWhiteSpace(customerFields.LastName + customerFields.Company))
                    throw new Exception("Company or last name must have a value.");

                // A non-blank reference must be numeric; blank is allowed and means "create".
                if (!string.IsNullOrWhiteSpace(custRef) && !StaticMethods.IsNumeric(custRef))
                    throw new Exception("Invalid customer reference.");

                if (StaticMethods.IsBlankOrTrueZero(CustomerRef)) {
                    CustomerObject = new CustomerObject();
                    address = new Address();
                    CustomerObject.BillingAddress = address;
                    // New customers start with Next set to today, Enabled false and a "Daily"
                    // schedule, so no recurring billing runs until it is enabled elsewhere.
                    CustomerObject.Next = DateTime.Now.ToString("yyyy-MM-dd");
                    CustomerObject.Enabled = false;
                    CustomerObject.PaymentMethods = _payments;
                    CustomerObject.Schedule = "Daily";
                    setCustomerFields();

                    // The reference returned by the vault becomes CustomerRef, so later calls on
                    // this object address the new customer.
                    CustomerRef = addCustomer(masterToken, CustomerObject);

                    return true;
                }
                quickUpdateCustomer(CustomerRef);
                CustomerObject = getCustomerObject(masterToken, CustomerRef);
                if (CustomerObject == null)
                    throw new Exception("Customer " + CustomerRef + " not found.");

                return true;
            } catch (Exception ex) {
                LastError = ex.Message;
                easyIntegrator.ResultsFields.ResultMessage = ex.Message;
                easyIntegrator.ResultsFields.BillingName = "";
                PaymentID = "";
                res = false;
                easyIntegrator.TransFields.clearSensitiveFields();
                MessageBus.Send(new ShowException { Exception = ex });
            }
            easyIntegrator.ResultsFields.ResultStatus = res;

            return res;
        }


        /// <summary>
        /// Opens the recurring payments screen for an existing customer and saves the whole
        /// customer back when the screen returns true. Recurring must be enabled in the
        /// configuration, and sensitive fields are cleared on every exit.
        /// </summary>
        public bool SchedulePayments(string custRef) {
            bool res = false;
            try {
                CustomerRef = custRef;
                easyIntegrator.ResultsFields.Clear();
                if (!easyIntegrator.ConfigFields.Recurring)
                    throw new Exception("Recurring Payments is not Enabled");

                if (StaticMethods.IsBlankOrTrueZero(CustomerRef))
                    throw new Exception("CustomerRef not set.");
                CustomerObject = getCustomerObject(masterToken, CustomerRef);
                if (CustomerObject == null)
                    throw new Exception("Invalid CustomerRef " + CustomerRef + ".");

                Thread t = new Thread(() => {
                    using (ThreadScopedLifestyle.BeginScope(IOC.Kernel.Container)) {
                        IRecurringPayments frm = IOC.Kernel.Container.GetInstance<IRecurringPayments>();
                        res = frm.ShowDialog().Value;
                    }
                });
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                t.Join();

                if (res) {
                    int i = 0;
                    while (i < CustomerObject.PaymentMethods.Count()) {
                        if (string.IsNullOrWhiteSpace(CustomerObject.PaymentMethods[i].CardNumber)) {
                        }
                        else {
                            // The first six characters of each stored card number are replaced
                            // with "XXXXXX" before the update, e.g. "1234567890123456" becomes
                            // "XXXXXX7890123456". Replace changes every occurrence of that
                            // six-character prefix in the string.
                            string defaultCardStart = new string(
                                CustomerObject.PaymentMethods[i].CardNumber.Take(6).ToArray());
                            CustomerObject.PaymentMethods[i].CardNumber =
                                CustomerObject.PaymentMethods[i].CardNumber.Replace(defaultCardStart,
                                                                                    "XXXXXX");
                        }
                        i++;
                    }
                    // updateCustomer sends the whole CustomerObject, payment methods included,
                    // which is why the card numbers were masked first.
                    client.updateCustomer(masterToken, custRef, CustomerObject);
                }
            } catch (Exception ex) {
                easyIntegrator.ResultsFields.BillingName = "";
                PaymentID = "";
                res = false;
                MessageBus.Send(new ShowException { Exception = ex });
            }
            finally {
                easyIntegrator.TransFields.clearSensitiveFields();
            }
            easyIntegrator.ResultsFields.ResultStatus = res;

            return res;
        }

        /// <summary>
        /// Deletes a vault customer after a confirmation that shows the company and name. A "no"
        /// answer leaves res false, and exceptions are logged, shown and returned as false.
        /// </summary>
        public bool DeleteCustomer(string custRef) {
            bool res = false;
            CustomerRef = custRef;
            try {
                easyIntegrator.ResultsFields.Clear();
                if (StaticMethods.IsBlankOrTrueZero(custRef))
                    throw new Exception("Invalid customer reference.");
                
                CustomerObject = getCustomerObject(masterToken, CustomerRef);

                // Throws NullReferenceException when the customer or its billing address is
                // missing; the catch reports that as the failure message.
                easyIntegrator.ResultsFields.BillingName = CustomerObject.BillingAddress.FirstName + " " +
                                                           CustomerObject.BillingAddress.LastName;
                string questionStr = "Delete " + CustomerObject.BillingAddress.Company + "   " +
                                     CustomerObject.BillingAddress.FirstName + " " +
                                     CustomerObject.BillingAddress.LastName + "?";
                bool result = false;
                Thread t = new Thread(() => {
                    using (ThreadScopedLifestyle.BeginScope(IOC.Kernel.Container)) {
                        var f = IOC.Kernel.Container.GetInstance<ICipQuestion>();
                        f.SetParams(questionStr, "Confirm", System.Windows.Forms.MessageBoxIcon.Question, false);
                        f.ShowDialog();
                        result = f.DialogResult.Value;
                    }
                });
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                t.Join();

                if (result) {
                    easyIntegrator.ShowProcessingDialog();
                    res = client.deleteCustomer(masterToken, CustomerRef);
                }
            } catch (Exception ex) {
                LastError = ex.Message;
                easyIntegrator.ResultsFields.ResultMessage = ex.Message;
                easyIntegrator.ResultsFields.BillingName = "";
                PaymentID = "";
                res = false;
                MessageBus.Send(new ShowException { Exception = ex });
                easyIntegrator.Log.log(String.Format("Exception in Customer.DeleteCustomer : {0}", ex.Message), Verbosity.Error);
            }
            finally {
                easyIntegrator.TransFields.clearSensitiveFields();
            }
            easyIntegrator.ResultsFields.ResultStatus = res;

            return res;
        }

        /// <summary>
        /// Fetches a named gateway report between two dates and returns it as text. The name
        /// defaults to "CreditCard: Sales by Date", and a name with no colon after its first
        /// character is prefixed, e.g. "Sales by Date" becomes "CreditCard: Sales by Date". The
        /// format defaults to "csv".
        /// </summary>
        public string Report(string startDate, string endDate, string reportName, string outputFormat) {
            try {
                easyIntegrator.ResultsFields.Clear();
                string report = reportName;
                if (string.IsNullOrWhiteSpace(report)) report = "CreditCard: Sales by Date";
                if (report.IndexOf(':') <= 0) report = "CreditCard: " + report;

                string format = outputFormat;
                if (string.IsNullOrWhiteSpace(format)) format = "csv";

                string ret = client.getTransactionReport(_token, startDate, endDate, report, format);
                // The report arrives Base64-encoded and is decoded as ASCII text.
                byte[] b = Convert.FromBase64String(ret);
                string result = Encoding.ASCII.GetString(b);
                easyIntegrator.ResultsFields.ResultStatus = true;
                return result;
            } catch (Exception ex) {
                easyIntegrator.Log.log(String.Format("Exception in Customer.Report : {0}", ex.Message), Verbosity.Error);
                LastError = ex.Message;
                easyIntegrator.ResultsFields.ResultStatus = false;
                // On failure the exception message is returned in place of the report, with the
                // lowercase gateway name swapped for another domain.
                return ex.Message.Replace("usaepay", "mivono.net");
            }
        }

        /// <summary>
        /// Sums sales minus credits over the last 30 days and returns true when the net exceeds
        /// 100. Both date bounds are strict (gt and lt), so transactions dated on the start day or
        /// today are not counted. Example: sales 150 and credits 30 give 120, so the result is
        /// true.
        /// </summary>
        public bool accountActive(IEasyIntegrator ei) {
            try {
                SearchParam[] search_params = new SearchParam[2];
                search_params[0] = new SearchParam { Field = "created", Type = "gt" };
                DateTime today = DateTime.Today;
                DateTime start = today.AddDays(-30);
                search_params[0].Value = start.ToString("yyyy-MM-dd");
                search_params[1] = new SearchParam { Field = "created", Type = "lt", Value = today.ToString("yyyy-MM-dd") };

                TransactionSearchResult res = client.searchTransactionsCount(_token, search_params, true, "0", "0", "");
                float amount = res.SalesAmount - res.CreditsAmount;
                ei.ResultsFeeFields.ResultMessage = "Sales: " + StaticMethods.FormatAsAmount(amount);

                return (amount > 100);
            } catch (Exception ex) {
                ei.ResultsFields.ResultMessage = ex.Message;
                MessageBus.Send(new ShowException { Exception = ex });
                easyIntegrator.Log.log(String.Format("Exception in Customer.accountActive : {0}", ex.Message), Verbosity.Error);
                return false;
            }
        }

        /// <summary>
        /// Reads a batch's totals into CloseBatchFields and ResultsFields. A blank or "0" batch
        /// number means the open batch, which is also closed; a specific batch number just returns
        /// true after the lookup. Ordinary exceptions return false, but failures inside the
        /// SoapHeaderException handler propagate to the caller.
        /// </summary>
        public bool getBatchStatus(IEasyIntegrator ei, string batchNumber) {
            BatchStatus client_status;
            bool res;
            try {
                client_status = client.getBatchStatus(_token, batchNumber);

                // The count adds sales and credits, e.g. "5" and "2" give 7, while the settled
                // amount subtracts credits from sales.
                ei.CloseBatchFields.CreditCount = StaticMethods.ParseInt(client_status.SalesCount) + StaticMethods.ParseInt(client_status.CreditsCount);
                ei.CloseBatchFields.CreditSettled = client_status.SalesAmount - client_status.CreditsAmount;
                ei.ResultsFields.BatchNumber = client_status.BatchRefNum + " - " + client_status.Sequence;
                ei.CloseBatchFields.CreditResultMessage = "Batch Number: " + ei.ResultsFields.BatchNumber;

                // The || short-circuits, so closeBatch runs only for the open batch and its result
                // becomes the return value.
                res = (!StaticMethods.IsBlankOrTrueZero(batchNumber)) || (client.closeBatch(_token, "0"));
            } catch (SoapHeaderException ex) {
                // This intentionally will throw another if not succesful
                try {
                    ei.Log.log(String.Format("SoapHeaderException in Customer.getBatchStatus : {0}", ex.Message), Verbosity.Error);
                    
                    // A header fault for a specific batch is rethrown, logged by the inner catch
                    // and passed on to the caller.
                    if (!StaticMethods.IsBlankOrTrueZero(batchNumber)) throw;
                    
                    SearchParam[] search_params = new SearchParam[1];
                    search_params[0] = new SearchParam { Field = "batchrefnum", Type = "gt", Value = "0" };
                    // Asks for the single newest batch with a refnum above 0, sorted descending,
                    // and retries with its refnum. That recursive call uses a specific number, so
                    // it does not close a batch.
                    BatchSearchResult batches = client.searchBatches(_token, search_params, true, "0", "1", "batchrefnum desc");
                    string lastBatch = batches.Batches[0].BatchRefNum;

                    if (!StaticMethods.IsBlankOrTrueZero(lastBatch))
                        res = getBatchStatus(ei, lastBatch);
                    else
                        throw new Exception("Batch NOT found");
                }
                catch (Exception ex1) {
                    ei.Log.log(String.Format("Exception in Customer.getBatchStatus : {0}", ex1.Message), Verbosity.Error);
                    throw;
                }
            }
            catch (Exception ex) {
                easyIntegrator.Log.log(String.Format("Exception in Customer.getBatchStatus : {0}", ex.Message), Verbosity.Error);
                res = false;
            }

            return res;
        }

        /// <summary>
        /// Collapses gateway AVS codes into single letters, e.g. "YYA" becomes "Y" and "NNC"
        /// becomes "I". Checks run top to bottom and the first match wins; null gives "" and
        /// unknown codes are returned unchanged.
        /// </summary>
        private static string mapAvsCode(string avsCode) {
            if (avsCode == null)
                return "";
            try {
                if (avsCode.Equals("YYY") || avsCode.Equals("Y") || avsCode.Equals("YYA") || avsCode.Equals("YYD"))
                    return "Y";
                if (avsCode.Equals("NYZ") || avsCode.Equals("Z"))
                    return "Z";
                if (avsCode.Equals("YNA") || avsCode.Equals("A") || avsCode.Equals("YNY"))
                    return "A";
                if (avsCode.Equals("NNN") || avsCode.Equals("N") || avsCode.Equals("NN"))
                    return "N";
                if (avsCode.Equals("YYX") || avsCode.Equals("X"))
                    return "X";
                if (avsCode.Equals("NYW") || avsCode.Equals("W"))
                    return "W";
                if (avsCode.Equals("XXW"))
                    return "S";
                if (avsCode.Equals("XXU"))
                    return "U";
                if (avsCode.Equals("XXR") || avsCode.Equals("R") || avsCode.Equals("U") || avsCode.Equals("E"))
                    return "R";
                if (avsCode.Equals("XXS") || avsCode.Equals("S"))
                    return "S";
                if (avsCode.Equals("XXE"))
                    return "E";
                if (avsCode.Equals("XXG") || avsCode.Equals("G") || avsCode.Equals("C") || avsCode.Equals("I"))
                    return "G";
                if (avsCode.Equals("YYG") || avsCode.Equals("B") || avsCode.Equals("M"))
                    return "B";
                if (avsCode.Equals("GGG") || avsCode.Equals("D"))
                    return "D";
                if (avsCode.Equals("YGG") || avsCode.Equals("P"))
                    return "P";
                if (avsCode.Equals("NNC"))
                    return "I";
            } catch (Exception) {
                return avsCode;
            }
            return avsCode;
        }

        /// <summary>
        /// Checks the flags set by runTransaction and stores the reason in LastError when it
        /// returns false. Gift transactions always pass. It also sets isCustomerTransaction, which
        /// later branches depend on.
        /// </summary>
        private bool validate() {
            LastError = "";
            try {
                if (isGift)
                    return true;

                int i = 0;
                // CustomerRef counts as a customer only when it parses to a positive integer, e.g.
                // "123" does; "abc" fails TryParse, leaves 0 and does not.
                if (StaticMethods.IsBlankOrTrueZero(CustomerRef) || isGift)
                    i = 0;
                else
                    Int32.TryParse(CustomerRef, out i);

                isCustomerTransaction = (i > 0);
                // Voids and tips need the reference of the original transaction, so a blank or "0"
                // reference fails for them.
                if (StaticMethods.IsBlankOrTrueZero(uniqueTransRef)) {
                    if (isVoid) {
                        LastError = "Voids require a unique transaction reference.";
                        return false;
                    }
                    if (isAddTip) {
                        LastError = "Add Tip requires a unique transaction reference.";
                        return false;
                    }
                }

                if (isCustomerTransaction) {
                    // Customer transactions charge a stored method, so any account data on the
                    // request is rejected.
                    if (!string.IsNullOrWhiteSpace(account)) {
                        LastError = "A customer transaction should NOT have credit card information.";
                        return false;
                    }
                }

                // Non-tip requests pass here; a tip passes only when no account data was supplied.
                if (!isAddTip) return true;
                if (string.IsNullOrWhiteSpace(easyIntegrator.TransFields.AccountData)) return true;
                LastError = "Add Tip doesn't require account information.";
                return false;
            } catch (Exception ex) {
                LastError = ex.Message;
                throw ex;
            }
        }

        /// <summary>
        /// Posts the XML body to /cip_process_card.cgi on the given host and returns the response
        /// body. The host is checked by validateUri first, and the request times out after 20
        /// seconds.
        /// </summary>
        private string getRequest(string url, string xml) {

            if (Trans.isGift(easyIntegrator.TransFields.TransType) ||
                ((easyIntegrator.TransFields.TransType == "Void") && easyIntegrator.TransFields.UniqueTransRef.StartsWith("G")))
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            else
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest sendRequest = null;
            HttpWebResponse myResponse = null;
            string result = null;
            try {
                validateUri(url, easyIntegrator.CommunicationFields.InTestMode);

                string theUrl = "https://" + url + "/cip_process_card.cgi";

                sendRequest = (HttpWebRequest)WebRequest.Create(theUrl);
                sendRequest.Method = "POST";
                // This ServicePointManager setting is process-wide, so certificate revocation
                // checking stays on for every later HTTPS call as well.
                ServicePointManager.CheckCertificateRevocationList = true;
                sendRequest.ContentType = "application/x-www-form-urlencoded";
                sendRequest.Timeout = 20000;
                // The XML body is sent as ASCII bytes under a form content type.
                byte[] data = Encoding.ASCII.GetBytes(xml);
                sendRequest.Credentials = CredentialCache.DefaultCredentials;
                using (Stream writeData = sendRequest.GetRequestStream()) {
                    writeData.Write(data, 0, data.Length);
                    writeData.Close();
                }
                myResponse = (HttpWebResponse)sendRequest.GetResponse();
                StreamReader reader = new StreamReader(sendRequest.GetResponse().GetResponseStream());
                result = reader.ReadToEnd();
                reader.Close();
            }
            finally {
                if (myResponse != null)
                    myResponse.GetResponseStream().Close();
            }

            return result;
        }

        /// <summary>
        /// Translates an XML transaction request into the gift server's own XML and sends it. Each
        /// transaction type gets its own action code; types without one send no action element. The
        /// raw server response is returned, or "" after an error is shown.
        /// </summary>
        public string processGift(XmlDocument param, string transType) {
            try {
                XmlElement xmlDoc = param.DocumentElement;

                XmlDocument doc = new XmlDocument();

                XmlNode docNode = doc.CreateNode(XmlNodeType.XmlDeclaration, "", "");
                doc.InsertBefore(docNode, doc.DocumentElement);

                XmlNode rootNode = doc.CreateNode(XmlNodeType.Element, "data", "");
                doc.AppendChild(rootNode);

                // From here xmlDoc is the Params element, and the amount, cashier and transaction
                // reference are read from its attributes.
                xmlDoc = StaticMethods.GetElement(xmlDoc, "Params");

                if (transType.Equals("GiftAddValue")) {
                    XmlNode actionNode = doc.CreateNode(XmlNodeType.Element, "action", "");
                    actionNode.InnerText = "2";
                    rootNode.AppendChild(actionNode);
                }
                else if (transType.Equals("GiftBalance")) {
                    XmlNode actionNode = doc.CreateNode(XmlNodeType.Element, "action", "");
                    actionNode.InnerText = "4";
                    rootNode.AppendChild(actionNode);
                }
                else if (transType.Equals("GiftRedeem")) {
                    XmlNode actionNode = doc.CreateNode(XmlNodeType.Element, "action", "");
                    actionNode.InnerText = "7";
                    rootNode.AppendChild(actionNode);
                }
                else if (transType.Equals("GiftVoid") || transType.Equals("Void")) {
                    XmlNode actionNode = doc.CreateNode(XmlNodeType.Element, "action", "");
                    actionNode.InnerText = "11";
                    rootNode.AppendChild(actionNode);
                    // A reference starting with "G" is a gift reference; the prefix is stripped
                    // before sending, e.g. "G12345" is sent as "12345". uniqueTransRef keeps the
                    // stripped value afterwards.
                    if (!string.IsNullOrWhiteSpace(uniqueTransRef) && (uniqueTransRef.StartsWith("G"))) {
                        uniqueTransRef = uniqueTransRef.Substring(1);
                        transType = "GiftVoid";
                        XmlNode utrefNode = doc.CreateNode(XmlNodeType.Element, "uniquetransref", "");
                        utrefNode.InnerText = uniqueTransRef;
                        rootNode.AppendChild(utrefNode);
                    }
                }
                XmlNode amountNode = doc.CreateNode(XmlNodeType.Element, "amount", "");
                amountNode.InnerText = xmlDoc.GetAttribute("AmountTotal");
                rootNode.AppendChild(amountNode);

                XmlNode merchantNumberNode = doc.CreateNode(XmlNodeType.Element, "merchantnumber", "");
                merchantNumberNode.InnerText = easyIntegrator.CommunicationFields.GiftServer;
                rootNode.AppendChild(merchantNumberNode);

                XmlNode cardNumberNode = doc.CreateNode(XmlNodeType.Element, "cardnumber", "");
                cardNumberNode.InnerText = easyIntegrator.TransFields.AccountData;
                rootNode.AppendChild(cardNumberNode);

                XmlNode mkey = doc.CreateNode(XmlNodeType.Element, "password", "");
                mkey.InnerText = easyIntegrator.CommunicationFields.GiftServerPassword;
                rootNode.AppendChild(mkey);

                XmlNode requestid = doc.CreateNode(XmlNodeType.Element, "requestid", "");
                // The current tick count gives each request a distinct ID.
                requestid.InnerText = DateTime.Now.Ticks + "";
                rootNode.AppendChild(requestid);

                XmlNode cashier = doc.CreateNode(XmlNodeType.Element, "cashier", "");
                cashier.InnerText = xmlDoc.GetAttribute("Cashier");
                rootNode.AppendChild(cashier);

                XmlNode transref = doc.CreateNode(XmlNodeType.Element, "transno", "");
                transref.InnerText = xmlDoc.GetAttribute("TransactionReference");
                rootNode.AppendChild(transref);

                XmlNode deviceid = doc.CreateNode(XmlNodeType.Element, "deviceid", "");
                deviceid.InnerText = "0";
                rootNode.AppendChild(deviceid);

                XmlNode batchid = doc.CreateNode(XmlNodeType.Element, "batchid", "");
                batchid.InnerText = "0";
                rootNode.AppendChild(batchid);

                XmlNode useCipServer = doc.CreateNode(XmlNodeType.Element, "cipserver", "");
                useCipServer.InnerText = "0";
                rootNode.AppendChild(useCipServer);

                string theResponse = null;
                try {
                    // The primary URL is tried twice. The third attempt flips giftFailOver so
                    // getGiftPrimaryURL returns the other server; if that also fails, the flag is
                    // flipped back and the error reaches the outer catch, which returns "".
                    theResponse = getRequest(easyIntegrator.CommunicationFields.getGiftPrimaryURL(), doc.OuterXml);
                } catch (Exception ex) {
                    try {
                        theResponse = getRequest(easyIntegrator.CommunicationFields.getGiftPrimaryURL(), doc.OuterXml);
                    } catch (Exception ex1) {
                        easyIntegrator.Log.log(String.Format("Exception in Customer.processGift retry : {0}", ex1.Message), Verbosity.Error);
                        try {
                            easyIntegrator.CommunicationFields.giftFailOver = !easyIntegrator.CommunicationFields.giftFailOver;
                            theResponse = getRequest(easyIntegrator.CommunicationFields.getGiftPrimaryURL(), doc.OuterXml);
                        } catch (Exception ex2) {
                            easyIntegrator.Log.log(String.Format("Exception in Customer.processGift failover : {0}", ex2.Message), Verbosity.Error);
                            easyIntegrator.CommunicationFields.giftFailOver = !easyIntegrator.CommunicationFields.giftFailOver;
                            throw;
                        }
                    }
                    // The first failure is logged only after a retry has succeeded.
                    easyIntegrator.Log.log(String.Format("Exception in Customer.processGift : {0}", ex.Message), Verbosity.Error);
                }

                return theResponse;
            } catch (Exception ex) {
                easyIntegrator.Log.log(String.Format("Exception in Customer.processGift : {0}", ex.Message), Verbosity.Error);
                MessageBus.Send(new ShowException { Exception = ex });
                return "";
            }
        }

        /// <summary>
        /// Lowercases the host and prefixes a dot so that a bare domain matches as well as its
        /// subdomains, then requires one of the listed domains. Contains is used, not EndsWith, so
        /// the domain may appear anywhere in the host.
        /// </summary>
        private void validateUri(string s, bool inTestMode) {
            string server = "." + s.ToLower();
            bool isOk = (server.Contains(".mivono.com") ||
                         server.Contains(".mivonotestserver.example") ||
                         server.Contains(".mivonogserver1.example") ||
                         server.Contains(".mivonogserver2.example"));

            if (!isOk)
                throw new Exception("Invalid gift server URL.");
        }

        private PaymentMethod getPaymentMethod(IEnumerable<PaymentMethod> payments, string methodID) {
            // Returns the first method whose MethodID equals methodID, or null when none does;
            // FirstOrDefault throws ArgumentNullException when payments is null.
            return payments.FirstOrDefault(payment => payment.MethodID.Equals(methodID));
        }

        /// <summary>
        /// Runs a small card authorization through CreditAuth with the given card details. The
        /// customer reference, amount, screen number and result-screen setting are swapped out for
        /// the call and restored in the finally block. The card fields, isPreAuth and BillingName
        /// written here are not restored.
        /// </summary>
        public bool preAuth(string acct, string expDate, string address, string zip, string cvv, string billingName) {
            bool b;
            string custRef = easyIntegrator.Customer.CustomerRef;
            // With CustomerRef blank the authorization is sent for the supplied card, not as a
            // customer transaction.
            easyIntegrator.Customer.CustomerRef = "";
            decimal total = easyIntegrator.TransFields.AmountTotal;
            int screen = easyIntegrator.ConfigFields.ScreenNumber;
            bool displayResult = easyIntegrator.ConfigFields.DisplayResultScreen;
            easyIntegrator.ConfigFields.ScreenNumber = 0;
            easyIntegrator.ConfigFields.DisplayResultScreen = false;

            try {
                // Account data and expiry are overwritten only when the swipe was not encrypted,
                // so encrypted swipe data stays in place.
                if (!easyIntegrator.TransFields.wasSwipeEncrypted) {
                    easyIntegrator.TransFields.AccountData = acct;
                    easyIntegrator.TransFields.AccountExpirationDate = expDate;
                }
                easyIntegrator.TransFields.BillingStreetAddress = address;
                easyIntegrator.TransFields.BillingZip = zip;
                easyIntegrator.TransFields.CVVNumber = cvv;
                easyIntegrator.TransFields.AmountTotal = 0.05M;
                easyIntegrator.TransFields.isPreAuth = true;
                easyIntegrator.ResultsFields.BillingName = billingName;
                b = easyIntegrator.CreditAuth();
            } finally {
                easyIntegrator.Customer.CustomerRef = custRef;
                easyIntegrator.ConfigFields.ScreenNumber = screen;
                easyIntegrator.ConfigFields.DisplayResultScreen = displayResult;
                easyIntegrator.TransFields.AmountTotal = total;
            }
            return b;

        }

        /// <summary>
        /// Copies a gateway response into ResultsFields. Approval means ResultCode "A"; declines
        /// only set ResultMessage to "error [GW:code]". Route is set in both cases.
        /// </summary>
        private void populateResults(TransactionResponse response) {
            bool isResponseApproved = easyIntegrator.ResultsFields.ResultStatus = response.ResultCode.Equals("A");

            decimal authAmount = Convert.ToDecimal(response.AuthAmount);
            // An approval with AuthAmount 0 reports the requested total; otherwise the authorized
            // amount is used, e.g. a partial approval of 40 on a 50 request reports 40.
            easyIntegrator.ResultsFields.AmountProcessed =
                (isResponseApproved) && (authAmount == 0M)
                    ? easyIntegrator.TransFields.AmountTotal
                    : Convert.ToDecimal(response.AuthAmount);

            easyIntegrator.ResultsFields.ResultStatus = isResponseApproved;
            easyIntegrator.ResultsFields.LocationID = easyIntegrator.ConfigFields.LocationId;
            if (isResponseApproved) {
                // Forces and tip captures may come back without an auth code, so the approval
                // number the caller supplied is reported instead.
                if ((easyIntegrator.TransFields.TransType.Equals("CreditForce") ||
                     easyIntegrator.TransFields.TransType.Equals("CreditAddTip")) &&
                    string.IsNullOrWhiteSpace(response.AuthCode))
                    response.AuthCode = easyIntegrator.TransFields.ApprovalNumber;
                // The approval number is cut to at most six characters and also becomes the result
                // message.
                easyIntegrator.ResultsFields.ApprovalNumberResult =
                    StaticMethods.TruncateIfPossible(response.AuthCode, 0, 6);
                easyIntegrator.ResultsFields.ResultMessage = easyIntegrator.ResultsFields.ApprovalNumberResult;
                easyIntegrator.ResultsFields.BatchNumber = response.BatchRefNum + " - " + response.BatchNum;
                easyIntegrator.ResultsFields.AVSResponseCode = mapAvsCode(response.AvsResultCode);
                easyIntegrator.ResultsFields.AVSResponseText =
                    ResultsFields.getAvsResponseText(
                        easyIntegrator.ResultsFields.AVSResponseCode);
                // When the lookup text equals the code itself, the code was not recognized, so the
                // gateway's own AVS text is used.
                if (easyIntegrator.ResultsFields.AVSResponseCode
                                  .Equals(easyIntegrator.ResultsFields.AVSResponseText))
                    easyIntegrator.ResultsFields.AVSResponseText = response.AvsResult;

                easyIntegrator.ResultsFields.CVVResponseCode = response.CardCodeResultCode;
                easyIntegrator.ResultsFields.CVVResponseText =
                    ResultsFields.getCvvResponseText(
                        easyIntegrator.ResultsFields.CVVResponseCode);
                // Same fallback for CVV: an unrecognized code keeps the gateway's text.
                if (easyIntegrator.ResultsFields.CVVResponseText
                                  .Equals(easyIntegrator.ResultsFields.CVVResponseCode))
                    easyIntegrator.ResultsFields.CVVResponseText = response.CardCodeResult;
                // Debit refnums get a "D" prefix, e.g. "12345" becomes "D12345", so later calls
                // can tell them apart.
                if (Trans.isDebit(easyIntegrator.TransFields.TransType))
                    easyIntegrator.ResultsFields.UniqueTransID = "D" + response.RefNum;
                else
                    easyIntegrator.ResultsFields.UniqueTransID = response.RefNum;
                // For encrypted swipes the hash is built from the masked account, because the raw
                // data is encrypted; otherwise it is built from the account data.
                easyIntegrator.ResultsFields.AccountHash =
                        Swipe.getHashedAccount(easyIntegrator.IsConfiguredAsEncryptedSwipe
                                                   ? easyIntegrator.ResultsFields.safeMaskedAccount
                                                   : easyIntegrator.TransFields.AccountData);
            }
            else {
                easyIntegrator.ResultsFields.ResultMessage = response.Error + " [GW:" + response.ErrorCode + "]";
            }
            easyIntegrator.ResultsFields.Route = RouteInformation.USAePay.ToString();
        }

        private string getAttribute(string field) {
            // XmlElement.GetAttribute returns "" for a missing attribute, so callers get an empty
            // string rather than null.
            return _param.GetAttribute(field);
        }

        private void setAttribute(string field, string value) {
            // Values are upper-cased before they are stored; a null value throws
            // NullReferenceException.
            string strValue = value.ToUpper();
            _param.SetAttribute(field, strValue);
        }

        private bool isAttributeSet(string field) {
            try {
                string val = _param.GetAttribute(field);
                // True only when the value begins with "T" in any case, e.g. "true" or "T"; "Yes"
                // and "1" count as false.
                return ((!string.IsNullOrWhiteSpace(val)) && (val.ToUpper().StartsWith("T")));
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Voids the transaction in UniqueTransRef using the amount and tip the caller loaded from
        /// the original. Success means code "A" or the error text "transaction already voided." in
        /// any case, so repeating a void still reports success. The outcome is also written to
        /// ResultStatus.
        /// </summary>
        private bool VoidTransaction(bool withRelease = true) {
            _transaction = new TransactionRequestObject {
                RefNum = getAttribute("UniqueTransRef")
            };
            _transaction.Command = withRelease ? "Void:Release" : "Void";

            _transDetails = new TransactionDetail {
                Amount = amount,
                AmountSpecified = true,
                Tip = amountTip,
                TipSpecified = (amountTip > 0)
            };
            setComments(_transDetails, true);

            _transaction.Details = _transDetails;

            _response = client.runTransaction(_token, _transaction);

            populateResults(_response);

            return easyIntegrator.ResultsFields.ResultStatus = _response.ResultCode.Equals("A")
                   || _response.Error.ToLower().Equals("transaction already voided.");
        }

        /// <summary>
        /// Stores a card with the gateway and returns its token, or null on any failure. Error
        /// messages starting with "11:" to "16:" are shown as invalid card data, "17:" as an
        /// expired card, and anything else as a general save failure; each is logged.
        /// </summary>
        public CreditCardToken saveCard(string expirationDate, string cardData, string cvvCode, string zipCode, string address) {
            CreditCardData card = new CreditCardData {
                AvsStreet = address,
                AvsZip = zipCode,
                CardExpiration = expirationDate,
                CardNumber = cardData,
                CardCode = cvvCode
            };
            try {
                return client.saveCard(_token, card);
            } catch (Exception ex) {
                if (ex.Message.StartsWith("11:") || ex.Message.StartsWith("12:") || ex.Message.StartsWith("13:") ||
                    ex.Message.StartsWith("14:") || ex.Message.StartsWith("15:") || ex.Message.StartsWith("16:")) {
                    MessageBus.Send(new ShowAlertMessage { Message = "Invalid card data entered. Please try again." });
                    easyIntegrator.Log.log("Invalid Card data entered. " + ex.Message, Verbosity.Error);
                }
                else if (ex.Message.StartsWith("17:")) {
                    MessageBus.Send(new ShowAlertMessage { Message = "Card has expired. Please try again with an unexpired card." });
                    easyIntegrator.Log.log("Card has expired. " + ex.Message, Verbosity.Error);
                }
                else {
                    MessageBus.Send(new ShowAlertMessage { Message = "Unable to save card. Please try again." + Environment.NewLine + "If problem persists please contact Technical Support." });
                    easyIntegrator.Log.log("Exception in Customer.saveCard. Save card functionality may not be supported. " + ex.Message, Verbosity.Error);
                }
            }
            return null;
        }

        /// <summary>
        /// Main entry point for XML transaction requests. It reads Params, sets the per-transaction
        /// flags, runs validate, then sends the request down one path: gift, void, tip capture,
        /// quick rerun, force capture, stored-customer payment, or keyed/swiped card or check. It
        /// returns a result Document as XML text; gift requests return the gift server's raw reply
        /// and failures return the bare exception message.
        /// </summary>
        public string runTransaction(XmlDocument docRequest) {
            billingName = "";
            paymentName = "";
            amount = 0M;
            amountTip = 0M;
            bool res;

            try {
                // All getAttribute calls below read this request's Params element until _param is
                // switched to the result element.
                node = StaticMethods.GetElement(docRequest.DocumentElement, "Document");
                _param = StaticMethods.GetElement(node, "Params");

                account = easyIntegrator.TransFields.AccountData;
                uniqueTransRef = getAttribute("UniqueTransRef");
                _transaction = new TransactionRequestObject();

                _transType = getAttribute("TransactionType");
                transName = Trans.getTransCaption(_transType);
                easyIntegrator.ResultsFields.TransactionType = _transType;
                // These comparisons are exact and case-sensitive; for example, "CreditReturn" with
                // reference "0" leaves isRefund false, because "0" counts as blank.
                isVoid = _transType.Equals("Void");
                isAddTip = _transType.Equals("CreditAddTip");
                isForce = (_transType.Equals("CreditForce") && !string.IsNullOrWhiteSpace(uniqueTransRef));
                isGift = Trans.isGift(_transType, uniqueTransRef);
                isRefund = _transType.Equals("CreditReturn") && (!StaticMethods.IsBlankOrTrueZero(uniqueTransRef));
                // The quick path needs a quickable type and a reference in the legacy format.
                isQuickTransaction = Trans.isQuickable(_transType) &&
                                     (!StaticMethods.IsBlankOrTrueZero(uniqueTransRef)) &&
                                     (StaticMethods.IsValidLegacyUniqueTransRef(uniqueTransRef));
                // validate also sets isCustomerTransaction, which the branches below rely on.
                if (!validate()) {
                    throw new Exception(LastError);
                }

                // Gift requests bypass the result XML and return the gift server's reply directly.
                if (isGift) return processGift(docRequest, _transType);
                
                if (isVoid) {
                    try {
                        // References that pass IsValidUniqueTransRef are refused with "Cannot
                        // Void"; only the remaining reference formats continue to the gateway.
                        if (StaticMethods.IsValidUniqueTransRef(uniqueTransRef)) {
                            easyIntegrator.ResultsFields.ResultStatus = false;
                            easyIntegrator.ResultsFields.ResultMessage = "Cannot Void";
                            return "Cannot Void";
                        }
                        _transObject = getTransaction(_token, uniqueTransRef);
                        // The void sends the original's amount and tip, not values from the
                        // request.
                        amount = _transObject.Details.Amount;
                        amountTip = _transObject.Details.Tip;
                        populateAccountWithTrans(_transObject);
                        billingName = _transObject.AccountHolder;
                        easyIntegrator.ResultsFields.UniqueTransID = uniqueTransRef;

                        // The original is fetched again to read its type, which decides whether
                        // the void also releases funds.
                        TransactionObject transObj = client.getTransaction(_token, uniqueTransRef);
                        var isCredit = (transObj.TransactionType.ToLower().Equals("credit"));


                        // Credit originals are voided without release; any other original first
                        // tries "Void:Release" and, if that neither approves nor reports already
                        // voided, falls back to a plain "Void".
                        res = VoidTransaction(!isCredit);

                        if (!res) {
                            easyIntegrator.Log.log("Void:Release failed through USAePay. Attempting to Void without release.", Verbosity.Error);
                            res = VoidTransaction(false);
                        }
                        if (res) easyIntegrator.ResultsFields.ResultMessage = "Transaction Voided";
                    } catch (Exception ex) {
                        easyIntegrator.ResultsFields.ResultStatus = false;
                        LastError = ex.Message;
                        easyIntegrator.ResultsFields.ResultMessage = ex.Message;
                    }
                }
                else if (isAddTip) {
                    // A tip is a capture on the original reference with the new total and tip from
                    // Params; the response then goes through populateResults.
                    try {
                        _transObject = getTransaction(_token, uniqueTransRef);
                        amount = StaticMethods.GetDecimalField(_param, "AmountTotal");
                        amountTip = StaticMethods.GetDecimalField(_param, "AmountTip");

                        _transaction = new TransactionRequestObject {
                            RefNum = getAttribute("UniqueTransRef"),
                            Command = "capture"
                        };
                        _transDetails = new TransactionDetail {
                            Amount = amount,
                            AmountSpecified = true,
                            Tip = amountTip,
                            TipSpecified = (amountTip > 0)
                        };

                        setComments(_transDetails, true);

                        _transaction.Details = _transDetails;
                        _response = client.runTransaction(_token, _transaction);

                        populateResults(_response);
                        res = (_response.ResultCode.Equals("A"));
                    } catch (Exception ex) {
                        LastError = ex.Message;
                        easyIntegrator.ResultsFields.ResultStatus = false;
                        easyIntegrator.ResultsFields.ResultMessage = ex.Message;
                    }
                }
                else if (isQuickTransaction)
                    res = QuickTransaction(_transType);
                else {
                    // Normal transaction - not void or tip
                    bool isDebit = false;
                    // A negative amount is rejected here; zero passes except for a force with a
                    // reference.
                    amount = StaticMethods.GetDecimalField(_param, "AmountTotal");
                    if (amount < 0M) throw new Exception(Errors.Invalid_amount);
                    amountTip = StaticMethods.GetDecimalField(_param, "AmountTip");

                    // A force with a reference captures an earlier auth-only for the new amount;
                    // the original must have the type "Auth Only", so capturing a sale raises an
                    // error.
                    if (isForce) {
                        if (amount <= 0M) throw new Exception(Errors.Invalid_amount);

                        _transObject = getTransaction(_token, uniqueTransRef);
                        if (!_transObject.TransactionType.Equals("Auth Only"))
                            throw new Exception("The transaction reference is a " + _transObject.TransactionType + ".");

                        populateAccountWithTrans(_transObject);
                        billingName = _transObject.AccountHolder;
                        _response = client.captureTransaction(_token, uniqueTransRef, Convert.ToDouble(amount));
                    }
                    else {
                        // Stored-customer path: the customer and its payment methods are loaded
                        // with the master token before a method is chosen.
                        if (isCustomerTransaction) {
                            CustomerObject = getCustomerObject(CustomerRef);
                            _payments = client.getCustomerPaymentMethods(masterToken, CustomerRef);

                            // With a result screen configured, the user picks the payment method;
                            // closing without a choice raises "Transaction canceled.". Without a
                            // screen, the PaymentID already set is used.
                            if ((easyIntegrator.ConfigFields.DisplayResultScreen) ||
                                (easyIntegrator.ConfigFields.DisplayResultScreenOnError)) {
                                PaymentMethod paymentMethod = null;
                                Thread t = new Thread(() => {
                                    using (ThreadScopedLifestyle.BeginScope(IOC.Kernel.Container)) {
                                        ICustomerTransaction frm = IOC.Kernel.Container.GetInstance<ICustomerTransaction>();
                                        frm.ShowDialog();
                                        paymentMethod = ((IView<ICustomerTransactionViewModel>)frm).ViewModel.CustomerTransactionModel.SelectedPaymentMethod;
                                    }
                                    
                                });
                                t.SetApartmentState(ApartmentState.STA);
                                t.Start();
                                t.Join();
                                if (paymentMethod == null) {
                                    throw new Exception("Transaction canceled.");
                                }
                                PaymentID = paymentMethod.MethodID;
                            }
                            _transDetails = new TransactionDetail {
                                Amount = amount,
                                AmountSpecified = true,
                                Clerk = getAttribute("Cashier"),
                                Invoice = getAttribute("TransactionReference"),
                                Tip = amountTip,
                                TipSpecified = (amountTip > 0)
                            };
                            setComments(_transDetails, true);
                            // Types missing from getCustomerTransaction's map are sent with an
                            // empty command.
                            _response = runCustomerTransaction(CustomerRef, new CustomerTransactionRequest { Details = _transDetails }, getCustomerTransaction(_transType), PaymentID);
                        }
                        else {
                            _transDetails = new TransactionDetail {
                                Amount = amount,
                                Clerk = getAttribute("Cashier"),
                                Invoice = getAttribute("TransactionReference"),
                                OrderID = getAttribute("OrderNumber")
                            };
                            // The account holder starts as the current BillingName; the ACH and
                            // swipe branches may replace it.
                            _transaction.AccountHolder = easyIntegrator.ResultsFields.BillingName;

                            _transDetails.Tax = StaticMethods.GetDecimalField(_param, "AmountTax");
                            _transDetails.TaxSpecified = (_transDetails.Tax != 0M);
                            if (string.IsNullOrWhiteSpace(_transDetails.OrderID))
                                _transDetails.OrderID = getAttribute("TransactionReference");
                            // AllowPartialAuth is always sent, so its value comes from the
                            // AllowPartialApprovals attribute starting with T.
                            _transDetails.AllowPartialAuthSpecified = true;
                            _transDetails.AllowPartialAuth = isAttributeSet("AllowPartialApprovals");
                            _transDetails.PONum =
                                getAttribute("CustomerCode");
                            _transDetails.Tip = amountTip;
                            _transDetails.TipSpecified = (amountTip > 0);

                            setComments(_transDetails, true);
                            _transaction.Details = _transDetails;

                            // ACH requests carry the account from TransFields plus routing, type,
                            // format, licence and check number from Params; the account holder
                            // comes from the BillingName attribute.
                            if (Trans.isACH(_transType)) {
                                checkData = new CheckData {
                                    Account = easyIntegrator.TransFields.AccountData
                                };
                                easyIntegrator.ResultsFields.safeMaskedAccount = StaticMethods.MaskAndTruncate(checkData.Account);
                                checkData.Routing = getAttribute("Routing");
                                checkData.AccountType = getAttribute("ACHType");
                                checkData.RecordType = getAttribute("ACHFormat");
                                checkData.DriversLicense = getAttribute("DriversLicense");
                                checkData.DriversLicenseState = getAttribute("DriversLicenseState");
                                checkData.CheckNumber = getAttribute("CheckNumber");

                                _transaction.AccountHolder = getAttribute("BillingName");
                                Address address = new Address { Phone = getAttribute("Phone") };
                                _transaction.BillingAddress = address;
                                _transaction.CheckData = checkData;
                            }
                            else {
                                // An expiry date in Params takes precedence over the one in
                                // TransFields.
                                string customerProvidedExpirationDate = getAttribute("AccountExpDate");
                                cc = new CreditCardData {
                                    AvsStreet = getAttribute("BillingStreetAddress"),
                                    AvsZip = getAttribute("BillingZip"),
                                    CardExpiration = 
                                        string.IsNullOrWhiteSpace(customerProvidedExpirationDate) 
                                            ? easyIntegrator.TransFields.AccountExpirationDate : customerProvidedExpirationDate
                                };

                                // For debit, the last 16 characters of PinPad are the KSN and the
                                // 16 before them the encrypted PIN block; DUKPT is KSN followed by
                                // PIN block. Example: with length 40, the KSN is characters 24–39
                                // and the PIN block 8–23. A PinPad shorter than 32 throws, and the
                                // outer catch returns that message.
                                if (Trans.isDebit(_transType)) {
                                    string pinPad = getAttribute("PinPad");
                                    int l = pinPad.Length;

                                    string ksn = pinPad.Substring(l - 16);
                                    string encPin = pinPad.Substring(3, l - 16 - 3);
                                    int idx = l - 32;
                                    encPin = pinPad.Substring(idx, 16);
                                    cc.DUKPT = ksn + encPin;
                                }

                                if (easyIntegrator.TransFields.wasSwipeEncrypted) {
                                    if (easyIntegrator.TransFields.hasNoMask)
                                        cc.CardNumber = "enc://" + account;
                                    else
                                        cc.MagStripe = "enc://" + account;
                                }
                                else {
                                    // processSwipe parses the raw data first, so the billing name
                                    // it finds can fill the account holder and BillingName when
                                    // those are empty.
                                    easyIntegrator.TransFields.processSwipe(easyIntegrator.TransFields.AccountData);
                                    billingName = (string.IsNullOrWhiteSpace(easyIntegrator.ResultsFields.BillingName)) ? easyIntegrator.TransFields.BillingName : easyIntegrator.ResultsFields.BillingName;
                                    if (string.IsNullOrWhiteSpace(_transaction.AccountHolder))
                                        _transaction.AccountHolder = billingName;
                                    if (string.IsNullOrWhiteSpace(easyIntegrator.ResultsFields.BillingName))
                                        easyIntegrator.ResultsFields.BillingName = billingName;
                                    // Data containing the track 2 start marker is sent as a
                                    // card-present magstripe; anything else is sent as a keyed
                                    // card number.
                                    if (easyIntegrator.TransFields.AccountData.IndexOf(Swipe.T2_START) >= 0) {
                                        cc.MagStripe = easyIntegrator.TransFields.AccountData;
                                        cc.CardPresent = true;
                                    }
                                    else {
                                        cc.CardNumber = account;
                                        cc.CardPresent = false;
                                    }
                                    cc.CardCode = getAttribute("CVVNumber");
                                }
                                _transaction.CreditCardData = cc;
                            }

                            var json = new JavaScriptSerializer().Serialize(_transaction.CreditCardData);
            
                            _transDetails.AmountSpecified = true;
                            _transaction.Details = _transDetails;

                            // Types are matched exactly. The ACH calls go straight to the client
                            // without the failover retry, and a force without a reference posts
                            // the approval number from Params.
                            if (_transType.Equals("CreditSale") || _transType.Equals("DebitSale"))
                                _response = runSale(_token, _transaction);
                            else if (_transType.Equals("CreditReturn"))
                                _response = runCredit(_token, _transaction);
                            else if (_transType.Equals("CreditAuth"))
                                _response = runAuthOnly(_token, _transaction);
                            else if (_transType.Equals("CreditForce")) {
                                _transaction.AuthCode = getAttribute("ApprovalNumber");
                                _response = postAuth(_token, _transaction);
                            }
                            else if (_transType.Equals("ACHSale"))
                                _response = client.runCheckSale(_token, _transaction);
                            else if (_transType.Equals("ACHReturn"))
                                _response = client.runCheckCredit(_token, _transaction);
                            else
                                throw new Exception("Invalid customer transaction: " + _transType + ".");

                            // The card type comes from the first six characters of
                            // safeMaskedAccount; a masked account shorter than six characters
                            // throws, and the outer catch handles it.
                            easyIntegrator.ResultsFields.AccountCardType =
                                Trans.isACH(_transType)
                                    ? "CK"
                                    : StaticMethods.CustomerCardType(CardTypeParser.GetCardType(easyIntegrator.ResultsFields.safeMaskedAccount.Substring(0, 6), true));
                        }
                    }

                    populateResults(_response);
                }

                // When no earlier step set an expiry, the one sent on the request is reported.
                if (_transaction?.CreditCardData != null) {
                    if (string.IsNullOrWhiteSpace(easyIntegrator.ResultsFields.AccountExpiryDate))
                        easyIntegrator.ResultsFields.AccountExpiryDate = _transaction.CreditCardData.CardExpiration;
                }

                // The result element is created fresh; from here _param points at its Params, so
                // getAttribute and setAttribute work on the result, not on the request.
                XmlDocument docResult = new XmlDocument();
                node = docResult.CreateElement("", "Document", "");
                node.SetAttribute("Result", easyIntegrator.ResultsFields.ResultMessage);
                _param = StaticMethods.GetElement(node, "Params");

                // setAttribute upper-cases values, while direct _param.SetAttribute calls store
                // them as they are.
                setAttribute(easyIntegrator.ResultsFields.ACCOUNT_CARD_TYPE, easyIntegrator.ResultsFields.AccountCardType);
                setAttribute(easyIntegrator.ResultsFields.ACCOUNT_EXPIRATION_DATE, easyIntegrator.ResultsFields.AccountExpiryDate);
                setAttribute(easyIntegrator.ResultsFields.ACCOUNT_DATA_TRUNCATED, easyIntegrator.ResultsFields.safeMaskedAccount);
                _param.SetAttribute(easyIntegrator.ResultsFields.AMOUNT_TOTAL, StaticMethods.FormatAsAmount(easyIntegrator.ResultsFields.AmountProcessed));
                _param.SetAttribute("AMEX_CHARGE_TYPE", "Needed?");
                _param.SetAttribute("AMOUNT_TIP", StaticMethods.FormatAsAmount(amountTip));
                setAttribute(easyIntegrator.ResultsFields.BILLING_NAME, billingName);
                _param.SetAttribute("CARD_TYPE_INDICATOR", "Not Done Yet");
                _param.SetAttribute("CARD_VERIFICATION_PRESENCE_IND", "Not done yet");
                setAttribute("CASHIER", getAttribute("Cashier"));
                _param.SetAttribute(easyIntegrator.ResultsFields.RESULT_MESSAGE, easyIntegrator.ResultsFields.ResultMessage);

                // _response is not reset per call, so this block writes whichever response is
                // stored on the object.
                if (_response != null) {
                    setAttribute(easyIntegrator.ResultsFields.APPROVAL_NUMBER, _response.AuthCode);
                    _param.SetAttribute(easyIntegrator.ResultsFields.AVS_RESPONSE_CODE, _response.AvsResultCode);
                    _param.SetAttribute("BATCH", _response.BatchNum);
                    _param.SetAttribute(easyIntegrator.ResultsFields.BATCH_NUMBER, _response.BatchNum);
                    _param.SetAttribute(easyIntegrator.ResultsFields.CVV_RESPONSE_CODE, _response.CardCodeResultCode);
                    _param.SetAttribute(easyIntegrator.ResultsFields.REQUEST_ID, _response.RefNum);
                }
                res = easyIntegrator.ResultsFields.ResultStatus;
                // RESULT_STATUS "0" is written only for success; failures leave the attribute out.
                if (res)
                    _param.SetAttribute(easyIntegrator.ResultsFields.RESULT_STATUS, "0");
                return node.OuterXml;
            } catch (Exception ex) {
                LastError = ex.Message;
                easyIntegrator.ResultsFields.ResultMessage = ex.Message;
                easyIntegrator.ResultsFields.ResultStatus = false;
                // Errors return the bare message, not a Document, so callers must handle both
                // shapes.
                return ex.Message;
            }
            finally {
                // Remove CC data
                if (_transaction != null && _transaction.CreditCardData != null) {
                    _transaction.CreditCardData.MagStripe = null;
                    _transaction.CreditCardData.CardNumber = null;
                }
            }
        }

        /// <summary>
        /// Charges a stored card token held in UniqueTransRef, using TransFields for the amount and
        /// request details. Failed checks return false with the message set through createError.
        /// After the charge the transaction is read back to report the card type, masked number and
        /// expiry; a failure there is only logged.
        /// </summary>
        public bool TokenTransaction(string transType) {
            if (!isValidAmount() ||
                !isValidUTID()) return false;

            // ACH types are refused here, since a token stands for a card.
            if (Trans.isACH(transType)) {
                createError("TokenTransaction", "Invalid Transaction. The Transaction Reference points to a Credit Transaction");
                return false;
            }

            try {
                _transaction = new TransactionRequestObject();

                cc = new CreditCardData {
                    CardNumber = easyIntegrator.TransFields.UniqueTransRef,
                    AvsStreet = easyIntegrator.TransFields.BillingStreetAddress,
                    AvsZip = easyIntegrator.TransFields.BillingZip
                };

                _transDetails = new TransactionDetail {
                    Amount = easyIntegrator.TransFields.AmountTotal,
                    AmountSpecified = true,
                    Clerk = easyIntegrator.TransFields.Cashier,
                    Invoice = easyIntegrator.TransFields.TransactionReference,
                    OrderID = easyIntegrator.TransFields.Level2OrderNumber,
                    Tax = easyIntegrator.TransFields.Level2Tax,
                    TaxSpecified = easyIntegrator.TransFields.Level2Tax != 0M,
                    AllowPartialAuthSpecified = true,
                    AllowPartialAuth = easyIntegrator.TransFields.AllowPartialApprovals,
                    PONum = easyIntegrator.TransFields.Level2CustomerCode,
                    Tip = easyIntegrator.TransFields.AmountTip,
                    TipSpecified = easyIntegrator.TransFields.AmountTip > 0
                };
                if (string.IsNullOrWhiteSpace(_transDetails.OrderID))
                    _transDetails.OrderID = easyIntegrator.TransFields.TransactionReference;

                _transaction.Details = _transDetails;
                _transaction.CreditCardData = cc;

                if (transType.Equals("CreditSale") || transType.Equals("DebitSale"))
                    _response = runSale(_token, _transaction);
                else if (transType.Equals("CreditReturn"))
                    _response = runCredit(_token, _transaction);
                else if (transType.Equals("CreditAuth"))
                    _response = runAuthOnly(_token, _transaction);

                populateResults(_response);

                try {
                    CreditCardData c = client.getTransaction(_token, _response.RefNum).CreditCardData;
                    easyIntegrator.ResultsFields.AccountCardType = CardTypeParser.ParseUsaEpayCardType(c.CardType);
                    easyIntegrator.ResultsFields.MaskedAccount = c.CardNumber;
                    // An expiry containing "XXXX" is hidden by the gateway, so the expiry from
                    // TransFields is reported instead.
                    easyIntegrator.ResultsFields.AccountExpiryDate = c.CardExpiration.Contains("XXXX")
                                                                         ? easyIntegrator.TransFields.AccountExpirationDate
                                                                         : c.CardExpiration;
                    easyIntegrator.ResultsFields.TokenSaved = true;
                } catch (Exception ex) {
                    easyIntegrator.Log.log(String.Format("Exception looking up card token : {0}", ex.Message), Verbosity.Error);
                }
                easyIntegrator.ResultsFields.AccountEntryMethod = "Token";
                easyIntegrator.ResultsFields.TransactionType = transType;

                return _response.ResultCode.Equals("A");
            } catch (Exception ex) {
                easyIntegrator.Log.log(String.Format("Exception in Customer.TokenTransaction : {0}", ex.Message), Verbosity.Error);
                easyIntegrator.ResultsFields.ResultMessage = "Error. Unable to complete transaction.";
                easyIntegrator.ResultsFields.ResultStatus = false;
                return false;
            }
        }

        /// <summary>
        /// Maps local type names to the gateway's customer transaction commands, e.g. "ACHSale"
        /// becomes "Check:Sale"; unknown types give "", which the public runCustomerTransaction
        /// treats as invalid.
        /// </summary>
        private string getCustomerTransaction(string transType) {
            switch (transType) {
            case "CreditSale":
                return "Sale";
            case "CreditReturn":
                return "Credit";
            case "CreditAuth":
                return "AuthOnly";
            case "ACHSale":
                return "Check:Sale";
            case "ACHReturn":
                return "Check:Credit";
            default:
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns true when LastError stays blank. A non-positive amount always fails; for
        /// "CreditAddTip" a reference is also required and account data is refused. Each later
        /// check overwrites the earlier message, so only the last failure is reported.
        /// </summary>
        private bool validateCustomerTransaction(string transType) {
            LastError = "";
            if (easyIntegrator.TransFields.AmountTotal <= 0M)
                LastError = "Invalid amount: " +
                            StaticMethods.FormatAsAmount(easyIntegrator.TransFields.AmountTotal) + ".";

            if (!"CreditAddTip".Equals(transType)) return string.IsNullOrWhiteSpace(LastError);

            if (string.IsNullOrWhiteSpace(easyIntegrator.TransFields.UniqueTransRef))
                LastError = "Add Tip requires a unique transaction reference.";

            if (!string.IsNullOrWhiteSpace(easyIntegrator.TransFields.AccountData))
                LastError = "Add Tip doesn't require account information.";

            return string.IsNullOrWhiteSpace(LastError);
        }

        /// <summary>
        /// Fills the masked account, type and expiry for the given stored method, then stores its
        /// name in paymentName. Check methods get the type "CK" and no expiry. A missing method
        /// makes isCreditCard throw, and that is only logged.
        /// </summary>
        private void populateResultsFromPayment(string paymentID) {
            try {
                PaymentMethod payment = getPaymentMethod(CustomerObject.PaymentMethods, paymentID);
                if (isCreditCard(payment) && !string.IsNullOrWhiteSpace(payment.CardNumber)) {
                    easyIntegrator.ResultsFields.safeMaskedAccount = payment.CardNumber;
                    easyIntegrator.ResultsFields.AccountCardType = StaticMethods.CustomerCardType(payment.CardType);
                    easyIntegrator.ResultsFields.AccountExpiryDate = payment.CardExpiration;
                }
                else if (isACH(payment) && !string.IsNullOrWhiteSpace(payment.Account)) {
                    easyIntegrator.ResultsFields.safeMaskedAccount = payment.Account;
                    easyIntegrator.ResultsFields.AccountCardType = "CK";
                }
                // The raw number or account copied above is masked in place here.
                easyIntegrator.ResultsFields.safeMaskedAccount = 
                    StaticMethods.MaskAccount(easyIntegrator.ResultsFields.safeMaskedAccount);
                paymentName = payment.MethodName;
            } catch (Exception ex) {
                easyIntegrator.Log.log(String.Format("Exception in Customer.populateResultsFromPayment : {0}", ex.Message), Verbosity.Error);
            }
        }

        /// <summary>
        /// Charges a stored payment method of the current customer. The customer is loaded with the
        /// master token and copied into customerFields. With no PaymentID, the user picks a method,
        /// or chooses a one-time payment, which runs a normal Transaction inside the dialog thread
        /// and returns its status. The result status is returned, and BillingName is set to the
        /// payment method's name.
        /// </summary>
        public bool runCustomerTransaction(string transType, IEasyIntegrator easyIntegrator) {
            if (!validateCustomerTransaction(transType))
                throw new Exception(LastError);

            CustomerObject = getCustomerObject(CustomerRef);
            getCustomerFields();

            PaymentMethod transactionPaymentMethod = null;
            TransactionResponse transactionResponse = null;
            WasOneTimeTransaction = false;

            if (StaticMethods.IsBlankOrTrueZero(PaymentID)) {
                Thread t = new Thread(() => {
                    using (ThreadScopedLifestyle.BeginScope(IOC.Kernel.Container)) {
                        ICustomerTransaction frm = IOC.Kernel.Container.GetInstance<ICustomerTransaction>();
                        frm.ShowDialog();
                        ICustomerTransactionViewModel vm = ((IView<ICustomerTransactionViewModel>)frm).ViewModel;
                        transactionPaymentMethod = vm.CustomerTransactionModel.SelectedPaymentMethod;
                        WasOneTimeTransaction = vm.CustomerTransactionModel.IsOneTimeTransaction;

                        if (WasOneTimeTransaction) {
                            MessageBus.Send(new CloseProgressWindow());
                            // A one-time payment clears CustomerRef, so the nested Transaction
                            // call runs as a plain card transaction.
                            easyIntegrator.Customer.CustomerRef = "";
                            easyIntegrator.Transaction(easyIntegrator.TransFields.TransType);
                        }
                    }
                });
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                t.Join();

                if (WasOneTimeTransaction)
                    return easyIntegrator.ResultsFields.ResultStatus;

                if (transactionPaymentMethod == null) {
                    throw new Exception("Transaction canceled by user.");
                }

                PaymentID = transactionPaymentMethod.MethodID;
                paymentName = transactionPaymentMethod.MethodName;
            }
            // When PaymentID was supplied by the caller, no method was picked and
            // transactionPaymentMethod stays null, but the check passes.
            if ((transactionPaymentMethod == null) && (StaticMethods.IsBlankOrTrueZero(PaymentID)))
                return false;

            string command = getCustomerTransaction(transType);
            if (string.IsNullOrWhiteSpace(command))
                throw new Exception("Invalid customer transaction: " + transType + ".");

            CustomerTransactionRequest transactionDetails = new CustomerTransactionRequest();
            TransactionDetail d = new TransactionDetail();

            transactionDetails.Details = d;
            d.Amount = easyIntegrator.TransFields.AmountTotal;
            d.AmountSpecified = true;
            d.Clerk = easyIntegrator.TransFields.Cashier.ToUpper();
            d.Invoice = easyIntegrator.TransFields.TransactionReference.ToUpper();
            d.Tip = easyIntegrator.TransFields.AmountTip;
            d.TipSpecified = (easyIntegrator.TransFields.AmountTip > 0);
            // Unlike setComments, these comments leave out the proxy version and device text.
            d.Comments = Environment.MachineName + " / DLL " + EIVersion.GetVersion(false);

            transactionResponse = runCustomerTransaction(CustomerRef, transactionDetails, command, PaymentID);
            populateResults(transactionResponse);

            easyIntegrator.ResultsFields.TransactionType = transType;
            easyIntegrator.ResultsFields.BillingName = paymentName;
            if (!WasOneTimeTransaction) 
                easyIntegrator.ResultsFields.AccountEntryMethod = "Token";
            return easyIntegrator.ResultsFields.ResultStatus;
        }

        /// <summary>
        /// Sends a customer transaction with the given command. Without multi-location the customer
        /// is charged in place; with it the customer is copied from the vault into the location
        /// account, charged there and the copy deleted. The method is chosen by PaymentID, and the
        /// results are filled from that method.
        /// </summary>
        public TransactionResponse runCustomerTransaction(string custRef, CustomerTransactionRequest transactionDetails, string command, string paymentID) {
            transactionDetails.Command = command;
            TransactionResponse resp;
            if (useMultiLocation) {
                // We need to use separate accounts
                // Get payment type
                PaymentMethod foundPayment = null;
                // Methods are matched by MethodID; if several match, the last one wins. Its
                // SecondarySort is what identifies the same method on the copy.
                foreach (PaymentMethod p in CustomerObject.PaymentMethods.Where(payment => payment.MethodID == paymentID)) {
                    foundPayment = p;
                    paymentName = p.MethodName;
                }

                if (foundPayment == null)
                    throw new Exception("PaymentID not found.");

                string ccNumber = string.Empty;
                string achAccount = string.Empty;
                string sortUsed = foundPayment.SecondarySort;
                if (isCreditCard(foundPayment))
                    ccNumber = foundPayment.CardNumber;
                if (isACH(foundPayment))
                    achAccount = foundPayment.Account;

                // Use master account to create customer in location account
                string newCust = client.copyCustomer(masterToken, CustomerRef, _token);
                try {
                    CustomerObject myC = getLocalCustomerObject(newCust);

                    string newPaymentMethod = string.Empty;
                    // On the copy the method with the same SecondarySort is used, e.g. the vault
                    // default "0" maps to the copy's "0". If several share a sort, the last one is
                    // used.
                    foreach (PaymentMethod payment in myC.PaymentMethods.Where(payment => payment.SecondarySort == sortUsed)) {
                        newPaymentMethod = payment.MethodID;
                    }
                    resp = client.runCustomerTransaction(_token, newCust, newPaymentMethod, transactionDetails);

                    populateResultsFromPayment(newPaymentMethod);
                } finally {
                    // Delete new record
                    client.deleteCustomer(_token, newCust);
                }
                // load default customer record.
                getCustomerObject(custRef);
            }
            else {
                // This path uses the CustomerRef field, not custRef, and fills the results from
                // the PaymentID field, not the paymentID parameter.
                resp = client.runCustomerTransaction(_token, CustomerRef, paymentID, transactionDetails);
                populateResultsFromPayment(PaymentID);
            }

            return resp;
        }

        /// <summary>
        /// Looks up the vault reference for a customer ID; any failure is logged and returns "".
        /// </summary>
        public string getCustomerRef(string custID) {
            try {
                return client.searchCustomerID(masterToken, custID);
            } catch (Exception ex) {
                easyIntegrator.Log.log(String.Format("Exception in Customer.getCustomerRef : {0}", ex.Message), Verbosity.Error);
                return string.Empty;
            }
        }

        /// <summary>
        /// Adds a payment method to the current customer and returns its new ID. Result fields are
        /// filled from the raw number first, including the account hash. The method is stored with
        /// SecondarySort "1", and setAsDefault then changes that to "0", so the new method always
        /// ends up as the default whatever makeDefault says.
        /// </summary>
        public string addCustomerPaymentMethod(PaymentMethod payment, bool makeDefault, bool verify) {
            paymentName = payment.MethodName;
            easyIntegrator.ResultsFields.BillingName = payment.MethodName;

            if (isCreditCard(payment) && !string.IsNullOrWhiteSpace(payment.CardNumber)) {
                easyIntegrator.ResultsFields.safeMaskedAccount = StaticMethods.MaskAccount(payment.CardNumber);
                easyIntegrator.ResultsFields.AccountHash = Swipe.getHashedAccount(payment.CardNumber);
                easyIntegrator.ResultsFields.AccountCardType =
                    StaticMethods.CustomerCardType(StaticMethods.GetNonXmlCardType(payment.CardNumber));
                easyIntegrator.ResultsFields.AccountExpiryDate = payment.CardExpiration;
            }
            else if (isACH(payment) && !string.IsNullOrWhiteSpace(payment.Account)) {
                easyIntegrator.ResultsFields.safeMaskedAccount = StaticMethods.MaskAndTruncate(payment.Account);
                easyIntegrator.ResultsFields.AccountHash = Swipe.getHashedAccount(payment.Account);
                easyIntegrator.ResultsFields.AccountCardType = "CK";
            }
            payment.SecondarySort = "1";
            var result = client.addCustomerPaymentMethod(masterToken, CustomerRef, payment, makeDefault, false);
            payment.MethodID = result;
            CustomerObject = getCustomerObject(CustomerRef);
            setAsDefault(result);
            return result;
        }

        /// <summary>
        /// Sends the twelve customerFields values as field/value pairs through a quick update with
        /// the master token, so only these fields change. The name check matches the one in
        /// setCustomerFields.
        /// </summary>
        private void quickUpdateCustomer(string custRef) {
            if (string.IsNullOrWhiteSpace(customerFields.LastName + customerFields.Company))
                throw new Exception("Company or last name must have a value.");

            List<FieldValue> fields = new List<FieldValue> {
                new FieldValue {Field = "CustomerID", Value = customerFields.CustomerID},
                new FieldValue {Field = "City", Value = customerFields.City},
                new FieldValue {Field = "Company", Value = customerFields.Company},
                new FieldValue {Field = "Country", Value = customerFields.Country},
                new FieldValue {Field = "Email", Value = customerFields.EMail},
                new FieldValue {Field = "FirstName", Value = customerFields.FirstName},
                new FieldValue {Field = "LastName", Value = customerFields.LastName},
                new FieldValue {Field = "Phone", Value = customerFields.Phone},
                new FieldValue {Field = "State", Value = customerFields.State},
                new FieldValue {Field = "Address", Value = customerFields.Address},
                new FieldValue {Field = "Address2", Value = customerFields.Address2},
                new FieldValue {Field = "Zip", Value = customerFields.Zip}
            };

            quickUpdate(fields, custRef);
        }

        public void quickUpdate(List<FieldValue> fields, string custRef) {
            client.quickUpdateCustomer(masterToken, custRef, fields.ToArray());
        }

        /// <summary>
        /// Copies customerFields into the current CustomerObject, which must already have a
        /// BillingAddress; customerFields' Address maps to Street.
        /// </summary>
        private void setCustomerFields() {
            if (string.IsNullOrWhiteSpace(customerFields.LastName + customerFields.Company))
                throw new Exception("Company or last name must have a value.");

            CustomerObject.CustomerID = customerFields.CustomerID;
            CustomerObject.BillingAddress.City = customerFields.City;
            CustomerObject.BillingAddress.Company = customerFields.Company;
            CustomerObject.BillingAddress.Country = customerFields.Country;
            CustomerObject.BillingAddress.Email = customerFields.EMail;
            CustomerObject.BillingAddress.FirstName = customerFields.FirstName;
            CustomerObject.BillingAddress.LastName = customerFields.LastName;
            CustomerObject.BillingAddress.Phone = customerFields.Phone;
            CustomerObject.BillingAddress.State = customerFields.State;
            CustomerObject.BillingAddress.Street = customerFields.Address;
            CustomerObject.BillingAddress.Street2 = customerFields.Address2;
            CustomerObject.BillingAddress.Zip = customerFields.Zip;
        }

        /// <summary>
        /// Reverse of setCustomerFields, plus ScheduledPayments from Enabled; needs a loaded
        /// customer with a billing address.
        /// </summary>
        private void getCustomerFields() {
            customerFields.CustomerID = CustomerObject.CustomerID;
            customerFields.City = CustomerObject.BillingAddress.City;
            customerFields.Company = CustomerObject.BillingAddress.Company;
            customerFields.Country = CustomerObject.BillingAddress.Country;
            customerFields.EMail = CustomerObject.BillingAddress.Email;
            customerFields.FirstName = CustomerObject.BillingAddress.FirstName;
            customerFields.LastName = CustomerObject.BillingAddress.LastName;
            customerFields.Phone = CustomerObject.BillingAddress.Phone;
            customerFields.State = CustomerObject.BillingAddress.State;
            customerFields.Address = CustomerObject.BillingAddress.Street;
            customerFields.Address2 = CustomerObject.BillingAddress.Street2;
            customerFields.Zip = CustomerObject.BillingAddress.Zip;
            customerFields.ScheduledPayments = CustomerObject.Enabled;
        }

        /// <summary>
        /// Strings of ten or more characters get their first six replaced, e.g. "1234567890"
        /// becomes "XXXXXX7890"; shorter or blank values are returned unchanged. An already masked
        /// number comes out the same.
        /// </summary>
        private static string maskFirst6(string s) {
            try {
                if (string.IsNullOrWhiteSpace(s))
                    return s;
                if (s.Length >= 10)
                    return "XXXXXX" + s.Substring(6);
            } catch {
                return StaticMethods.MaskAccount(s);
            }
            return s;
        }

        public bool updatePaymentMethod(PaymentMethod payment, bool verify) {

            // The caller's PaymentMethod is changed in place, so its card number stays masked
            // after the call.
            payment.CardNumber = maskFirst6(payment.CardNumber);
            return client.updateCustomerPaymentMethod(masterToken, payment, verify);
        }

        /// <summary>
        /// Deletes by ID for the current CustomerRef and reloads the customer only when the gateway
        /// reports success.
        /// </summary>
        public bool deletePaymentMethod(string methodID) {
            bool res = client.deleteCustomerPaymentMethod(masterToken, CustomerRef, methodID);
            if (res)
                CustomerObject = getCustomerObject(masterToken, CustomerRef);
            return res;
        }

        public CustomerObject getCustomerObject(string custRef) {
            return getCustomerObject(masterToken, custRef);
        }

        public CustomerObject getLocalCustomerObject(string custRef)
        {
            return getCustomerObject(_token, custRef);
        }

        /// <summary>
        /// Like UpdateCustomer, it creates or updates the vault customer from customerFields, then
        /// reloads it and registers this instance as easyIntegrator.Customer before opening the
        /// payments screen. The result is true once the screen closes, whatever it returned.
        /// </summary>
        public bool UpdatePayments(string customerRef) {
            CustomerRef = customerRef;
            if (!easyIntegrator.ConfigFields.inCustomerMode()) {
                easyIntegrator.ResultsFields.ResultStatus = true;
                return false;
            }
            bool res;
            try {
                easyIntegrator.ResultsFields.Clear();
                if (string.IsNullOrWhiteSpace(customerFields.LastName + customerFields.Company))
                    throw new Exception("Company or last name must have a value.");

                if (StaticMethods.IsBlankOrTrueZero(CustomerRef)) {
                    CustomerObject = new CustomerObject();
                    address = new Address();
                    CustomerObject.BillingAddress = address;
                    CustomerObject.Next = DateTime.Now.ToString("yyyy-MM-dd");
                    CustomerObject.Enabled = false;
                    CustomerObject.PaymentMethods = _payments;
                    CustomerObject.Schedule = "Daily";
                    setCustomerFields();

                    CustomerRef = addCustomer(masterToken, CustomerObject);

                    CustomerObject = getCustomerObject(masterToken, CustomerRef);
                    // The screen reads the customer through easyIntegrator.Customer, so this
                    // instance must be registered before the dialog opens.
                    easyIntegrator.Customer = this;
                } else {
                    quickUpdateCustomer(CustomerRef);
                    CustomerObject = getCustomerObject(masterToken, CustomerRef);
                    if (CustomerObject == null)
                        throw new Exception("Invalid CustomerRef " + CustomerRef + ".");
                    easyIntegrator.Customer = this;
                }

                Thread t = new Thread(() =>
                {
                    using (ThreadScopedLifestyle.BeginScope(IOC.Kernel.Container)) {
                        var frm = IOC.Kernel.Container.GetInstance<ICipScreen>();
                        frm.ShowDialog();
                    }
                });
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                t.Join();
                res = true;                
            } catch (Exception ex) {
                easyIntegrator.ResultsFields.BillingName = "";
                PaymentID = "";
                res = false;
                MessageBus.Send(new ShowException { Exception = ex });
                easyIntegrator.Log.log(String.Format("Exception in Customer.UpdatePayement : {0}", ex.Message), Verbosity.Error);
            }
            finally {
                easyIntegrator.TransFields.clearSensitiveFields();
            }
            easyIntegrator.ResultsFields.ResultStatus = res;

            return res;
        }

        /// <summary>
        /// Calls getAccountDetails with the token and, unless silent, shows the account's
        /// platforms, debit support and industry. A failure is logged and rethrown, so the method
        /// never returns false.
        /// </summary>
        private bool testThisToken(string name, UeSecurityToken token, bool silent) {
            try {
                AccountDetails details = client.getAccountDetails(token);
                string msg = name + Environment.NewLine;
                msg = msg + "Test Successful" + Environment.NewLine;
                msg = msg + "Credit Card Platform: " + details.CreditCardPlatform + Environment.NewLine;
                msg = msg + "Check Platform: " + details.CheckPlatform + Environment.NewLine;
                msg = msg + "Debit Card Support: " + (details.DebitCardSupport ? "Yes" : "No") + Environment.NewLine;
                msg = msg + "Industry: " + details.Industry + Environment.NewLine;
                if (!silent) {
                    MessageBus.Send(new ShowAlertMessage { Message = msg });
                }
                return true;
            } catch (Exception ex) {
                easyIntegrator.Log.log(String.Format("Exception in Customer.testThisToken : {0}", ex.Message), Verbosity.Error);
                throw;
            }
        }

        /// <summary>
        /// Tests the transaction account, then the master account when multi-location is on;
        /// exceptions are logged through the message bus and rethrown.
        /// </summary>
        public bool TestAccount(bool silent) {
            try {
                if (!testThisToken("Transaction Account", _token, silent))
                    return false;

                if (easyIntegrator.CommunicationFields.IsMultiLocation)
                    return testThisToken("Master Acccount", masterToken, silent);
                return true;
            } catch (Exception ex) {
                MessageBus.Send(new LogMessage { Text = String.Format("Exception in Customer.TestAccount : {0}", ex.Message) });
                throw;
            }
        }

        /// <summary>
        /// SHA-1 over the input's Encoding.Default bytes, written as 40 lowercase hex characters.
        /// Encoding.Default depends on the machine's code page on .NET Framework.
        /// </summary>
        private static string GenerateHash(string input) {
            SHA1 sh1 = SHA1.Create();
            byte[] data = sh1.ComputeHash(Encoding.Default.GetBytes(input));
            StringBuilder sb = new StringBuilder();
            foreach (byte t in data)
                sb.Append(t.ToString("x2"));
            return sb.ToString();
        }

        private UeSecurityToken getToken(string userName, string password) {
            try {
                hash = new UeHash();
                // The token's hash object is the same UeHash instance that is filled below, so
                // setting its fields after construction still affects this token.
                UeSecurityToken tok = new UeSecurityToken { SourceKey = Hatzfana.iHatzfen(userName), ClientIP = "127.0.0.1", PinHash = hash };
                hash.Type = "sha1";
                // A fresh GUID seed per token makes each pin hash different even for the same
                // credentials; the hash covers SourceKey, seed and password in that order.
                hash.Seed = Guid.NewGuid().ToString();
                string input = tok.SourceKey + hash.Seed + Hatzfana.iHatzfen(password);
                hash.HashValue = GenerateHash(input);
                return tok;
            } catch (Exception ex) {
                easyIntegrator.Log.log(String.Format("Exception in Customer.getToken : {0}", ex.Message), Verbosity.Error);
                // Returns null on failure, and gateway calls made with that token fail later.
                return null;
            }
        }

        /// <summary>
        /// Must run before any gateway call. It builds _token from the transaction account
        /// credentials, builds masterToken from the multi-location credentials or reuses _token,
        /// and points the client at getURL. switchFailover calls it again after flipping the flag.
        /// </summary>
        public void setConnectionParams(ICommunicationFields communicationFields) {
            this.communicationFields = communicationFields;
            _token = getToken(communicationFields.UserName, communicationFields.UserPassword);
            useMultiLocation = communicationFields.IsMultiLocation;

            masterToken = (useMultiLocation) ? getToken(communicationFields.MultiLocationUserName, communicationFields.MultiLocationPassword) : _token;

            client.Url = communicationFields.getURL();
        }

        /// <summary>
        /// Writes the failure into ResultsFields through createError, tagged as TokenTransaction.
        /// </summary>
        public bool isValidAmount()
        {
            if (easyIntegrator.TransFields.AmountTotal <= 0M)
            {
                createError("TokenTransaction", "Invalid amount");
                return false;
            }

            return true;
        }

        /// <summary>
        /// A blank reference fails, also reported through createError under the TokenTransaction
        /// tag.
        /// </summary>
        public bool isValidUTID()
        {
            if (string.IsNullOrWhiteSpace(easyIntegrator.TransFields.UniqueTransRef))
            {
                createError("TokenTransaction", "No Unique Transaction Reference found.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Logs the message with the method name ("Class" when null) and stores it as a failed
        /// result.
        /// </summary>
        public void createError(string fromMethod, string errorMsg)
        {
            string tempMethod = fromMethod ?? "Class";
            easyIntegrator.Log.log(String.Format("Exception in Customer.{0} : {1}", tempMethod, errorMsg), Verbosity.Error);
            easyIntegrator.ResultsFields.ResultMessage = errorMsg;
            easyIntegrator.ResultsFields.ResultStatus = false;
        }
    }
}
