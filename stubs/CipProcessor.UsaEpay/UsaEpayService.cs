// STAND-IN for the client of the UsaEpay payment gateway (the "MivoNo.net" processor), which Customer loads with
// CipHal.LoadService and which talks to an outside gateway that cannot be had here. It does the gateway's work on
// its own in-memory state, kept process-wide and per merchant account: customers with their payment methods, stored
// cards, transactions with reference numbers, and batches.
// The merchant accounts it knows are those of accounts.json beside it: source key, PIN, and the details that
// getAccountDetails answers. A token whose source key is not there, or whose PIN hash is not the SHA-1 of source key,
// seed and PIN, is refused with a SoapException.
// A card is approved when its number passes the Luhn check and its expiry date has not passed, else declined with
// an error; an unknown reference, customer or payment method is a SoapException, as the gateway answers.
// Reports and searches answer from the transactions held, their bodies base64 as the gateway sends them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Web.Services.Protocols;
using CipDevice.Interface;
using CipDevice.Interface.UsaEpay;

namespace CipProcessor.UsaEpay
{
    public class UsaEpayService : IUsaEpayService
    {
        private const string Sale = "Sale", Credit = "Credit", AuthOnly = "Auth Only", Check = "Check", CheckCredit = "Check Credit";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly object Sync = new object();
        private static readonly Random Random = new Random();
        private static long _lastNumber = 100000;
        private static readonly Dictionary<string, Account> Accounts = new JavaScriptSerializer()
            .Deserialize<List<Merchant>>(File.ReadAllText(Path.Combine(Path.GetDirectoryName(new Uri(typeof(UsaEpayService).Assembly.CodeBase).LocalPath), "accounts.json")))
            .ToDictionary(m => m.SourceKey, m => new Account { Merchant = m });

        private static readonly Dictionary<string, string> GatewayCardTypes = new Dictionary<string, string>
        {
            { "VI", "V" }, { "MC", "M" }, { "AX", "A" }, { "DS", "DS" }, { "JC", "J" }, { "DC", "DC" }
        };

        // Command of runCustomerTransaction: the transaction type on a card method, on a check method.
        private static readonly Dictionary<string, string[]> CustomerCommands = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Sale", new[] { Sale, Check } }, { "Credit", new[] { Credit, CheckCredit } }, { "AuthOnly", new[] { AuthOnly, null } },
            { "Check:Sale", new[] { null, Check } }, { "Check:Credit", new[] { null, CheckCredit } }
        };

        private static readonly Dictionary<string, Action<CustomerObject, string>> CustomerFields = new Dictionary<string, Action<CustomerObject, string>>(StringComparer.OrdinalIgnoreCase)
        {
            { "CustomerID", (c, v) => c.CustomerID = v }, { "FirstName", (c, v) => c.BillingAddress.FirstName = v },
            { "LastName", (c, v) => c.BillingAddress.LastName = v }, { "Company", (c, v) => c.BillingAddress.Company = v },
            { "Address", (c, v) => c.BillingAddress.Street = v }, { "Address2", (c, v) => c.BillingAddress.Street2 = v },
            { "City", (c, v) => c.BillingAddress.City = v }, { "State", (c, v) => c.BillingAddress.State = v },
            { "Zip", (c, v) => c.BillingAddress.Zip = v }, { "Country", (c, v) => c.BillingAddress.Country = v },
            { "Phone", (c, v) => c.BillingAddress.Phone = v }, { "Email", (c, v) => c.BillingAddress.Email = v }
        };

        // What getTransactionReport lists, by the report's name after its "CreditCard:" or "Check:".
        private static readonly Dictionary<string, Func<Txn, bool>> Reports = new Dictionary<string, Func<Txn, bool>>(StringComparer.OrdinalIgnoreCase)
        {
            { "Sales by Date", t => t.ResultCode == "A" && !t.Voided }, { "Declines by Date", t => t.ResultCode == "D" },
            { "Errors by Date", t => t.ResultCode == "E" }
        };

        private static readonly string[] ReportFields =
        {
            "datetime", "response.refnum", "transactiontype", "creditcarddata.cardtype", "creditcarddata.cardnumber", "checkdata.account",
            "details.amount", "response.result", "response.authcode", "response.error"
        };

        public string Url { get; set; }

        #region Transactions

        public TransactionResponse runSale(UeSecurityToken token, TransactionRequestObject request)
        {
            return Run(token, a => Charge(a, Sale, request));
        }

        public TransactionResponse runAuthOnly(UeSecurityToken token, TransactionRequestObject request)
        {
            return Run(token, a => Charge(a, AuthOnly, request));
        }

        public TransactionResponse runCredit(UeSecurityToken token, TransactionRequestObject request)
        {
            return Run(token, a => Charge(a, Credit, request));
        }

        public TransactionResponse runCheckSale(UeSecurityToken token, TransactionRequestObject request)
        {
            return Run(token, a => Charge(a, Check, request));
        }

