/*
 * Declares view and view model contracts for dialog code: each dialog reports a nullable
 * ShowDialog result, ICipQuestion takes its message, caption, Windows Forms icon and cancel choice
 * through SetParams, and ICipDialog hands back a view model of the type asked for.
 */
using System.Windows.Forms;
using CipDevice.Interface.UsaEpay;

namespace CipEiServerWpf.Interfaces
{
    // The views of the product's WPF user interface, as the library asks IOC.Kernel.Container for them.
    // The views themselves are not part of this library.

    public interface ICipScreen
    {
        bool? DialogResult { get; }
        bool? ShowDialog();
    }

    public interface ICipQuestion
    {
        bool? DialogResult { get; }
        void SetParams(string message, string caption, MessageBoxIcon icon, bool showCancel);
        bool? ShowDialog();
    }

    public interface ICipDialog
    {
        /// <summary>
        /// Returns a T, such as IUpdateExpirationDateDialogViewModel, that the caller can fill
        /// before ShowDialog.
        /// </summary>
        T SetViewModel<T>();
        bool? ShowDialog();
    }

    public interface IUpdateExpirationDateDialogViewModel
    {
        string PaymentName { get; set; }
        string ExpirationDate { get; set; }
    }

    public interface IRecurringPayments
    {
        bool? ShowDialog();
    }

    public interface ICustomerTransaction
    {
        bool? ShowDialog();
    }

    public interface IView<T>
    {
        T ViewModel { get; }
    }

    public interface ICustomerTransactionViewModel
    {
        CustomerTransactionModel CustomerTransactionModel { get; }
    }

    public class CustomerTransactionModel
    {
        public PaymentMethod SelectedPaymentMethod { get; set; }
        public bool IsOneTimeTransaction { get; set; }
    }
}
