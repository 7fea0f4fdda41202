// The base types, event handlers and event arguments of the generated ComputerSoap client (Reference.cs).
namespace HardwareLibrary.net.cloudapp.melletro
{
    using System.ComponentModel;

    /// <summary>
    /// Abstract base with no members of its own; its XmlType attribute sets the XML namespace that
    /// XmlSerializer gives this type.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace="http://tempuri.org/")]
    public abstract class ObjectBase {
    }

    /// <summary>
    /// Derives from ObjectBase and adds no members, so XmlSerializer writes it with no child
    /// elements.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace="http://tempuri.org/")]
    public class SourceKey : ObjectBase {
    }

    /// <summary>
    /// Handler type for the event raised when an asynchronous GetLocationByMid call completes; e
    /// carries the Location or the failure.
    /// </summary>
    public delegate void GetLocationByMidCompletedEventHandler(object sender, GetLocationByMidCompletedEventArgs e);

    /// <summary>
    /// Handler type for the completion event of an asynchronous GetLocationBySourceKey call.
    /// </summary>
    public delegate void GetLocationBySourceKeyCompletedEventHandler(object sender, GetLocationBySourceKeyCompletedEventArgs e);

    /// <summary>
    /// Handler type for the completion event of an asynchronous CreateComputer call.
    /// </summary>
    public delegate void CreateComputerCompletedEventHandler(object sender, CreateComputerCompletedEventArgs e);

    /// <summary>
    /// Outcome of an asynchronous GetLocationByMid call: the base keeps the error, the cancel flag
    /// and the caller's state, and results keeps the values the call returned.
    /// </summary>
    public class GetLocationByMidCompletedEventArgs : AsyncCompletedEventArgs {
        private readonly object[] results;

        /// <summary>
        /// Internal, so only this assembly creates these arguments; the results array is kept as
        /// given, not copied.
        /// </summary>
        internal GetLocationByMidCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState) {
            this.results = results;
        }

        public Location Result {
            get {
                // RaiseExceptionIfNecessary throws when the call failed (wrapping Error) or was
                // cancelled, so a handler checks Error and Cancelled before reading Result.
                this.RaiseExceptionIfNecessary();
                // The call's single return value sits at index 0.
                return ((Location)(this.results[0]));
            }
        }
    }

    public class GetLocationBySourceKeyCompletedEventArgs : AsyncCompletedEventArgs {
        private readonly object[] results;

        internal GetLocationBySourceKeyCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState) {
            this.results = results;
        }

        public Location Result {
            get {
                // Same guard as GetLocationByMidCompletedEventArgs.Result before the Location at
                // index 0 is read.
                this.RaiseExceptionIfNecessary();
                return ((Location)(this.results[0]));
            }
        }
    }

    public class CreateComputerCompletedEventArgs : AsyncCompletedEventArgs {
        private readonly object[] results;

        internal CreateComputerCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState) {
            this.results = results;
        }

        public Computer Result {
            get {
                // Same guard again; the Computer is the value at index 0.
                this.RaiseExceptionIfNecessary();
                return ((Computer)(this.results[0]));
            }
        }
    }
}