        public TransactionResponse runCheckCredit(UeSecurityToken token, TransactionRequestObject request)
        {
            return Run(token, a => Charge(a, CheckCredit, request));
        }

        /// <summary>
        /// A sale whose authorisation was had elsewhere (a force): the request carries its AuthCode.
        /// </summary>
        public TransactionResponse postAuth(UeSecurityToken token, TransactionRequestObject request)
        {
            if (string.IsNullOrWhiteSpace(request.AuthCode)) throw Fault("Missing authorization code");
            return Run(token, a => Charge(a, Sale, request));
        }

        public TransactionResponse captureTransaction(UeSecurityToken token, string refNum, double amount)
        {
            return Run(token, a => Capture(a, Find(a, refNum), new TransactionDetail { Amount = (decimal)amount }));
        }

        /// <summary>
        /// Void, Void:Release and capture of an earlier transaction, as Customer sends them.
        /// </summary>
        public TransactionResponse runTransaction(UeSecurityToken token, TransactionRequestObject request)
        {
            return Run(token, a =>
            {
                Txn t = Find(a, request.RefNum);
                switch ((request.Command ?? "").ToLowerInvariant())
                {
                    // Void and void:release are treated alike here and only mark the transaction
                    // voided; at the gateway void:release also asks the issuer to release the held
                    // funds at once.
                    case "void":
                    case "void:release":
                        return Void(t);
                    case "capture":
                        return Capture(a, t, request.Details);
                    // Only void, void:release and capture are handled in this stub and any other
                    // command faults, whereas the gateway's runTransaction also runs sales,
                    // credits and refunds by command.
                    default:
                        throw Fault("Unsupported command: " + request.Command);
                }
            });
        }

        public TransactionResponse runQuickSale(UeSecurityToken token, string refNum, TransactionDetail details, bool authOnly)
        {
            return Run(token, a =>
            {
                Txn t = Find(a, refNum);
                return Charge(a, t.Check != null ? Check : authOnly ? AuthOnly : Sale, details, t.Card, t.Check, t.AccountHolder, t.CustNum);
            });
        }

        public TransactionResponse runQuickCredit(UeSecurityToken token, string refNum, TransactionDetail details)
        {
            return Run(token, a =>
            {
                Txn t = Find(a, refNum);
                return Charge(a, t.Check != null ? CheckCredit : Credit, details, t.Card, t.Check, t.AccountHolder, t.CustNum);
            });
        }

        public TransactionResponse runCustomerTransaction(UeSecurityToken token, string custNum, string paymentMethodID, CustomerTransactionRequest parameters)
        {
            return Run(token, a =>
            {
                Cust c = FindCustomer(a, custNum);
                Method m = FindMethod(c, paymentMethodID);
                string[] types;
                if (!CustomerCommands.TryGetValue(parameters.Command ?? "", out types)) throw Fault("Unsupported command: " + parameters.Command);
                string type = m.Card != null ? types[0] : types[1];
                if (type == null) throw Fault("Command " + parameters.Command + " does not fit payment method " + paymentMethodID);
                string holder = (c.Info.BillingAddress.FirstName + " " + c.Info.BillingAddress.LastName).Trim();
                return Charge(a, type, parameters.Details, m.Card, m.Check, holder, custNum);
            });
        }

        public TransactionObject getTransaction(UeSecurityToken token, string refNum)
        {
            return Run(token, a =>
            {
                Txn t = Find(a, refNum);
                return new TransactionObject
                {
                    TransactionType = t.Type,
                    AccountHolder = t.AccountHolder,
                    Details = Clone(t.Details),
                    CreditCardData = t.Card == null ? null : new CreditCardData
                    {
                        CardNumber = Mask(t.Card.Number), CardType = t.Card.Type, CardExpiration = t.Card.Expiry ?? "", AvsStreet = t.Card.Street, AvsZip = t.Card.Zip
                    },
                    CheckData = t.Check == null ? null : WithAccount(t.Check, Mask(t.Check.Account))
                };
            });
        }

        public CreditCardToken saveCard(UeSecurityToken token, CreditCardData creditCardData)
        {
            return Run(token, a =>
            {
                Card card = CardOf(a, creditCardData);
                string[] error = CardError(card);
                if (error != null) throw Fault(error[1] + ": " + error[0]);
                string cardRef = string.Join("-", Enumerable.Range(0, 4).Select(i => Guid.NewGuid().ToString("N").Substring(0, 4)));
                a.Tokens[cardRef] = card;
                return new CreditCardToken { CardRef = cardRef };
            });
        }

        #endregion

        #region Customers

