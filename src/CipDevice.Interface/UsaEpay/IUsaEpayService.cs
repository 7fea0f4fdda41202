/*
 * Declares the contract of the payment gateway client, and every call takes a UeSecurityToken
 * first. The calls fall into customer records and their payment methods, card and check
 * transactions, batches, and searches or reports. Callers build request objects from UsaEpayTypes,
 * such as TransactionRequestObject or TransactionDetail, and read back a TransactionResponse or a
 * record type.
 */
namespace CipDevice.Interface.UsaEpay
{
    /// <summary>
    /// The client of the UsaEpay gateway (MivoNo.net) that Customer loads through CipHal.
    /// </summary>
    public interface IUsaEpayService
    {
        string Url { get; set; }

        /// <summary>
        /// Returns the customer number as a string, the same kind of value the other customer calls
        /// take as custNum.
        /// </summary>
        string addCustomer(UeSecurityToken token, CustomerObject customer);
        string addCustomerPaymentMethod(UeSecurityToken token, string custNum, PaymentMethod paymentMethod, bool makeDefault, bool verify);
        /// <summary>
        /// Takes the refNum of an earlier transaction and an amount as a double, while
        /// TransactionDetail holds decimal amounts, so callers convert between the two.
        /// </summary>
        TransactionResponse captureTransaction(UeSecurityToken token, string refNum, double amount);
        bool closeBatch(UeSecurityToken token, string batchRefNum);
        /// <summary>
        /// Takes two tokens: custNum is looked up under token, and newToken names the account it is
        /// copied to.
        /// </summary>
        string copyCustomer(UeSecurityToken token, string custNum, UeSecurityToken newToken);
        bool deleteCustomer(UeSecurityToken token, string custNum);
        bool deleteCustomerPaymentMethod(UeSecurityToken token, string custNum, string paymentMethodID);
        AccountDetails getAccountDetails(UeSecurityToken token);
        BatchStatus getBatchStatus(UeSecurityToken token, string batchRefNum);
        CustomerObject getCustomer(UeSecurityToken token, string custNum);
        PaymentMethod[] getCustomerPaymentMethods(UeSecurityToken token, string custNum);
        TransactionObject getTransaction(UeSecurityToken token, string refNum);
        /// <summary>
        /// Dates, report name and format are all plain strings, so their layout is left to the
        /// caller.
        /// </summary>
        string getTransactionReport(UeSecurityToken token, string startDate, string endDate, string report, string format);
        TransactionResponse postAuth(UeSecurityToken token, TransactionRequestObject request);
        bool quickUpdateCustomer(UeSecurityToken token, string custNum, FieldValue[] updateData);
        TransactionResponse runAuthOnly(UeSecurityToken token, TransactionRequestObject request);
        TransactionResponse runCheckCredit(UeSecurityToken token, TransactionRequestObject request);
        TransactionResponse runCheckSale(UeSecurityToken token, TransactionRequestObject request);
        TransactionResponse runCredit(UeSecurityToken token, TransactionRequestObject request);
        TransactionResponse runCustomerTransaction(UeSecurityToken token, string custNum, string paymentMethodID, CustomerTransactionRequest parameters);
        /// <summary>
        /// Both quick calls take the refNum of an earlier transaction and only a TransactionDetail,
        /// with no card or check data; authOnly on runQuickSale picks an authorisation over a sale.
        /// </summary>
        TransactionResponse runQuickCredit(UeSecurityToken token, string refNum, TransactionDetail details);
        TransactionResponse runQuickSale(UeSecurityToken token, string refNum, TransactionDetail details, bool authOnly);
        TransactionResponse runSale(UeSecurityToken token, TransactionRequestObject request);
        TransactionResponse runTransaction(UeSecurityToken token, TransactionRequestObject request);
        CreditCardToken saveCard(UeSecurityToken token, CreditCardData creditCardData);
        /// <summary>
        /// start, limit and sort are strings here, as in the other search calls, and matchAll
        /// chooses whether all SearchParam conditions must hold or any of them.
        /// </summary>
        BatchSearchResult searchBatches(UeSecurityToken token, SearchParam[] search, bool matchAll, string start, string limit, string sort);
        string searchCustomerID(UeSecurityToken token, string customerID);
        TransactionSearchResult searchTransactionsCount(UeSecurityToken token, SearchParam[] search, bool matchAll, string start, string limit, string sort);
        string searchTransactionsCustom(UeSecurityToken token, SearchParam[] search, bool matchAll, string start, string limit, string[] fieldList, string format, string sort);
        bool updateCustomer(UeSecurityToken token, string custNum, CustomerObject customer);
        /// <summary>
        /// No custNum is passed, unlike deleteCustomerPaymentMethod, so the PaymentMethod itself
        /// must carry the identity of the method to update.
        /// </summary>
        bool updateCustomerPaymentMethod(UeSecurityToken token, PaymentMethod paymentMethod, bool verify);
    }
}
