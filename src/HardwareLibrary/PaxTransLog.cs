/*
 * Holds the amount, device, fields and started or completed flags of the last transaction, and
 * serialises itself to the JSON text that the duplicate checker writes to and reads from its log
 * file.
 */
using CipDevice.Interface;
using System.Web.Script.Serialization;

namespace HardwareLibrary
{
    /// <summary>
    /// Used to serialize log objects to disk for DupChecking
    /// </summary>
    public class PaxTransLog : IPaxTransLog
    {
        public decimal AmountTotal { get; set; }
        public string DeviceSerialNumber { get; set; }
        public bool Started { get; set; }
        public bool Completed { get; set; }
        public int DeviceTransactionId { get; set; }
        public TransFields TransFields { get; set; }

        public override string ToString()
        {
            return new JavaScriptSerializer().Serialize(this);
        }
    }
}
