/*
 * Drives Customer against a gateway-backed EasyIntegrator. It adds, finds, updates and deletes
 * customers and their stored cards and checks, and charges a stored payment through Transaction.
 * It also covers a multi-location account and the steps that ask the user first. UserAnswers
 * answers every dialog: ShowDialog runs an optional action, as the user would, and then returns a
 * fixed answer. Tests install it through the Views factories before calling. Each test gets a new
 * integrator and a new Guid customer id, so customers made by other tests do not interfere.
 */
using System;
using System.IO;
using System.Linq;
using CipDevice.Interface.UsaEpay;
using CipDevice.Interface;
using CipEiServerWpf.Interfaces;
using Xunit;

namespace HardwareLibrary.Tests
{
    /// <summary>
    /// A view that answers as its user would: runs what the user does there, then closes with the answer.
    /// </summary>
    internal sealed class UserAnswers : IEnterPassword, ICipQuestion, ICipScreen, IRecurringPayments, ICipDialog, IUpdateExpirationDateDialogViewModel,
                                        ICustomerTransaction, IView<ICustomerTransactionViewModel>, ICustomerTransactionViewModel
    {
        /// <summary>
        /// Returned from every ShowDialog call.
        /// </summary>
        private readonly bool _answer;
        /// <summary>
        /// Optional action that runs while the view is shown, such as picking a payment or editing
        /// the expiry. It may be null.
        /// </summary>
        private readonly Action<UserAnswers> _does;

        public UserAnswers(bool answer, Action<UserAnswers> does = null)
        {
            _answer = answer;
            _does = does;
        }

        /// <summary>
        /// Lets a test check whether the code opened the view at all, not only what it returned.
        /// </summary>
        public bool Shown { get; private set; }
        public bool? DialogResult { get; private set; }
        public string PaymentName { get; set; }
        public string ExpirationDate { get; set; }
        public CustomerTransactionModel CustomerTransactionModel { get; } = new CustomerTransactionModel();
        /// <summary>
        /// The object is its own view model, so changes made by the action can be read back through
        /// ViewModel.
        /// </summary>
        public ICustomerTransactionViewModel ViewModel { get { return this; } }

        /// <summary>
        /// The message and caption are ignored, so tests cannot assert the text shown.
        /// </summary>
        public void SetParams(string message, string caption, System.Windows.Forms.MessageBoxIcon icon, bool showCancel)
        {
        }

        public T SetViewModel<T>()
        {
            // The cast works only when T is an interface this class implements; any other T throws
            // InvalidCastException.
            return (T)(object)this;
        }

        public bool? ShowDialog()
        {
            // Shown is set before the action runs, so it is true even if the action throws.
            Shown = true;
            _does?.Invoke(this);
            // The answer is stored in DialogResult and also returned.
            return DialogResult = _answer;
        }
    }

    public class GatewayCustomerTests
    {
        private readonly EasyIntegrator _ei = Gateway.NewEasyIntegrator("gw-customer-key");
        private readonly Customer _customer;
        /// <summary>
        /// The N format gives 32 hex digits without dashes, a customer id unique to this test.
        /// </summary>
        private readonly string _id = Guid.NewGuid().ToString("N");

        public GatewayCustomerTests()
        {
            // The cast exposes customerFields, CustomerRef and the other members used below.
            _customer = (Customer)_ei.Customer;
        }

        private string NewCustomer(string lastName = "Ortiz", string company = "")
        {
            _customer.customerFields.CustomerID = _id;
            // With no last name the first name is also cleared, so only the company can name the
            // customer.
            _customer.customerFields.FirstName = lastName == "" ? "" : "Ana";
            _customer.customerFields.LastName = lastName;
            _customer.customerFields.Company = company;
            // An empty reference adds a new customer, and the reference it gets is read back from
            // CustomerRef.
            Assert.True(_customer.UpdateCustomer(""));
            return _customer.CustomerRef;
        }

        private string AddCard(string number = "4111111111111111", string expiry = "2031-07")
        {
            // The method name takes the last four digits with Substring(12), so a number under 12
            // characters throws. Expiry is written as year-month.
            return _customer.addCustomerPaymentMethod(new PaymentMethod { MethodName = "Card " + number.Substring(12), MethodType = "cc", CardNumber = number, CardExpiration = expiry }, false, false);
        }

        private string AddCheck()
        {
            return _customer.addCustomerPaymentMethod(new PaymentMethod { MethodName = "Checking", MethodType = "check", Account = "987654321" }, false, false);
        }

