// STAND-IN: placeholder, being written.
using System;
using CipDevice.Interface.UsaEpay;

namespace CipProcessor.UsaEpay
{
    public class UsaEpayService : IUsaEpayService
    {
        public string Url { get; set; }
        public string addCustomer(UeSecurityToken token, CustomerObject customer) { throw new NotImplementedException(); }
        public string addCustomerPaymentMethod(UeSecurityToken token, string custNum, PaymentMethod paymentMethod, bool makeDefault, bool verify) { throw new NotImplementedException(); }
        public TransactionResponse captureTransaction(UeSecurityToken token, string refNum, double amount) { throw new NotImplementedException(); }
        public bool closeBatch(UeSecurityToken token, string batchRefNum) { throw new NotImplementedException(); }
        public string copyCustomer(UeSecurityToken token, string custNum, UeSecurityToken newToken) { throw new NotImplementedException(); }
        public bool deleteCustomer(UeSecurityToken token, string custNum) { throw new NotImplementedException(); }
        public bool deleteCustomerPaymentMethod(UeSecurityToken token, string custNum, string paymentMethodID) { throw new NotImplementedException(); }
        public AccountDetails getAccountDetails(UeSecurityToken token) { throw new NotImplementedException(); }
        public BatchStatus getBatchStatus(UeSecurityToken token, string batchRefNum) { throw new NotImplementedException(); }
        public CustomerObject getCustomer(UeSecurityToken token, string custNum) { throw new NotImplementedException(); }
        public PaymentMethod[] getCustomerPaymentMethods(UeSecurityToken token, string custNum) { throw new NotImplementedException(); }
        public TransactionObject getTransaction(UeSecurityToken token, string refNum) { throw new NotImplementedException(); }
        public string getTransactionReport(UeSecurityToken token, string startDate, string endDate, string report, string format) { throw new NotImplementedException(); }
        public TransactionResponse postAuth(UeSecurityToken token, TransactionRequestObject request) { throw new NotImplementedException(); }
        public bool quickUpdateCustomer(UeSecurityToken token, string custNum, FieldValue[] updateData) { throw new NotImplementedException(); }
        public TransactionResponse runAuthOnly(UeSecurityToken token, TransactionRequestObject request) { throw new NotImplementedException(); }
        public TransactionResponse runCheckCredit(UeSecurityToken token, TransactionRequestObject request) { throw new NotImplementedException(); }
        public TransactionResponse runCheckSale(UeSecurityToken token, TransactionRequestObject request) { throw new NotImplementedException(); }
        public TransactionResponse runCredit(UeSecurityToken token, TransactionRequestObject request) { throw new NotImplementedException(); }
        public TransactionResponse runCustomerTransaction(UeSecurityToken token, string custNum, string paymentMethodID, CustomerTransactionRequest parameters) { throw new NotImplementedException(); }
        public TransactionResponse runQuickCredit(UeSecurityToken token, string refNum, TransactionDetail details) { throw new NotImplementedException(); }
        public TransactionResponse runQuickSale(UeSecurityToken token, string refNum, TransactionDetail details, bool authOnly) { throw new NotImplementedException(); }
        public TransactionResponse runSale(UeSecurityToken token, TransactionRequestObject request) { throw new NotImplementedException(); }
        public TransactionResponse runTransaction(UeSecurityToken token, TransactionRequestObject request) { throw new NotImplementedException(); }
        public CreditCardToken saveCard(UeSecurityToken token, CreditCardData creditCardData) { throw new NotImplementedException(); }
        public BatchSearchResult searchBatches(UeSecurityToken token, SearchParam[] search, bool matchAll, string start, string limit, string sort) { throw new NotImplementedException(); }
        public string searchCustomerID(UeSecurityToken token, string customerID) { throw new NotImplementedException(); }
        public TransactionSearchResult searchTransactionsCount(UeSecurityToken token, SearchParam[] search, bool matchAll, string start, string limit, string sort) { throw new NotImplementedException(); }
        public string searchTransactionsCustom(UeSecurityToken token, SearchParam[] search, bool matchAll, string start, string limit, string[] fieldList, string format, string sort) { throw new NotImplementedException(); }
        public bool updateCustomer(UeSecurityToken token, string custNum, CustomerObject customer) { throw new NotImplementedException(); }
        public bool updateCustomerPaymentMethod(UeSecurityToken token, PaymentMethod paymentMethod, bool verify) { throw new NotImplementedException(); }
    }
}
