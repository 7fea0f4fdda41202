using System;
using System.Runtime.Serialization;

namespace HardwareLibrary
{
    /// <summary>
    /// Contract for Add Log Message funtionality
    /// </summary>
    public class TslLogMessage
    {
        /// <summary>
        /// Location ID
        /// </summary>
        [DataMember]
        public string LocationId { get; set; }

        /// <summary>
        /// Computer ID
        /// </summary>
        [DataMember]
        public string ComputerId { get; set; }

        /// <summary>
        /// Program Name
        /// </summary>
        [DataMember]
        public string ProductName { get { return "EIServer"; } }

        /// <summary>
        /// Date Message Entered
        /// </summary>
        [DataMember]
        public DateTime LogDate { get; set; }

        /// <summary>
        /// Message Text
        /// </summary>
        [DataMember]
        public string LogEntry { get; set; }
    }
}