        public string addCustomer(UeSecurityToken token, CustomerObject customer)
        {
            return Run(token, a =>
            {
                var c = new Cust { Info = Clone(customer) };
                c.Info.CustNum = Next();
                c.Info.BillingAddress = Clone(customer.BillingAddress) ?? new Address();
                c.Info.PaymentMethods = null;
                a.Customers[c.Info.CustNum] = c;
                foreach (PaymentMethod pm in customer.PaymentMethods ?? new PaymentMethod[0]) AddMethod(c, pm, false);
                return c.Info.CustNum;
            });
        }

        public bool updateCustomer(UeSecurityToken token, string custNum, CustomerObject customer)
        {
            return Run(token, a =>
            {
                Cust c = FindCustomer(a, custNum);
                c.Info = Clone(customer);
                c.Info.CustNum = custNum;
                c.Info.BillingAddress = Clone(customer.BillingAddress) ?? new Address();
                c.Info.PaymentMethods = null;
                foreach (PaymentMethod pm in customer.PaymentMethods ?? new PaymentMethod[0]) UpdateMethod(FindMethod(c, pm.MethodID), pm);
                return true;
            });
        }

        public bool quickUpdateCustomer(UeSecurityToken token, string custNum, FieldValue[] updateData)
        {
            return Run(token, a =>
            {
                Cust c = FindCustomer(a, custNum);
                foreach (FieldValue f in updateData)
                {
                    Action<CustomerObject, string> set;
                    if (!CustomerFields.TryGetValue(f.Field ?? "", out set)) throw Fault("Unknown customer field: " + f.Field);
                    set(c.Info, f.Value);
                }
                return true;
            });
        }

        public CustomerObject getCustomer(UeSecurityToken token, string custNum)
        {
            return Run(token, a =>
            {
                Cust c = FindCustomer(a, custNum);
                CustomerObject copy = Clone(c.Info);
                copy.BillingAddress = Clone(c.Info.BillingAddress);
                copy.PaymentMethods = MaskedMethods(c);
                return copy;
            });
        }

        public PaymentMethod[] getCustomerPaymentMethods(UeSecurityToken token, string custNum)
        {
            return Run(token, a => MaskedMethods(FindCustomer(a, custNum)));
        }

        public string searchCustomerID(UeSecurityToken token, string customerID)
        {
            return Run(token, a =>
            {
                Cust c = a.Customers.Values.FirstOrDefault(x => x.Info.CustomerID == customerID);
                if (c == null) throw Fault("No customer found with CustomerID " + customerID);
                return c.Info.CustNum;
            });
        }

        public bool deleteCustomer(UeSecurityToken token, string custNum)
        {
            return Run(token, a => a.Customers.Remove(FindCustomer(a, custNum).Info.CustNum));
        }

        /// <summary>
        /// Copies the customer with its payment methods into the account of newToken; answers its number there.
        /// </summary>
        public string copyCustomer(UeSecurityToken token, string custNum, UeSecurityToken newToken)
        {
            return Run(token, a =>
            {
                Cust c = FindCustomer(a, custNum);
                var copy = new Cust { Info = Clone(c.Info) };
                copy.Info.CustNum = Next();
                copy.Info.BillingAddress = Clone(c.Info.BillingAddress);
                copy.Methods.AddRange(c.Methods.Select(m => new Method { Info = Clone(m.Info), Card = m.Card, Check = m.Check }));
                copy.Methods.ForEach(m => m.Info.MethodID = Next());
                AccountOf(newToken).Customers[copy.Info.CustNum] = copy;
                return copy.Info.CustNum;
            });
        }

        public string addCustomerPaymentMethod(UeSecurityToken token, string custNum, PaymentMethod paymentMethod, bool makeDefault, bool verify)
        {
            // verify is ignored here, so the method is checked only by CardError in UpdateMethod;
            // with verify set, the gateway tests the card with an authorisation before saving it
            // and refuses it if that fails.
            return Run(token, a => AddMethod(FindCustomer(a, custNum), paymentMethod, makeDefault));
        }

        public bool updateCustomerPaymentMethod(UeSecurityToken token, PaymentMethod paymentMethod, bool verify)
        {
            // verify is ignored here as in addCustomerPaymentMethod.
            return Run(token, a =>
            {
                Cust c = a.Customers.Values.FirstOrDefault(x => x.Methods.Any(m => m.Info.MethodID == paymentMethod.MethodID));
                if (c == null) throw Fault("Payment method not found: " + paymentMethod.MethodID);
                Method m = FindMethod(c, paymentMethod.MethodID);
                UpdateMethod(m, paymentMethod);
                if (!string.IsNullOrWhiteSpace(paymentMethod.SecondarySort)) SetSort(c, m, paymentMethod.SecondarySort);
                return true;
            });
        }

        public bool deleteCustomerPaymentMethod(UeSecurityToken token, string custNum, string paymentMethodID)
        {
            return Run(token, a =>
            {
                Cust c = FindCustomer(a, custNum);
                return c.Methods.Remove(FindMethod(c, paymentMethodID));
            });
        }

