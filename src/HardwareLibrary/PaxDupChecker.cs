/*
 * Records one payment device transaction in a JSON file so that a transaction left unfinished can
 * be spotted on the next attempt. IsDuplicateDetected reads the file back and compares it with
 * this instance's values, so it must run before BeginTransaction, which replaces the file.
 * BeginTransaction writes a fresh entry and CompleteTransaction rewrites it as finished, so the
 * file only ever holds the latest transaction. Instances created on the same day in the same
 * Windows session share one file, and read or write errors are logged to the message bus instead
 * of thrown.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using CipDevice.Interface;
using Messaging;
using Messaging.Messages;

namespace HardwareLibrary
{
    public class PaxDupChecker : IPaxDupChecker
    {
        private bool _alreadyRan = false;
        private readonly DateTime _created = DateTime.Now;

        public int SessionId
        {
            get { return System.Diagnostics.Process.GetCurrentProcess().SessionId; }
        }
        public string FilePath
        {           
            // The date comes from construction time, so an instance keeps the same file even if it
            // is used after midnight.
            get { return Path.GetFullPath(string.Format("{0}{1}GalriNex{1}Log{1}EIServer{1}PaxTransLog-{2}-{3}.txt", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),Path.DirectorySeparatorChar, _created.ToString("MM-dd-yyyy"), SessionId)); }
        }
        public string DeviceSerialNumber { get; set; }
        public int DeviceTransactionId { get; set; }
        public PaxTransLog TransLog { get; set; }
        public decimal AmountTotal { get; set; }
        public TransFields TransFields { get; set; }

        public PaxDupChecker(decimal amountTotal, string serialNumber, int deviceTransId)
        {
            DeviceSerialNumber = serialNumber;
            DeviceTransactionId = deviceTransId;
            AmountTotal = amountTotal;
        }        

        public DuplicateStatus IsDuplicateDetected()
        {

            if (_alreadyRan) // Only run once to prevent recursive timeouts.
                return DuplicateStatus.None;

            // Set before any file access, so later calls on this instance return None even when
            // the file is missing or unreadable.
            _alreadyRan = true;

            if (!File.Exists(FilePath))
                return DuplicateStatus.None;

            try
            {
                this.TransLog = new JavaScriptSerializer().Deserialize<PaxTransLog>(File.ReadAllText(FilePath));
            }
            catch (Exception x)
            {
                MessageBus.Send(new LogMessage() { Text = string.Format("Error in PaxDupChecker.IsDuplicateDetected: {0}", x) });
                return DuplicateStatus.None;
            }

            // Sale matches sale and return matches return; any other pairing counts as a different
            // kind. TransFields must be assigned before this call because it is dereferenced here.
            bool sameTransType =
                Trans.IsSale(TransFields.TransType) && Trans.IsSale(TransLog.TransFields.TransType) ||
                (Trans.isReturn(TransFields.TransType) && Trans.isReturn(TransLog.TransFields.TransType));

            // An unfinished log with the same amount and kind gives Exact, for example a logged
            // 10.00 sale against a new 10.00 sale; a 12.00 sale gives Update. A completed log
            // gives None, because the final branch is reached only when Completed is true.
            if (!TransLog.Completed && TransLog.AmountTotal == AmountTotal && sameTransType)
                return DuplicateStatus.Exact;
            else if (!TransLog.Completed)
                return DuplicateStatus.Update;
            else
                return TransLog.Completed ? DuplicateStatus.None : DuplicateStatus.Update;
        }

        public void BeginTransaction()
        {
            TransLog = new PaxTransLog()
            {
                AmountTotal = AmountTotal,
                Completed = false,
                Started = true,
                DeviceSerialNumber = DeviceSerialNumber,
                DeviceTransactionId = DeviceTransactionId,
                TransFields = TransFields
            };
            try { File.WriteAllText(FilePath, TransLog.ToString()); }
            catch (Exception x) { MessageBus.Send(new LogMessage() { Text = string.Format("Error writing TransLog to file: {0}", x) }); }
        }
        public void CompleteTransaction()
        {
            // Needs TransLog to be set already, either by BeginTransaction or by a successful read
            // in IsDuplicateDetected.
            TransLog.Completed = true;
            TransLog.TransFields = TransFields;
            TransLog.AmountTotal = AmountTotal;
            TransLog.DeviceTransactionId = DeviceTransactionId;
            TransLog.DeviceSerialNumber = DeviceSerialNumber;
            try { File.WriteAllText(FilePath, TransLog.ToString()); }
            catch (Exception x) { MessageBus.Send(new LogMessage() { Text = string.Format("Error writing TransLog to file: {0}", x) }); }
        }
    }
}
