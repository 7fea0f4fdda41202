/*
 * Writes the server's diagnostic log through log4net and masks sensitive text on the way. The
 * constructor builds a log folder next to the GetLogPath folder, creates it, and calls Setup to
 * attach a size-rolling file appender named after the date and session; GetMissingTransactionLogs,
 * AdhocLog and CleanLogs rebuild the same folder path themselves. Requests and replies pass
 * through maskTransmission, which hides attribute values not on an allow-list, then maskDigits,
 * which hides long digit runs, and then the central log overload, which may apply
 * StaticMethods.SmartMask, adds timestamp, session and stack trace, and writes through the shared
 * static logger at the chosen level.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using CipDevice.Interface;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using log4net.Core;
using log4net.Repository;
using Messaging;
using Messaging.Messages;

namespace HardwareLibrary
{
    public sealed class Log : CipDevice.Interface.ILog
    {
        /// <summary>
        /// Static, so every instance writes through the logger last assigned by a constructor;
        /// while it is null, log loses each message because its catch swallows the failure.
        /// </summary>
        static log4net.ILog _logger;
        private readonly string _path;
        /// <summary>
        /// Windows session of this process, written into the log file name and into every log line.
        /// </summary>
        private readonly int _mySessionId;
        private const Verbosity MinimumTslVerbosity = Verbosity.Info;
        public string LocationId { get; set; }
        public string ComputerId { get; set; }
        public string LastException { get; set; }
        private const Char TAB = '\t';
        private const int DIGITS_TO_SHOW = 4;
        /// <summary>
        /// Attribute names whose quoted values maskTransmission leaves readable in replies;
        /// matching is exact and case-sensitive, and names listed twice change nothing.
        /// </summary>
        private readonly List<string> _dontMaskReply;
        /// <summary>
        /// The same kind of allow-list, used for requests.
        /// </summary>
        private readonly List<string> _dontMaskRequest;

        /// <summary>
        /// Each call adds one more appender to the root logger, and every message reaches all
        /// appenders added so far.
        /// </summary>
        public void Setup()
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
            PatternLayout patternLayout = new PatternLayout { ConversionPattern = "%-5level %logger - %message%newline" };
            patternLayout.ActivateOptions();

            // The file name is the folder, the date in yyyy-M-dd form, then Cip, the session id
            // and Ei.log, so session 1 gives a name like <date>Cip1Ei.log, whose date CleanLogs
            // later reads up to the first 'C'.
            MaxSizeRollingFileAppender roller = new MaxSizeRollingFileAppender
                                                    {
                                                        Name = "EIServer",
                                                        AppendToFile = true,
                                                        File = string.Format("{0}{1}Cip{2}Ei.log", _path, DateTime.Now.ToString(DateTime.Now.ToString("yyyy-M-dd")), _mySessionId)
                                                    };

            roller.Layout = patternLayout;
            // The file rolls at 100MB and keeps one backup; MinimalLock opens the file only for
            // each write, and ImmediateFlush writes every line out at once.
            roller.MaxSizeRollBackups = 1;
            roller.MaximumFileSize = "100MB";
            roller.RollingStyle = RollingFileAppender.RollingMode.Size;
            roller.StaticLogFileName = true;
            roller.ImmediateFlush = true;
            roller.LockingModel = new FileAppender.MinimalLock();
            roller.ActivateOptions();

            hierarchy.Root.AddAppender(roller);
            // With the root level at Info, lines sent at Debug verbosity are discarded.
            hierarchy.Root.Level = Level.Info;
            hierarchy.Configured = true;
        }

        public static string GetLogPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalriNex", "EIServer");
        }

        /// <summary>
        /// A failure while preparing the folder or logger is sent as a ShowException message, not
        /// thrown, so the instance can be left with session id 0 and no appender.
        /// </summary>
        public Log()
        {
            _path = "Log" + Path.DirectorySeparatorChar;
            _dontMaskReply = new List<string> { "Command", "LicenseName", "StoreName",
                                                "MerchantNumber", "StoreAddress", "StoreAddress2",
                                                "City", "StorePhone", "Footer1", "Footer2", "Footer3",
                                                "CustomerFields", "ScheduledPayments", "EIVersion",
                                                "AccountCardType", "AccountEntryMethod", "AmountBalance",
                                                "AmountProcessed", "AVSResponseCode", "AVSResponseText",
                                                "BatchNumber", "CVVResponseCode", "CVVResponseText", "MaskedAccount", "ResultMessage",
                                                "ResultStatus", "Signature", "TransactionType", "CustomerRef", "PaymentID",
                                                "ScheduledPayments", "AmountTotal", "ApprovalNumber"};
            _dontMaskRequest = new List<string> { "LocationPhone", "MachineNameIP", "Port",
                                                  "TimeToWait", "ScreenNumber", "DisplayResultScreen",
                                                  "Recurring", "DisplayNoResult",
                                                  "DisplayResultScreenOnError",
                                                  "PopupOnDebit", "UseLevel2", "UseTips", "UseFees",
                                                  "ProcessAfterSwipe", "Processor", "LogActive", "LogDate",
                                                  "UserName", "GiftServerPasswor", "GiftPrimaryURL",
                                                  "GiftSecondaryURL", "InTestMode", "ScreenColor", "ButtonsColor",
                                                  "UseGift", "IsMultiLocation", "MultiLocUserName",
                                                  "GiftTestPrimaryURL", "GiftTestSecondaryURL", "UseACHFormat",
                                                  "ACHFormats", "DefaultACHFormat", "PromptLast4Digits", "CipActive",
                                                  "Version", "Security", "Hash", "EncryptedSwipe", "EMVPort",
                                                  "UseUserPath", "UserPath", "ShowVirtualKeyboard", "EiTimeout",
                                                  "EiPort", "AllowPartialApproval", "IsMoto", "CardAlert",
                                                  "AvsUnchecked", "UseCreditDebit", "Active", "DebitPromptSeconds",
                                                  "PinEntrySeconds", "msBeforeClosePort", "msAfterClosePort",
                                                  "Port", "PinPadBeep", "edtMessage", "edtPacket",
                                                  "boxTestBefore", "boxAskDebit", "PinPadActive",
                                                  "ConnectivityTest", "Active", "Port", "CashBack",
                                                  "ShowSignature", "Signature", "DebitEnabled", "Timeout",
                                                  "SignatureTimeout", "RequestSignature", "ShowSignature",
                                                  "SwipedCard", "SwipedGift", "Signature", "SelectedDevice",
                                                  "T1Start", "T1End", "T2Start", "T2End",
                                                  "PreventOneTimeTransaction", "PreventAddAccount", "PreventDeleteAccount",
                                                  "PreventChangeExpDate", "PreventSetDefault", "PreventChangeName",
                                                  "PreventTestAVS", "PreventUseChecks", "PreventSchedulePayments",
                                                  "ACHFormat", "ACHType", "AmountFee", "AmountTip", "AmountTotal",
                                                  "ApprovalNumber", "CashBack", "Cashier",
                                                  "CheckNumber", "Level2CustomerCode", "Level2OrderNumber",
                                                  "Level2Tax", "TransactionReference", "Text", "FileName",
                                                  "SignatureReduction", "FromDate", "ToDate", "CustomerRef",
                                                  "PaymentID", "Command", "ProxyVersion"};
            try
            {
                DirectoryInfo logDirectory = new DirectoryInfo(GetLogPath());
                if (logDirectory.Parent == null)
                {
                    throw new Exception("Invalid install. Log path is invalid");
                }
                // GetLogPath ends in GalriNex\EIServer and its parent is used, so _path becomes
                // <CommonApplicationData>\GalriNex\Log\EIServer\ with a trailing separator, the
                // same folder the static methods rebuild.
                _path = string.Format("{0}{1}{2}{3}{1}", logDirectory.Parent.FullName, Path.DirectorySeparatorChar, _path, "EIServer");

                if (!Directory.Exists(_path))
                {
                    Directory.CreateDirectory(_path);
                }
                _mySessionId = Process.GetCurrentProcess().SessionId;
                Setup();
                _logger = LogManager.GetLogger("EiServer");
            }
            catch (Exception ex)
            {
                MessageBus.Send<ShowException>(new ShowException { Exception = ex });
            }
        }

        /// <summary>
        /// Allow-list masking runs on the raw XML first, then digit masking over the prefixed text;
        /// depth -1 makes log write blank trace columns in place of a stack trace.
        /// </summary>
        public void logRequest(string xmlParams, Verbosity verbosity)
        {
            string processedXML = "Request: " + maskTransmission(xmlParams, _dontMaskRequest);
            processedXML = maskDigits(processedXML);
            log(processedXML, -1, verbosity);
        }
        /// <summary>
        /// Uses the reply allow-list, so receipt fields such as StoreName stay readable.
        /// </summary>
        public void logReply(string xmlParams, Verbosity verbosity)
        {
            string processedXML = "Reply: " + maskTransmission(xmlParams, _dontMaskReply);
            processedXML = maskDigits(processedXML);
            log(processedXML, -1, verbosity);
        }
        /// <summary>
        /// Rewrites the l characters just before idx, positions idx - l to idx - 1, stopping at the
        /// start of the buffer; l of zero or less changes nothing. With asterisk each letter or
        /// digit becomes '*', otherwise digits become '9' and letters 'Z', so length and
        /// punctuation survive.
        /// </summary>
        static void maskSB(ref StringBuilder sb, int idx, int l, bool asterisk)
        {
            for (int i = idx - 1; i + l + 1 > idx && i >= 0; i--)
            {
                if (asterisk)
                {
                    if (char.IsLetterOrDigit(sb[i])) sb[i] = '*';
                }
                else
                {
                    if (char.IsDigit(sb[i]))
                    {
                        sb[i] = '9';
                    }
                    else if (char.IsLetter(sb[i]))
                    {
                        sb[i] = 'Z';
                    }
                }
            }
        }
        /// <summary>
        /// Finds runs of at least six digits, spaces allowed inside, ended by any other character
        /// or the end of the line, and hides all but the last four characters of the run. In
        /// "x1234567890y", y is at index 11 after ten digits, so maskSB(sb, 7, 6) masks indexes 1
        /// to 6, giving "x******7890y".
        /// </summary>
        internal static string maskDigits(string line)
        {
            try
            {
                StringBuilder sb = new StringBuilder(line);

                int numbcnt = 0;
                int spcnt = 0;
                int lastcnt = 0;
                // numbcnt and spcnt reset only on a character that is neither digit nor space, so
                // spaces before the digits also widen the span but stay unchanged; lastcnt is
                // always the current index.
                foreach (char c in line)
                {
                    if (char.IsDigit(c)) numbcnt++;
                    else
                    {
                        if (c == ' ') spcnt++;
                        else
                        {
                            if (numbcnt >= 6) maskSB(ref sb, lastcnt - DIGITS_TO_SHOW, numbcnt + spcnt - DIGITS_TO_SHOW, true);
                            numbcnt = spcnt = 0;
                        }
                    }
                    lastcnt++;
                }
                if (numbcnt >= 6)  // in case number is the last thing in the string
                {
                    maskSB(ref sb, lastcnt - DIGITS_TO_SHOW, numbcnt + spcnt - DIGITS_TO_SHOW, true);
                }

                return sb.ToString();
            }
            catch
            {
                // On any exception the line is returned unmasked.
                return line;
            }
        }
        /// <summary>
        /// Scans name="value" pairs with a three-state machine and masks each double-quoted value
        /// whose name is not in ignoredList. The name is the text since the last space before '=',
        /// so in &lt;Req Card="41"&gt; the name is Card and the value becomes "99". Masking keeps
        /// length, so indexes in line and sb stay aligned during the scan.
        /// </summary>
        internal static string maskTransmission(string line, List<string> ignoredList)
        {
            StringBuilder sb = new StringBuilder(line);
            try
            {
                int cnt = 0;
                int lastspace = 0;
                LookingFor lf = LookingFor.Equal;
                string nm = "";  // name before the equal sign
                string sc = "";  // secret string between  ""
                foreach (char c in line)
                {
                    switch (lf)
                    {
                        case LookingFor.Equal:
                            switch (c)
                            {
                                case '=':
                                    lf = LookingFor.FirstQuote;
                                    break;
                                case ' ':
                                    lastspace = cnt;
                                    nm = "";
                                    break;
                                default:
                                    nm += c.ToString();
                                    break;
                            }
                            break;
                        case LookingFor.FirstQuote:
                            if (c == '"')
                            {
                                lf = LookingFor.SecondQuote;
                            }
                            break;
                        case LookingFor.SecondQuote:
                            if (c == '"')
                            {
                                // cnt is the closing quote's index, so maskSB covers exactly the
                                // sc.Length characters between the quotes.
                                if (!ignoredList.Contains(nm)) maskSB(ref sb, cnt, sc.Length, false);
                                nm = sc = "";
                                lf = LookingFor.Equal;
                            }
                            else sc += c.ToString();
                            break;
                    }
                    cnt++;
                }
            }
            catch (Exception ex)
            {
                // The failure is reported and the text masked up to that point is returned.
                MessageBus.Send<LogMessage>(new LogMessage { Text = $"Exception in HardwareLibrary.Log.maskTransmission : {ex.Message}" });
            }
            return sb.ToString();
        }
        public void setEI(IEasyIntegrator ei) { }

        public void logTemp(string st) { }

        internal void log(Exception ex, Verbosity verbosity = Verbosity.Info)
        {
            log("Exception: " + ex.Message, 3, verbosity);
        }
        /// <summary>
        /// Depth 2 skips the central overload and this wrapper, so the trace starts at the caller.
        /// </summary>
        public void log(string st, Verbosity verbosity = Verbosity.Info)
        {
            log(st, 2, verbosity);
        }
        public void log(string st, Verbosity verbosity, bool shouldMask = true)
        {
            log(st, 2, verbosity, shouldMask);
        }
        /// <summary>
        /// depth indexes the frames captured here, with frame 0 being this method. LastException
        /// receives each message before any masking, and the non-short-circuit &amp; evaluates
        /// IsASuspectedAccount even when shouldMask is false.
        /// </summary>
        public void log(string st, int depth, Verbosity verbosity, bool shouldMask = true)
        {
            try
            {
                LastException = st;
                if (StaticMethods.IsASuspectedAccount(st) & shouldMask) StaticMethods.SmartMask(ref st);
                StackTrace stacktrace = new StackTrace();
                StackFrame[] stacks = stacktrace.GetFrames();
                string sFrame = "";
                // From frame depth, up to five frames are written as type and method pairs;
                // otherwise ten tabs fill the same columns so lines keep one shape.
                if (depth >= 0 && stacks.Length > depth)
                {
                    System.Reflection.MethodBase trace = stacks[depth].GetMethod();
                    sFrame = "\tTrace (";
                    sFrame += Thread.CurrentThread.ManagedThreadId;
                    sFrame += "): ";
                    for (int j = 0, i = depth; i < stacks.Length && j < 5; i++)
                    {
                        trace = stacks[i].GetMethod();
                        sFrame += trace.DeclaringType.FullName + "\t" + trace + "\t";
                        j++;
                    }
                }
                else
                {
                    sFrame = "";
                    for (int i = 0; i < 5; i++) sFrame += "\t\t";
                }

                // Tab-separated columns: timestamp, session id, a constant 1, the message, then
                // the trace columns.
                string s = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + TAB + _mySessionId + TAB + "1" + TAB + st + sFrame;

                // Verbosity.Exception maps to Error, and any value not listed goes to Info.
                switch (verbosity)
                {
                    case Verbosity.Debug:
                        _logger.Debug(s);
                        break;

                    case Verbosity.Warn:
                        _logger.Warn(s);
                        break;

                    case Verbosity.Exception:
                        _logger.Error(s);
                        break;

                    case Verbosity.Fatal:
                        _logger.Fatal(s);
                        break;

                    default:
                        _logger.Info(s);
                        break;
                }
            }
            catch
            {
                // ignored
            }
        }
        /// <summary>
        /// Gets the CipEiServer log files that match the given search pattern.
        /// </summary>
        /// <returns>A List of the full paths of the matching log files.</returns>
        public static List<string> GetMissingTransactionLogs(string fileSearchPattern)
        {
            // Returns null, not an empty list, when the folder cannot be formed or does not exist;
            // the pattern gets a leading '*', so it matches names ending with it.
            DirectoryInfo logDirectory = new DirectoryInfo(GetLogPath());
            if (logDirectory.Parent == null)
            {
                return null;
            }

            string cipLogPath = string.Format("{0}{1}{2}{3}{1}", logDirectory.Parent.FullName, Path.DirectorySeparatorChar, "Log" + Path.DirectorySeparatorChar, "EIServer");
            if (!Directory.Exists(cipLogPath))
            {
                return null;
            }

            // Querying for all files that match the search pattern
            return Directory.GetFiles(cipLogPath, string.Format("*{0}", fileSearchPattern)).ToList();
        }

        /// <summary>
        /// Appends any txt content to a file with name & path in parameter.
        /// </summary>
        /// <param name="fileName">Name of the file to write to.</param>
        /// <param name="message">Message to log.</param>
        public static void AdhocLog(string fileName, string message)
        {
            // fileName is appended directly to a folder path ending in a separator; a write
            // failure is reported, not thrown.
            DirectoryInfo logDirectory = new DirectoryInfo(GetLogPath());
            if (logDirectory.Parent == null)
            {
                return;
            }

            string cipLogPath = string.Format("{0}{1}{2}{3}{1}", logDirectory.Parent.FullName, Path.DirectorySeparatorChar, "Log" + Path.DirectorySeparatorChar, "EIServer");
            if (!Directory.Exists(cipLogPath))
            {
                Directory.CreateDirectory(cipLogPath);
            }

            try
            {
                File.AppendAllText($"{cipLogPath}{fileName}", message);
            }
            catch (Exception ex)
            {
                MessageBus.Send<LogMessage>(new LogMessage { Text = $"Error logging to {fileName}: {ex}" });
            }
        }

        /// <summary>
        /// Deletes transaction files older than 10 days and Cip log files, rolled backups included,
        /// older than 31 days.
        /// </summary>
        public static void CleanLogs()
        {
            CleanLogs("*Transactions.txt", "T", new TimeSpan(10, 0, 0, 0));
            CleanLogs("*Cip*.log*", "C", new TimeSpan(31, 0, 0, 0));
        }

        private static void CleanLogs(string searchPattern, string firstNonDateCharacter, TimeSpan howMuchToKeep)
        {
            DirectoryInfo logDirectory = new DirectoryInfo(GetLogPath());
            if (logDirectory.Parent == null) return;

            string cipLogPath = $"{logDirectory.Parent.FullName}{Path.DirectorySeparatorChar}{"Log" + Path.DirectorySeparatorChar}EIServer{Path.DirectorySeparatorChar}";

            if (!Directory.Exists(cipLogPath)) return;

            var directory = new DirectoryInfo(cipLogPath);
            var files = directory.GetFiles(searchPattern);

            foreach (var file in files)
            {
                try
                {
                    // The date is the name up to the first firstNonDateCharacter; a name starting
                    // with that character is deleted outright, and a prefix that is not a date
                    // throws, is reported, and the file is kept.
                    var sub = file.Name.Substring(0, file.Name.IndexOf(firstNonDateCharacter));
                    if (string.IsNullOrWhiteSpace(sub))
                    {
                        File.Delete(file.FullName);
                        continue;
                    }
                    var baseLoggedDate = DateTime.Parse(sub);
                    // Age is measured from midnight today and must exceed howMuchToKeep, so with
                    // 31 days a file dated exactly 31 days ago is kept.
                    if (DateTime.Now.Date - baseLoggedDate > howMuchToKeep) File.Delete(file.FullName);
                }
                catch (Exception ex)
                {
                    MessageBus.Send<LogMessage>(new LogMessage { Text = $"Error deleting old log file: {ex}" });
                }
            }
        }
    }
}