        #endregion

        #region Batches, searches and reports

        public BatchStatus getBatchStatus(UeSecurityToken token, string batchRefNum)
        {
            return Run(token, a =>
            {
                Batch b = FindBatch(a, batchRefNum);
                List<Txn> done = a.Transactions.Where(t => t.Batch == b && t.Card != null && Counts(t)).ToList();
                return new BatchStatus
                {
                    BatchRefNum = b.RefNum,
                    Sequence = b.Sequence.ToString(Inv),
                    SalesCount = done.Count(t => !IsCredit(t)).ToString(Inv),
                    SalesAmount = done.Where(t => !IsCredit(t)).Sum(t => t.Details.Amount),
                    CreditsCount = done.Count(IsCredit).ToString(Inv),
                    CreditsAmount = done.Where(IsCredit).Sum(t => t.Details.Amount)
                };
            });
        }

        public bool closeBatch(UeSecurityToken token, string batchRefNum)
        {
            return Run(token, a =>
            {
                Batch b = FindBatch(a, batchRefNum);
                if (b.Closed) throw Fault("Batch " + b.RefNum + " is already closed");
                a.Batches.Add(new Batch { RefNum = Next(), Sequence = b.Sequence + 1 });
                return b.Closed = true;
            });
        }

        public BatchSearchResult searchBatches(UeSecurityToken token, SearchParam[] search, bool matchAll, string start, string limit, string sort)
        {
            return Run(token, a => new BatchSearchResult
            {
                Batches = Search(a.Batches, BatchField, search, matchAll, start, limit, sort)
                    .Select(b => new BatchStatus { BatchRefNum = b.RefNum, Sequence = b.Sequence.ToString(Inv) }).ToArray()
            });
        }

        public TransactionSearchResult searchTransactionsCount(UeSecurityToken token, SearchParam[] search, bool matchAll, string start, string limit, string sort)
        {
            return Run(token, a =>
            {
                List<Txn> done = Search(a.Transactions, TxnField, search, matchAll, start, limit, sort).Where(Counts).ToList();
                // Only the sales and credit amounts are set in this stub; the gateway's result
                // also reports counts of the matching transactions.
                return new TransactionSearchResult
                {
                    SalesAmount = (float)done.Where(t => !IsCredit(t)).Sum(t => t.Details.Amount),
                    CreditsAmount = (float)done.Where(IsCredit).Sum(t => t.Details.Amount)
                };
            });
        }

        /// <summary>
        /// The matching transactions from the offset start as base64 CSV; "" past the end.
        /// </summary>
        public string searchTransactionsCustom(UeSecurityToken token, SearchParam[] search, bool matchAll, string start, string limit, string[] fieldList, string format, string sort)
        {
            return Run(token, a =>
            {
                List<Txn> found = Search(a.Transactions, TxnField, search, matchAll, start, limit, sort);
                return found.Count == 0 ? "" : Table(found, fieldList, format);
            });
        }

        /// <summary>
        /// A report ("CreditCard: Sales by Date", "Check: Declines by Date", ...) of the days from startDate to endDate.
        /// </summary>
        public string getTransactionReport(UeSecurityToken token, string startDate, string endDate, string report, string format)
        {
            return Run(token, a =>
            {
                string[] parts = (report ?? "").Split(new[] { ':' }, 2);
                Func<Txn, bool> filter;
                bool? checks = parts[0].Trim().Equals("Check", StringComparison.OrdinalIgnoreCase) ? true
                    : parts[0].Trim().Equals("CreditCard", StringComparison.OrdinalIgnoreCase) ? (bool?)false : null;
                if (parts.Length < 2 || checks == null || !Reports.TryGetValue(parts[1].Trim(), out filter)) throw Fault("Unknown report: " + report);
                DateTime from = Date(startDate), to = Date(endDate);
                return Table(a.Transactions.Where(t => (t.Check != null) == checks && filter(t) && t.Created.Date >= from && t.Created.Date <= to),
                             ReportFields, format);
            });
        }

        public AccountDetails getAccountDetails(UeSecurityToken token)
        {
            return Run(token, a => new AccountDetails
            {
                CreditCardPlatform = a.Merchant.CreditCardPlatform, CheckPlatform = a.Merchant.CheckPlatform,
                DebitCardSupport = a.Merchant.DebitCardSupport, Industry = a.Merchant.Industry
            });
        }

        #endregion

        #region State

        private sealed class Merchant : AccountDetails
        {
            public string SourceKey { get; set; }
            public string Pin { get; set; }
        }

        private sealed class Account
        {
            public Merchant Merchant;
            public readonly Dictionary<string, Cust> Customers = new Dictionary<string, Cust>();
            public readonly List<Txn> Transactions = new List<Txn>();
            public readonly Dictionary<string, Card> Tokens = new Dictionary<string, Card>();
            public readonly List<Batch> Batches = new List<Batch> { new Batch { RefNum = Next(), Sequence = 1 } };
        }

