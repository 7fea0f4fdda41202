using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CipDevice.Interface
{
    /// <summary>
    /// Magnetic stripe data: track 1 is %B{account}^{name}^{YYMM}...? and track 2 is ;{account}={YYMM}...?
    /// </summary>
    public static class Swipe
    {
        public const string T1_START = "%";
        public const string T1_END = "?";
        public const string T2_START = ";";
        public const string T2_END = "?";
        public const string swipeError = "Invalid swipe or account number.";

        public static void normalize(ref string swipe)
        {
            swipe = (swipe ?? "").Replace("\r", "").Replace("\n", "").Replace("\t", "").Trim();
        }

        /// <summary>
        /// The account number of a swipe (track 2, else track 1), or the digits of a keyed account.
        /// </summary>
        public static string getAccount(string accountData)
        {
            if (string.IsNullOrWhiteSpace(accountData)) return "";
            int t2 = accountData.IndexOf(T2_START);
            if (t2 >= 0)
            {
                string track2 = accountData.Substring(t2 + 1);
                int end = track2.IndexOf('=');
                return digits(end >= 0 ? track2.Substring(0, end) : track2);
            }
            if (accountData.StartsWith(T1_START))
            {
                string track1 = accountData.Substring(1);
                int end = track1.IndexOf('^');
                return digits(end >= 0 ? track1.Substring(0, end) : track1);
            }
            return digits(accountData);
        }

        /// <summary>
        /// SHA-1 (hex) of the account, so that a card can be recognised without keeping its number.
        /// </summary>
        public static string getHashedAccount(string accountData)
        {
            string account = getAccount(accountData);
            if (account.Length == 0) return "";
            using (SHA1 sha1 = SHA1.Create())
            {
                return string.Concat(sha1.ComputeHash(Encoding.ASCII.GetBytes(account)).Select(b => b.ToString("x2")));
            }
        }

        public static string maskAccount(string accountData)
        {
            return StaticMethods.MaskAccount(getAccount(accountData));
        }

        public static bool isManualEntry(string swipe)
        {
            return string.IsNullOrWhiteSpace(swipe) || (!swipe.StartsWith(T1_START) && swipe.IndexOf(T2_START) < 0);
        }

        private static string digits(string s)
        {
            return new string(s.Where(char.IsDigit).ToArray());
        }
    }
}
