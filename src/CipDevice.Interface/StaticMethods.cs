using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace CipDevice.Interface
{
    /// <summary>
    /// Helpers shared by the library: reading and writing the XML of setups, requests and replies,
    /// parsing, masking card data, paths, card types, transaction codes and the back-office endpoints.
    /// </summary>
    public static class StaticMethods
    {
        private static readonly Regex DigitRun = new Regex(@"\d{13,19}");

        #region XML fields

        /// <summary>
        /// The named element: the element itself, or its first descendant of that name.
        /// When there is none, a new child of that name is made unless create is false.
        /// </summary>
        public static XmlElement GetElement(this XmlElement elem, string name, bool create = true)
        {
            if (elem == null) return null;
            if (elem.Name == name) return elem;
            XmlElement found = elem.GetElementsByTagName(name).OfType<XmlElement>().FirstOrDefault();
            if (found != null || !create) return found;
            found = elem.OwnerDocument.CreateElement(name);
            elem.AppendChild(found);
            return found;
        }

        /// <summary>
        /// The named attribute of the element, else the text of its first descendant of that name, else "".
        /// </summary>
        public static string GetField(this XmlElement elem, string name)
        {
            if (elem == null) return "";
            if (elem.HasAttribute(name)) return elem.GetAttribute(name);
            XmlElement child = elem.GetElementsByTagName(name).OfType<XmlElement>().FirstOrDefault();
            return child == null ? "" : child.InnerText;
        }

        public static decimal GetDecimalField(this XmlElement elem, string name)
        {
            return ParseDecimal(GetField(elem, name));
        }

        public static bool GetBoolField(this XmlElement elem, string name, bool defaultValue = false)
        {
            string value = GetField(elem, name);
            return string.IsNullOrWhiteSpace(value) ? defaultValue : IsTrue(value);
        }

        public static int GetIntField(this XmlElement elem, string name, int defaultValue)
        {
            return ParseInt(GetField(elem, name), defaultValue);
        }

        public static void SetAttribute(XmlElement elem, string name, string value)
        {
            elem.SetAttribute(name, value ?? "");
        }

        #endregion

        #region Parsing

        public static int ParseInt(this string s, int defaultValue = 0)
        {
            int value;
            return int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public static decimal ParseDecimal(string s)
        {
            decimal value;
            return decimal.TryParse((s ?? "").Trim().TrimStart('$'), NumberStyles.Number, CultureInfo.InvariantCulture, out value) ? value : 0M;
        }

        public static bool IsTrue(this string s)
        {
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "true":
                case "t":
                case "yes":
                case "y":
                case "1":
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsNumeric(string s)
        {
            return !string.IsNullOrEmpty(s) && s.All(char.IsDigit);
        }

        /// <summary>
        /// Blank, or a number that is zero ("0", "000").
        /// </summary>
        public static bool IsBlankOrTrueZero(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return true;
            string t = s.Trim();
            return IsNumeric(t) && t.All(c => c == '0');
        }

        public static bool IsBase64String(string s)
        {
            if (string.IsNullOrWhiteSpace(s) || s.Length % 4 != 0) return false;
            try
            {
                Convert.FromBase64String(s);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        public static string FormatAsAmount(this decimal amount)
        {
            return amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static string FormatAsAmount(double amount)
        {
            return FormatAsAmount((decimal)amount);
        }

        public static byte[] HexToBytes(this string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return bytes;
        }

        #endregion

        #region Strings

        /// <summary>
        /// Trims the value; keeps only digits when numericOnly, drops the characters a processor
        /// does not take unless allowSpecialCharacters; cuts it to maxLength.
        /// </summary>
        public static void Validatestring(ref string s, int maxLength, bool numericOnly, bool allowSpecialCharacters)
        {
            string value = (s ?? "").Trim();
            if (numericOnly)
                value = new string(value.Where(char.IsDigit).ToArray());
            else if (!allowSpecialCharacters)
                value = new string(value.Where(c => char.IsLetterOrDigit(c) || c == ' ' || ".,-/#'&()@_:".IndexOf(c) >= 0).ToArray());
            if (maxLength > 0 && value.Length > maxLength) value = value.Substring(0, maxLength);
            s = value;
        }

        public static string LastChars(string s, int count)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length <= count ? s : s.Substring(s.Length - count);
        }

        public static string TruncateIfPossible(string s, int start, int length)
        {
            if (string.IsNullOrEmpty(s) || start >= s.Length) return "";
            return s.Substring(start, Math.Min(length, s.Length - start));
        }

        /// <summary>
        /// YYMM as read from a track into MMYY, and back.
        /// </summary>
        public static string SwitchExpDate(this string expDate)
        {
            if (string.IsNullOrEmpty(expDate) || expDate.Length < 4) return expDate;
            return expDate.Substring(2, 2) + expDate.Substring(0, 2);
        }

        /// <summary>
        /// Major.minor.build of a four-part version.
        /// </summary>
        public static string SplitVersion(this string version)
        {
            return string.Join(".", (version ?? "").Split('.').Take(3));
        }

        public static string TrimAllBlanks(this string s)
        {
            return new string((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        #endregion

        #region Masking

        /// <summary>
        /// Every digit as 9 and every letter as Z, for logging data that must not be read.
        /// </summary>
        public static string Mask9Z(this string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return new string(s.Select(c => char.IsDigit(c) ? '9' : char.IsLetter(c) ? 'Z' : c).ToArray());
        }

        /// <summary>
        /// Every letter and digit as *, for text that may hold a card holder's name.
        /// </summary>
        public static string MaskName(this string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return new string(s.Select(c => char.IsLetterOrDigit(c) ? '*' : c).ToArray());
        }

        /// <summary>
        /// All but the last four characters as *.
        /// </summary>
        public static string MaskAccount(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length <= 4) return s;
            return new string('*', s.Length - 4) + s.Substring(s.Length - 4);
        }

        /// <summary>
        /// The last four characters behind a fixed mask, as receipts print an account.
        /// </summary>
        public static string MaskAccountNumber(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length <= 4) return s;
            return "************" + s.Substring(s.Length - 4);
        }

        /// <summary>
        /// Only the last four characters, behind four *.
        /// </summary>
        public static string MaskAndTruncate(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return "****" + LastChars(s, 4);
        }

        /// <summary>
        /// Whether the text holds a run of 13 to 19 digits that passes the Luhn check.
        /// </summary>
        public static bool IsASuspectedAccount(string s)
        {
            return !string.IsNullOrEmpty(s) && DigitRun.Matches(s).Cast<Match>().Any(m => IsLuhnValid(m.Value));
        }

        /// <summary>
        /// Masks each suspected account in the text, keeping its first six and last four digits.
        /// </summary>
        public static void SmartMask(ref string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            s = DigitRun.Replace(s, m => IsLuhnValid(m.Value)
                ? m.Value.Substring(0, 6) + new string('*', m.Value.Length - 10) + m.Value.Substring(m.Value.Length - 4)
                : m.Value);
        }

        private static bool IsLuhnValid(string number)
        {
            if (!IsNumeric(number)) return false;
            int sum = 0;
            for (int i = 0; i < number.Length; i++)
            {
                int d = number[number.Length - 1 - i] - '0';
                if (i % 2 == 1)
                {
                    d *= 2;
                    if (d > 9) d -= 9;
                }
                sum += d;
            }
            return sum % 10 == 0;
        }

        #endregion

        #region Paths

        /// <summary>
        /// The folder of the files the library writes for the user when no UserPath is set.
        /// </summary>
        public static string DefaultPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalriNex", "EIServer")
                       + Path.DirectorySeparatorChar;
            }
        }

        /// <summary>
        /// The path without quotes, surrounding blanks and characters that no path may hold.
        /// </summary>
        public static string SanitizePath(string path)
        {
            string invalid = new string(Path.GetInvalidPathChars()) + "\"";
            return new string((path ?? "").Trim().Where(c => invalid.IndexOf(c) < 0).ToArray());
        }

        #endregion

        #region Card types and transaction codes

        public static string GetNonXmlCardType(this string account)
        {
            string digits = new string((account ?? "").Where(char.IsDigit).ToArray());
            return CardTypeParser.GetCardType(digits.Length >= 6 ? digits.Substring(0, 6) : digits, true);
        }

        /// <summary>
        /// The library's two-letter card type for a card type the gateway (or the library) names.
        /// </summary>
        public static string CustomerCardType(string cardType)
        {
            return CardTypeParser.ParseUsaEpayCardType(cardType);
        }

        /// <summary>
        /// The library's transaction type for the type that the gateway's reports give.
        /// </summary>
        public static string CustomerTransactionType(string gatewayType)
        {
            switch ((gatewayType ?? "").Trim().ToLowerInvariant())
            {
                case "sale": return "CreditSale";
                case "credit": return "CreditReturn";
                case "auth only": return "CreditAuth";
                case "check": return "ACHSale";
                case "check credit": return "ACHReturn";
                case "voided": return "Void";
                default: return gatewayType;
            }
        }

        public static string GetTransactiontype(XmlElement elem, string field)
        {
            return GetTransactionTypeFromCode(GetField(elem, field), false);
        }

        /// <summary>
        /// The transaction type for a processor's transaction code (G before the action codes of the gift server).
        /// </summary>
        public static string GetTransactionTypeFromCode(string code, bool isDebit)
        {
            string prefix = isDebit ? "Debit" : "Credit";
            switch ((code ?? "").Trim().ToUpperInvariant())
            {
                case "1": return prefix + "Sale";
                case "2": return prefix + "Return";
                case "3": return "Void";
                case "4": return "CreditAuth";
                case "5": return "CreditForce";
                case "6": return "CreditAddTip";
                case "G2": return "GiftAddValue";
                case "G4": return "GiftBalance";
                case "G7": return "GiftRedeem";
                case "G11": return "GiftVoid";
                default: return "";
            }
        }

        /// <summary>
        /// A reference that the reporting server issued (a GUID), which the gateway cannot void.
        /// </summary>
        public static bool IsValidUniqueTransRef(string uniqueTransRef)
        {
            Guid guid;
            return Guid.TryParse(uniqueTransRef, out guid);
        }

        /// <summary>
        /// A gateway reference number.
        /// </summary>
        public static bool IsValidLegacyUniqueTransRef(string uniqueTransRef)
        {
            return IsNumeric(uniqueTransRef);
        }

        /// <summary>
        /// Whether the library runs on a PAX Android terminal.
        /// </summary>
        public static bool IsPaxAndroidDevice()
        {
            const string buildProp = "/system/build.prop";
            return File.Exists(buildProp) && File.ReadAllText(buildProp).IndexOf("manufacturer=PAX", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        #endregion

        #region Reports

        /// <summary>
        /// A data set with one table whose text columns are the given fields.
        /// </summary>
        public static DataSet GetDataSet(string[] fields)
        {
            DataSet dataSet = new DataSet();
            DataTable table = dataSet.Tables.Add("Transactions");
            foreach (string field in fields)
                table.Columns.Add(field.Trim(), typeof(string));
            return dataSet;
        }

        /// <summary>
        /// Adds the rows of a CSV text (its first line names the columns) to the data set's table.
        /// </summary>
        public static void PopulateDataSet(DataSet dataSet, string csv)
        {
            DataTable table = dataSet.Tables[0];
            string[] lines = csv.Replace("\r", "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0) return;
            string[] header = SplitCsvLine(lines[0]);
            foreach (string line in lines.Skip(1))
            {
                string[] values = SplitCsvLine(line);
                DataRow row = table.NewRow();
                for (int i = 0; i < header.Length && i < values.Length; i++)
                    if (table.Columns.Contains(header[i])) row[header[i]] = values[i];
                table.Rows.Add(row);
            }
        }

        public static void ExportDataSetToCsv(DataTable table, string fileName)
        {
            StringBuilder csv = new StringBuilder();
            csv.AppendLine(string.Join(",", table.Columns.Cast<DataColumn>().Select(c => CsvValue(c.ColumnName))));
            foreach (DataRow row in table.Rows)
                csv.AppendLine(string.Join(",", row.ItemArray.Select(v => CsvValue(Convert.ToString(v, CultureInfo.InvariantCulture)))));
            File.WriteAllText(fileName, csv.ToString());
        }

        private static string CsvValue(string value)
        {
            return value.IndexOfAny(new[] { ',', '"', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private static string[] SplitCsvLine(string line)
        {
            var values = new System.Collections.Generic.List<string>();
            StringBuilder value = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { value.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else value.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { values.Add(value.ToString()); value.Clear(); }
                else value.Append(c);
            }
            values.Add(value.ToString());
            return values.ToArray();
        }

        #endregion

        #region Back-office endpoints

        /// <summary>
        /// The VTS (registration and versions) server of an endpoint; LocalHost is this machine.
        /// </summary>
        public static string getVTSUrl(eReportingEndpoint endpoint)
        {
            switch (endpoint)
            {
                case eReportingEndpoint.Staging: return "https://vts-staging.example";
                case eReportingEndpoint.Dev: return "https://vts-dev.example";
                case eReportingEndpoint.Preview: return "https://vts-preview.example";
                case eReportingEndpoint.LocalHost: return "http://localhost:8812";
                default: return "https://vts.example";
            }
        }

        public static string getVTSApiKey(eReportingEndpoint endpoint)
        {
            return endpoint == eReportingEndpoint.Production ? "YOUR_VTS_API_KEY" : "YOUR_VTS_TEST_API_KEY";
        }

        public static string getTSLApiKey(eReportingEndpoint endpoint)
        {
            return endpoint == eReportingEndpoint.Production ? "YOUR_TSL_API_KEY" : "YOUR_TSL_TEST_API_KEY";
        }

        #endregion
    }
}