        private PaymentMethod Stored(string custRef, string methodID)
        {
            // SingleOrDefault returns null once the method is gone and throws if two methods share
            // an id.
            return _customer.getCustomerObject(custRef).PaymentMethods.SingleOrDefault(p => p.MethodID == methodID);
        }

        private bool Charge(string custRef, string paymentID, string transType = "CreditSale")
        {
            // Fields are cleared first so results from an earlier charge cannot satisfy the
            // asserts. The customer and payment are then chosen before the amount is set.
            _ei.Fields().Clear();
            _customer.CustomerRef = custRef;
            _customer.PaymentID = paymentID;
            _ei.TransFields.AmountTotal = 42M;
            return _ei.Transaction(transType);
        }

        [Fact]
        public void CustomerIsAddedFoundAndChargedOnItsStoredCard()
        {
            string custRef = NewCustomer();
            string card = AddCard();

            // getCustomerRef maps the customer id back to the gateway reference.
            Assert.Equal(custRef, _customer.getCustomerRef(_id));
            Assert.True(Charge(custRef, card));
            // A stored-card charge reports Token entry and shows only the last four digits after
            // 12 stars.
            Assert.Equal("Token", _ei.ResultsFields.AccountEntryMethod);
            Assert.Equal("************1111", _ei.ResultsFields.MaskedAccount);
            Assert.Equal("VI", _ei.ResultsFields.AccountCardType);
            Assert.Equal(42M, _ei.ResultsFields.AmountProcessed);
        }