        private sealed class Card
        {
            public string Number, Expiry, Type, Code, Street, Zip;
        }

        private sealed class Cust
        {
            public CustomerObject Info;
            public readonly List<Method> Methods = new List<Method>();
        }

        private sealed class Method
        {
            public PaymentMethod Info;
            public Card Card;
            public CheckData Check;
        }

        private sealed class Batch
        {
            public string RefNum;
            public int Sequence;
            public bool Closed;
        }

        private sealed class Txn
        {
            public string RefNum, Type, CustNum, AccountHolder, ResultCode, AuthCode, Error, ErrorCode, AvsCode, CvvCode;
            public TransactionDetail Details;
            public Card Card;
            public CheckData Check;
            public Batch Batch;
            public DateTime Created;
            public bool Voided;
        }

        private static T Run<T>(UeSecurityToken token, Func<Account, T> work)
        {
            lock (Sync) return work(AccountOf(token));
        }

        private static Account AccountOf(UeSecurityToken token)
        {
            Account a;
            if (token == null || !Accounts.TryGetValue(token.SourceKey ?? "", out a)) throw Fault("Specified source key not found.");
            UeHash pin = token.PinHash ?? new UeHash();
            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] hash = sha1.ComputeHash(Encoding.Default.GetBytes(token.SourceKey + pin.Seed + a.Merchant.Pin));
                if (!string.Equals(pin.HashValue, string.Concat(hash.Select(b => b.ToString("x2"))), StringComparison.OrdinalIgnoreCase))
                    throw Fault("Invalid PIN hash.");
            }
            return a;
        }

        private static string Next()
        {
            return (++_lastNumber).ToString(Inv);
        }

        private static SoapException Fault(string message)
        {
            return new SoapException(message, SoapException.ClientFaultCode);
        }

        private static T Clone<T>(T o) where T : class
        {
            return o == null ? null : (T)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, null);
        }

        private static Txn Find(Account a, string refNum)
        {
            Txn t = a.Transactions.FirstOrDefault(x => x.RefNum == refNum);
            if (t == null) throw Fault("Unable to find transaction " + refNum);
            return t;
        }

        private static Cust FindCustomer(Account a, string custNum)
        {
            Cust c;
            if (!a.Customers.TryGetValue(custNum ?? "", out c)) throw Fault("Unable to find customer " + custNum);
            return c;
        }

        private static Method FindMethod(Cust c, string methodID)
        {
            Method m = c.Methods.FirstOrDefault(x => x.Info.MethodID == methodID);
            if (m == null) throw Fault("Payment method not found: " + methodID);
            return m;
        }

        /// <summary>
        /// The batch of that reference number; "0" is the open batch (the last: closing a batch opens the next).
        /// </summary>
        private static Batch FindBatch(Account a, string batchRefNum)
        {
            Batch b = StaticMethods.IsBlankOrTrueZero(batchRefNum) ? a.Batches.Last() : a.Batches.FirstOrDefault(x => x.RefNum == batchRefNum);
            if (b == null) throw Fault("Unable to find batch " + batchRefNum);
            return b;
        }

        #endregion

        #region Rules

        /// <summary>
        /// The card of the request: a stored card when CardNumber is a CardRef of saveCard, else the keyed number or
        /// the number of the track 2 in MagStripe, with the expiry as MMYY.
        /// </summary>
        private static Card CardOf(Account a, CreditCardData cc)
        {
            if (cc == null) return null;
            Card saved;
            if (cc.CardNumber != null && a.Tokens.TryGetValue(cc.CardNumber, out saved))
                return new Card { Number = saved.Number, Expiry = saved.Expiry, Type = saved.Type, Code = saved.Code, Street = cc.AvsStreet, Zip = cc.AvsZip };
            string number = cc.CardNumber ?? "", expiry = cc.CardExpiration;
            string track = cc.MagStripe ?? "";
            int t2 = track.IndexOf(';'), sep = track.IndexOf('=', Math.Max(t2, 0));
            if (string.IsNullOrEmpty(number) && t2 >= 0 && sep > t2)
            {
                number = track.Substring(t2 + 1, sep - t2 - 1);
                if (string.IsNullOrWhiteSpace(expiry) && track.Length >= sep + 5) expiry = StaticMethods.SwitchExpDate(track.Substring(sep + 1, 4));
            }
            return NewCard(number, Expiry(expiry), cc.CardCode, cc.AvsStreet, cc.AvsZip);
        }

        private static Card NewCard(string number, string expiry, string code, string street, string zip)
        {
            string type;
            GatewayCardTypes.TryGetValue(StaticMethods.GetNonXmlCardType(number), out type);
            return new Card { Number = number, Expiry = expiry, Type = type ?? "", Code = code, Street = street, Zip = zip };
        }

        /// <summary>
        /// An expiry date as MMYY from MMYY, MM/YY, MMYYYY or yyyy-MM; null when it is none of them.
        /// </summary>
        private static string Expiry(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 7 && s[4] == '-') return s.Substring(5, 2) + s.Substring(2, 2);
            string digits = new string(s.Where(char.IsDigit).ToArray());
            if (digits.Length == 6) digits = digits.Substring(0, 2) + digits.Substring(4, 2);
            return digits.Length == 4 ? digits : null;
        }

        /// <summary>
        /// Why the card is refused (text and the gateway's error code), or null when it passes.
        /// </summary>
        private static string[] CardError(Card card)
        {
            string n = card.Number;
            if (!StaticMethods.IsNumeric(n) || n.Length > 19 || !StaticMethods.IsASuspectedAccount(n))
                return new[] { "Invalid Card Number", "11" };
            int month = card.Expiry == null ? 0 : StaticMethods.ParseInt(card.Expiry.Substring(0, 2));
            if (month < 1 || month > 12) return new[] { "Invalid Expiration Date", "15" };
            DateTime end = new DateTime(2000 + StaticMethods.ParseInt(card.Expiry.Substring(2, 2)), month, 1).AddMonths(1);
            return end <= DateTime.Today ? new[] { "Card Expired", "17" } : null;
        }

        private static TransactionResponse Charge(Account a, string type, TransactionRequestObject r)
        {
            return Charge(a, type, r.Details, CardOf(a, r.CreditCardData), r.CheckData, r.AccountHolder, null, r.AuthCode);
        }

        /// <summary>
        /// Records a new transaction of the card or check: approved, or declined with the card's error.
        /// </summary>
        private static TransactionResponse Charge(Account a, string type, TransactionDetail details, Card card, CheckData check, string holder, string custNum, string authCode = null)
        {
            bool isCheck = type.StartsWith(Check);
            string[] error = details == null || details.Amount <= 0M ? new[] { "Amount must be greater than zero", "24" }
                : isCheck ? (check == null || !StaticMethods.IsNumeric(check.Account) ? new[] { "Invalid checking account number", "37" } : null)
                : card == null ? new[] { "Invalid Card Number", "10" } : CardError(card);
            // The auth code is a random six-digit number unless the force supplies one, and it
            // stays empty on a decline; at the gateway the approval and its code come from the
            // card issuer.
            var t = new Txn
            {
                RefNum = Next(), Type = type, Details = Clone(details) ?? new TransactionDetail(), Card = isCheck ? null : card, Check = isCheck ? Clone(check) : null,
                AccountHolder = holder ?? "", CustNum = custNum, ResultCode = error == null ? "A" : "D", Error = error?[0] ?? "", ErrorCode = error?[1] ?? "",
                AuthCode = error == null ? authCode ?? Random.Next(100000, 1000000).ToString(Inv) : "", AvsCode = "", CvvCode = "", Batch = a.Batches.Last(), Created = DateTime.Now
            };
            a.Transactions.Add(t);
            if (error == null && t.Card != null)
            {
                // AVS and card-code results here only reflect whether street, zip and code were
                // sent, never whether they match; the gateway reports the issuer's comparison with
                // its own records.
                bool street = !string.IsNullOrWhiteSpace(card.Street), zip = !string.IsNullOrWhiteSpace(card.Zip);
                t.AvsCode = street && zip ? "YYY" : zip ? "NYZ" : street ? "YNA" : "";
                t.CvvCode = string.IsNullOrWhiteSpace(card.Code) ? "" : "M";
            }
            return Respond(t);
        }

        private static TransactionResponse Respond(Txn t)
        {
            return new TransactionResponse
            {
                ResultCode = t.ResultCode, Error = t.Error, ErrorCode = t.ErrorCode, RefNum = t.RefNum, AuthCode = t.AuthCode,
                AuthAmount = t.ResultCode == "A" ? (double)t.Details.Amount : 0, BatchNum = t.Batch.Sequence.ToString(Inv), BatchRefNum = t.Batch.RefNum,
                AvsResultCode = t.AvsCode, AvsResult = "", CardCodeResultCode = t.CvvCode, CardCodeResult = ""
            };
        }

        private static TransactionResponse Refuse(Txn t, string error, string code)
        {
            return new TransactionResponse
            {
                ResultCode = "E", Error = error, ErrorCode = code, RefNum = t.RefNum, AuthCode = "", BatchNum = "", BatchRefNum = "", AvsResultCode = "", CardCodeResultCode = ""
            };
        }

        private static TransactionResponse Void(Txn t)
        {
            if (t.Voided) return Refuse(t, "Transaction already voided.", "20");
            if (t.ResultCode != "A") return Refuse(t, "Transaction was not approved", "21");
            if (t.Batch.Closed && Counts(t)) return Refuse(t, "Transaction has settled and cannot be voided", "22");
            t.Voided = true;
            return Respond(t);
        }

        /// <summary>
        /// Captures an authorisation, or adjusts a sale not yet settled (a tip), to the amount of the details.
        /// </summary>
        private static TransactionResponse Capture(Account a, Txn t, TransactionDetail details)
        {
            if (t.Card == null || (t.Type != AuthOnly && t.Type != Sale)) return Refuse(t, "Only a card sale or authorization can be captured", "23");
            if (t.Voided || t.ResultCode != "A") return Refuse(t, "Transaction was voided or not approved", "21");
            if (t.Batch.Closed && Counts(t)) return Refuse(t, "Transaction has settled", "22");
            if (details != null && details.Amount > 0M) t.Details.Amount = details.Amount;
            if (details != null && details.TipSpecified) t.Details.Tip = details.Tip;
            if (t.Type == AuthOnly) t.Type = Sale;
            t.Batch = a.Batches.Last();
            return Respond(t);
        }

        /// <summary>
        /// Whether the transaction moves money: approved, not voided, and not an authorisation still to capture.
        /// </summary>
        private static bool Counts(Txn t)
        {
            return t.ResultCode == "A" && !t.Voided && t.Type != AuthOnly;
        }

        private static bool IsCredit(Txn t)
        {
            return t.Type.EndsWith(Credit);
        }

        private static string Mask(string s)
        {
            return string.IsNullOrEmpty(s) || s.Length <= 4 ? s : new string('X', s.Length - 4) + s.Substring(s.Length - 4);
        }

        private static CheckData WithAccount(CheckData check, string account)
        {
            CheckData copy = Clone(check);
            copy.Account = account;
            return copy;
        }

        private static PaymentMethod[] MaskedMethods(Cust c)
        {
            return c.Methods.Select(m =>
            {
                PaymentMethod pm = Clone(m.Info);
                pm.CardNumber = m.Card == null ? null : Mask(m.Card.Number);
                pm.Account = m.Check == null ? null : Mask(m.Check.Account);
                return pm;
            }).ToArray();
        }

        private static string AddMethod(Cust c, PaymentMethod pm, bool makeDefault)
        {
            var m = new Method { Info = Clone(pm) };
            m.Info.MethodID = Next();
            if (string.IsNullOrWhiteSpace(m.Info.MethodType)) m.Info.MethodType = string.IsNullOrWhiteSpace(pm.CardNumber) ? "check" : "cc";
            UpdateMethod(m, pm);
            c.Methods.Add(m);
            SetSort(c, m, makeDefault || c.Methods.Count == 1 ? "0"
                : string.IsNullOrWhiteSpace(pm.SecondarySort) ? c.Methods.Count.ToString(Inv) : pm.SecondarySort);
            return m.Info.MethodID;
        }

        /// <summary>
        /// Takes the name, the expiry and an account or card number that is not masked.
        /// </summary>
        private static void UpdateMethod(Method m, PaymentMethod pm)
        {
            if (pm.MethodName != null) m.Info.MethodName = pm.MethodName;
            if (m.Info.MethodType == "cc")
            {
                Card card = Clone(m.Card) ?? new Card();
                if (!string.IsNullOrWhiteSpace(pm.CardNumber) && !pm.CardNumber.Contains("X")) card = NewCard(pm.CardNumber, card.Expiry, null, null, null);
                if (!string.IsNullOrWhiteSpace(pm.CardExpiration)) card.Expiry = Expiry(pm.CardExpiration);
                string[] error = CardError(card);
                if (error != null) throw Fault(error[1] + ": " + error[0]);
                m.Card = card;
                m.Info.CardType = card.Type;
                m.Info.CardExpiration = "20" + card.Expiry.Substring(2, 2) + "-" + card.Expiry.Substring(0, 2);
            }
            else if (!string.IsNullOrWhiteSpace(pm.Account) && !pm.Account.Contains("X"))
                m.Check = new CheckData { Account = pm.Account };
        }

        /// <summary>
        /// Sorts the method; made the default (sort 0), it moves the earlier default behind the others.
        /// </summary>
        private static void SetSort(Cust c, Method m, string sort)
        {
            if (sort == "0")
                foreach (Method other in c.Methods.Where(x => x != m && x.Info.SecondarySort == "0"))
                    other.Info.SecondarySort = (c.Methods.Max(x => StaticMethods.ParseInt(x.Info.SecondarySort)) + 1).ToString(Inv);
            m.Info.SecondarySort = sort;
        }

        private static DateTime Date(string s)
        {
            DateTime d;
            if (!DateTime.TryParse(s, Inv, DateTimeStyles.None, out d)) throw Fault("Invalid date: " + s);
            return d.Date;
        }

        private static string TxnField(Txn t, string field)
        {
            switch ((field ?? "").Trim().ToLowerInvariant())
            {
                case "created":
                case "datetime": return t.Created.ToString("yyyy-MM-dd HH:mm:ss", Inv);
                case "transactiontype": return t.Type;
                case "details.amount": return t.Details.Amount.FormatAsAmount();
                case "details.clerk": return t.Details.Clerk ?? "";
                case "details.invoice": return t.Details.Invoice ?? "";
                case "creditcarddata.cardtype": return t.Card == null ? "" : t.Card.Type;
                case "creditcarddata.cardnumber": return t.Card == null ? "" : Mask(t.Card.Number);
                case "checkdata.account": return t.Check == null ? "" : Mask(t.Check.Account);
                case "checkdata.checknumber": return t.Check == null ? "" : t.Check.CheckNumber ?? "";
                case "checkdata.recordtype": return t.Check == null ? "" : t.Check.RecordType ?? "";
                case "response.resultcode": return t.ResultCode;
                case "response.result": return t.ResultCode == "A" ? "Approved" : t.ResultCode == "D" ? "Declined" : "Error";
                case "response.authcode": return t.AuthCode;
                case "response.refnum": return t.RefNum;
                case "response.batchnum": return t.Batch.Sequence.ToString(Inv);
                case "response.batchrefnum": return t.Batch.RefNum;
                case "response.custnum": return t.CustNum ?? "";
                case "response.error": return t.Error;
                case "response.statuscode": return Status(t).Substring(0, 1);
                case "response.status": return Status(t);
                default: return null;
            }
        }

        private static string Status(Txn t)
        {
            return t.Voided ? "Voided" : t.ResultCode != "A" ? "Error" : t.Type == AuthOnly ? "Authorized" : t.Batch.Closed ? "Settled" : "Pending";
        }

        private static string BatchField(Batch b, string field)
        {
            switch ((field ?? "").Trim().ToLowerInvariant())
            {
                case "batchrefnum": return b.RefNum;
                case "sequence": return b.Sequence.ToString(Inv);
                default: return null;
            }
        }

        /// <summary>
        /// The items that match all (or any) of the search, sorted ("field" or "field desc"), from start, at most limit (0: all).
        /// </summary>
        private static List<T> Search<T>(IEnumerable<T> items, Func<T, string, string> field, SearchParam[] search, bool matchAll, string start, string limit, string sort)
        {
            search = search ?? new SearchParam[0];
            IEnumerable<T> found = items.Where(i => search.Length == 0 || (matchAll ? search.All(p => Matches(field(i, p.Field), p)) : search.Any(p => Matches(field(i, p.Field), p))));
            if (!string.IsNullOrWhiteSpace(sort))
            {
                string[] parts = sort.Trim().Split(' ');
                var order = Comparer<string>.Create(Compare);
                found = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase)
                    ? found.OrderByDescending(i => field(i, parts[0]), order) : found.OrderBy(i => field(i, parts[0]), order);
            }
            found = found.Skip(StaticMethods.ParseInt(start));
            int most = StaticMethods.ParseInt(limit);
            return (most > 0 ? found.Take(most) : found).ToList();
        }

        private static bool Matches(string value, SearchParam p)
        {
            if (value == null) throw Fault("Unknown search field: " + p.Field);
            int c = Compare(value, p.Value);
            switch ((p.Type ?? "").ToLowerInvariant())
            {
                case "eq": return c == 0;
                case "gt": return c > 0;
                case "gte": return c >= 0;
                case "lt": return c < 0;
                case "lte": return c <= 0;
                default: throw Fault("Unknown search type: " + p.Type);
            }
        }

        /// <summary>
        /// Compares as numbers, else as dates, else as text.
        /// </summary>
        private static int Compare(string x, string y)
        {
            decimal m, n;
            DateTime d, e;
            if (decimal.TryParse(x, NumberStyles.Number, Inv, out m) && decimal.TryParse(y, NumberStyles.Number, Inv, out n)) return m.CompareTo(n);
            if (DateTime.TryParse(x, Inv, DateTimeStyles.None, out d) && DateTime.TryParse(y, Inv, DateTimeStyles.None, out e)) return d.CompareTo(e);
            return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The fields of the transactions as CSV, its first line naming the fields; base64.
        /// </summary>
        private static string Table(IEnumerable<Txn> found, string[] fields, string format)
        {
            // Only CSV is produced in this stub; the gateway also answers in tab-separated and XML
            // form.
            if (!string.IsNullOrWhiteSpace(format) && !format.Equals("csv", StringComparison.OrdinalIgnoreCase)) throw Fault("Unsupported format: " + format);
            Func<string, string> cell = v => v.Contains(",") || v.Contains("\"") ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
            var text = new StringBuilder(string.Join(",", fields) + "\n");
            foreach (Txn t in found)
                text.Append(string.Join(",", fields.Select(x => cell(TxnField(t, x) ?? throw Fault("Unknown field: " + x)))) + "\n");
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(text.ToString()));
        }

        #endregion
    }
}
