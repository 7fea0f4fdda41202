/*
 * Declares the contract that a point-of-sale program and the library's classes share: one object
 * holding the setup XML, the field groups of the current transaction and its results, the selected
 * device and the log. The example program loads DocParams from setup.xml and fills TransFields. It
 * then calls Transaction with a type such as "CreditSale", reads ResultsFields and uses the bool
 * result as its exit code.
 */
using System.Xml;

namespace CipDevice.Interface
{
    /// <summary>
    /// The EasyIntegrator that a point-of-sale program drives: it holds the setup and the fields of the
    /// current transaction, and every class of the library calls back through it.
    /// </summary>
    public interface IEasyIntegrator
    {
        ILog Log { get; }
        IConfigFields ConfigFields { get; }
        ICommunicationFields CommunicationFields { get; }
        ITransFields TransFields { get; }
        IResultsFields ResultsFields { get; }
        /// <summary>
        /// A second IResultsFields, of the same shape as ResultsFields.
        /// </summary>
        IResultsFields ResultsFeeFields { get; }
        IFSATransFields FsaTransFields { get; }
        IReportsFields ReportsFields { get; }
        ICloseBatchFields CloseBatchFields { get; }
        ICustomer Customer { get; set; }
        string Version { get; }
        string Swipe { get; set; }
        XmlDocument DocRequest { get; set; }
        XmlDocument DocParams { get; set; }
        XmlElement XmlFeeParams { get; set; }
        IDevice TheDevice { get; set; }
        SelectedPINPad TheSelectedPinPad { get; set; }
        bool IgnoreDevice { get; set; }
        IsnDevice SerialNumberDeviceInfo { get; set; }
        bool IsConfiguredAsEncryptedSwipe { get; }

        string GetRequest(bool throwOnError);
        bool ReportTransactions();
        bool CreditAuth();
        bool Transaction(string transType);
        string GetLocationId(bool useMerchantNumber);
        /// <summary>
        /// Takes a location id, so the one from GetLocationId must be at hand first.
        /// </summary>
        string GetComputerId(string locationId);
        void ShowProcessingDialog();
    }

    /// <summary>
    /// A payment device attached to the point of sale.
    /// </summary>
    public interface IDevice
    {
        string UniqueTransId { get; set; }
        string EntryMethod { get; }
    }

    public interface IPax : IDevice
    {
    }

    public interface IsnDevice
    {
        string SerialNumber { get; set; }
    }

    public interface IEnterPassword
    {
        bool? ShowDialog();
    }

    public interface ILog
    {
        void log(string st, Verbosity verbosity = Verbosity.Info);
        /// <summary>
        /// A call with only a message, or with a message and a level, binds to the overload above,
        /// because C# prefers the candidate that needs no default argument. This overload is
        /// reached only when the bool is given.
        /// </summary>
        void log(string st, Verbosity verbosity, bool shouldMask = true);
        void logRequest(string xmlParams, Verbosity verbosity);
        void logReply(string xmlParams, Verbosity verbosity);
    }

    public interface IUtilities
    {
    }

    public interface IPaxDupChecker
    {
    }

    public interface IPaxTransLog
    {
    }

    public interface IPaymentServiceLayer
    {
    }

    public interface ITslClass
    {
    }
}