        [Fact]
        public void LoadedSetupReachesTheGatewayBeforeAnyTransaction()
        {
            string custRef = NewCustomer();
            Assert.Equal(custRef, _customer.getCustomerRef(_id));

            _customer.PaymentID = AddCard();
            _ei.TransFields.AmountTotal = 18M;
            // This calls runCustomerTransaction directly, not through Transaction, and the result
            // message becomes the failure text.
            Assert.True(_customer.runCustomerTransaction("CreditSale", _ei), _ei.ResultsFields.ResultMessage);
            // The _id in the name keeps concurrent runs from sharing the file, and finally removes
            // it even when an assert fails.
            string file = Path.Combine(Path.GetTempPath(), "gw-open-batch-" + _id + ".csv");
            try
            {
                Assert.True(_ei.ReportsFields.ReportOpenBatchToFile(file), _ei.ResultsFields.ResultMessage);
                // The sale's UniqueTransID must appear in the open-batch report.
                Assert.Contains(_ei.ResultsFields.UniqueTransID, File.ReadAllText(file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void UpdateCustomerChangesTheStoredCustomer()
        {
            string custRef = NewCustomer();
            _customer.customerFields.LastName = "Ortiz-Lee";
            _customer.customerFields.City = "Macon";

            // A known reference updates that customer in place with the changed fields.
            Assert.True(_customer.UpdateCustomer(custRef));
            Address stored = _customer.getCustomerObject(custRef).BillingAddress;
            Assert.Equal("Ortiz-Lee", stored.LastName);
            Assert.Equal("Macon", stored.City);
        }

        [Theory]
        [InlineData("12a", "Ortiz", "Invalid customer reference.")]
        [InlineData("", "", "Company or last name must have a value.")]
        [InlineData("999999999", "Ortiz", "Unable to find customer 999999999")]
        public void UpdateCustomerRefusesWhatTheCodeOrTheGatewayRefuses(string custRef, string lastName, string message)
        {
            // 12a is refused as a malformed reference. The empty name is refused by the check for
            // company or last name. 999999999 passes those checks and is refused because no such
            // customer is found.
            _customer.customerFields.LastName = lastName;

            Assert.False(_customer.UpdateCustomer(custRef));
            Assert.Equal(message, _ei.ResultsFields.ResultMessage);
        }

        [Fact]
        public void NewPaymentMethodBecomesTheDefaultUntilAnotherIsSet()
        {
            NewCustomer();
            string first = AddCard();
            string second = AddCard("5454545454545454");
            string id = "", type = "", masked = "";

            // The last method added is the default until setAsDefault moves it.
            _customer.getDefaultPayment(ref id, ref type, ref masked);
            Assert.Equal(second, id);
            _customer.setAsDefault(first);
            _customer.getDefaultPayment(ref id, ref type, ref masked);
            Assert.Equal(first, id);
            Assert.Equal("VI", type);
            // The default is the one method whose SecondarySort is 0.
            Assert.Single(_customer.CustomerObject.PaymentMethods, p => p.SecondarySort == "0");
        }

        [Fact]
        public void UpdatedAndDeletedPaymentMethodReachTheGateway()
        {
            string custRef = NewCustomer();
            string card = AddCard();
            PaymentMethod pm = _customer.CustomerObject.PaymentMethods.Single();
            pm.MethodName = "Work card";

            // The renamed method must be what the gateway returns afterwards.
            Assert.True(_customer.updatePaymentMethod(pm, false));
            Assert.Equal("Work card", Stored(custRef, card).MethodName);
            Assert.True(Charge(custRef, card));
            Assert.True(_customer.deletePaymentMethod(card));
            Assert.Empty(_customer.CustomerObject.PaymentMethods);
            // Once deleted, the same payment id can no longer be charged, and the message names
            // it.
            Assert.False(Charge(custRef, card));
            Assert.Equal("Payment method not found: " + card, _ei.ResultsFields.ResultMessage);
        }

        [Theory]
        [InlineData(true, true, "")]
        [InlineData(false, false, "Transaction canceled by user.")]
        public void CustomerTransactionWithoutPaymentIdRunsOnThePaymentTheUserPicks(bool picks, bool approved, string message)
        {
            string custRef = NewCustomer();
            AddCard();
            string check = AddCheck();
            // The picker returns the check, or null to act as a user who picks nothing.
            Views.CustomerTransaction = () => new UserAnswers(true, v =>
                v.CustomerTransactionModel.SelectedPaymentMethod = picks ? _customer.CustomerObject.PaymentMethods.Single(p => p.MethodID == check) : null);

            // An empty PaymentID makes the charge ask the user for a payment. A null pick cancels
            // the charge.
            Assert.Equal(approved, Charge(custRef, "", "ACHSale"));
            // The approved row passes an empty prefix, which StartsWith accepts for any message.
            Assert.StartsWith(message, _ei.ResultsFields.ResultMessage);
            // A charge on the check reports card type CK.
            if (approved) Assert.Equal("CK", _ei.ResultsFields.AccountCardType);
        }

        [Fact]
        public void RunTransactionOnACustomerReferenceChargesThePaymentTheUserPicks()
        {
            string custRef = NewCustomer();
            string card = AddCard();
            Views.CustomerTransaction = () => new UserAnswers(true, v =>
                v.CustomerTransactionModel.SelectedPaymentMethod = _customer.CustomerObject.PaymentMethods.Single(p => p.MethodID == card));
            _ei.Fields().Clear();
            _customer.CustomerRef = custRef;
            _ei.TransFields.AmountTotal = 42M;

            // runTransaction takes a whole document, so the owner document of the parsed node is
            // passed. The user picks the card because no PaymentID is set.
            _customer.runTransaction(TestXml.Parse("<Document><Params TransactionType=\"CreditSale\" AmountTotal=\"42.00\"/></Document>").OwnerDocument);
            Assert.True(_ei.ResultsFields.ResultStatus, _ei.ResultsFields.ResultMessage);
            Assert.Equal(42M, _ei.ResultsFields.AmountProcessed);
            Assert.Equal("************1111", _ei.ResultsFields.MaskedAccount);
        }

        [Fact]
        public void MultiLocationChargesACopyInTheLocationAccount()
        {
            // The master key and the password are run through Hatzfana.hatzfen before they go into
            // the multi-location setup attributes.
            var ei = Gateway.NewEasyIntegrator("gw-location-key", "IsMultiLocation=\"True\" MultiLocUserName=\"" + Hatzfana.hatzfen("gw-master-key") +
                                                         "\" MultiLocPassword=\"" + Hatzfana.hatzfen("1234") + "\"");
            var customer = (Customer)ei.Customer;
            customer.customerFields.LastName = "Ortiz";
            Assert.True(customer.UpdateCustomer(""));
            string card = customer.addCustomerPaymentMethod(new PaymentMethod { MethodType = "cc", CardNumber = "4111111111111111", CardExpiration = "2031-07" }, false, false);
            customer.PaymentID = card;
            ei.TransFields.AmountTotal = 42M;

            Assert.True(ei.Transaction("CreditSale"));
            // The charge must show in batch 0 as 42 of settled credit.
            Assert.True(customer.getBatchStatus(ei, "0"));
            Assert.Equal(42M, ei.CloseBatchFields.CreditSettled);
        }

        [Theory]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void DeleteCustomerAsksFirst(bool yes, bool deleted)
        {
            string custRef = NewCustomer();
            // Only a yes answer lets the delete go ahead.
            Views.Question = () => new UserAnswers(yes);

            Assert.Equal(deleted, _customer.DeleteCustomer(custRef));
            // After a delete, looking up the id returns an empty reference.
            Assert.Equal(deleted ? "" : custRef, _customer.getCustomerRef(_id));
        }

        [Theory]
        [InlineData(true, true, true)]
        [InlineData(false, true, false)]
        [InlineData(true, false, false)]
        public void DeletePaymentAsksFirst(bool yes, bool known, bool deleted)
        {
            string custRef = NewCustomer();
            string card = AddCard();
            Views.Question = () => new UserAnswers(yes);

            // An unknown payment id such as 1 is refused even after a yes, and the stored card
            // stays.
            Assert.Equal(deleted, _customer.DeletePayment(custRef, known ? card : "1"));
            Assert.Equal(deleted, Stored(custRef, card) == null);
        }

        [Fact]
        public void AddCreditPaymentStoresTheCardTheScreenTakes()
        {
            string custRef = NewCustomer();
            string card = null;
            // The screen's action adds the card the way the user would while the screen is open.
            Views.Screen = () => new UserAnswers(true, v => card = AddCard("4242424242424242"));

            Assert.True(_customer.AddCreditPayment(custRef));
            // The stored number comes back as X characters followed by the last four digits.
            Assert.Equal("XXXXXXXXXXXX4242", Stored(custRef, card).CardNumber);
        }

        [Theory]
        [InlineData("Ortiz", "", true)]
        [InlineData("", "Acme", false)]
        public void AddCheckPaymentNeedsANameForChecks(string lastName, string company, bool added)
        {
            // The second row has only a company, and the test expects the check screen not to open
            // for it.
            string custRef = NewCustomer(lastName, company);
            string check = null;
            var screen = new UserAnswers(true, v => check = AddCheck());
            Views.Screen = () => screen;

            Assert.Equal(added, _customer.AddCheckPayment(custRef));
            Assert.Equal(added, screen.Shown);
            // 987654321 is stored as XXXXX4321: five X characters and the last four digits.
            if (added) Assert.Equal("XXXXX4321", Stored(custRef, check).Account);
        }

        [Fact]
        public void UpdateExpirationDateStoresTheDateTheUserEnters()
        {
            string custRef = NewCustomer();
            string card = AddCard();
            string shown = null;
            // The dialog first shows the stored expiry, and the action then enters a new one.
            Views.Dialog = () => new UserAnswers(true, v => { shown = v.ExpirationDate; v.ExpirationDate = "0533"; });

            Assert.True(_customer.UpdateExpirationDate(custRef, card));
            // 2031-07 is shown as MMYY, 0731. The entered 0533 is stored as 2033-05.
            Assert.Equal("0731", shown);
            Assert.Equal("2033-05", Stored(custRef, card).CardExpiration);
            Assert.Equal("0533", _ei.ResultsFields.AccountExpiryDate);
        }

        [Fact]
        public void UpdateExpirationDateRefusesACheck()
        {
            string custRef = NewCustomer();

            Assert.False(_customer.UpdateExpirationDate(custRef, AddCheck()));
            // A check has no expiry, so the update is refused with this message.
            Assert.Equal("Not a Credit Card Payment.", _ei.ResultsFields.ResultMessage);
        }

        [Theory]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void SchedulePaymentsStoresTheScheduleWhenRecurringIsOn(bool recurring, bool scheduled)
        {
            string custRef = NewCustomer();
            string card = AddCard();
            // With Recurring off, the test expects nothing saved: not enabled, schedule Daily.
            _ei.ConfigFields.Recurring = recurring;
            Views.RecurringPayments = () => new UserAnswers(true, v => { _customer.CustomerObject.Enabled = true; _customer.CustomerObject.Schedule = "Monthly"; });

            Assert.Equal(scheduled, _customer.SchedulePayments(custRef));
            CustomerObject stored = _customer.getCustomerObject(custRef);
            Assert.Equal(scheduled, stored.Enabled);
            Assert.Equal(scheduled ? "Monthly" : "Daily", stored.Schedule);
            // Either way, the stored card must still be chargeable afterwards.
            Assert.True(Charge(custRef, card));
        }

        [Fact]
        public void UpdatePaymentsAddsTheCustomerThenShowsItsPayments()
        {
            // No customer exists yet, so UpdatePayments with an empty reference adds one before
            // showing the payment screen.
            _customer.customerFields.LastName = "Ortiz";
            string card = null;
            Views.Screen = () => new UserAnswers(true, v => card = AddCard());

            Assert.True(_customer.UpdatePayments(""));
            Assert.Equal("XXXXXXXXXXXX1111", Stored(_customer.CustomerRef, card).CardNumber);
        }
    }
}
