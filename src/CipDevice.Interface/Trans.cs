using System.Text.RegularExpressions;

namespace CipDevice.Interface
{
    /// <summary>
    /// The rules of each transaction type (CreditSale, DebitSale, ACHReturn, GiftRedeem, Void, ...).
    /// </summary>
    public static class Trans
    {
        public static bool IsSale(string transType)
        {
            return transType != null && transType.EndsWith("Sale");
        }

        public static bool isReturn(string transType)
        {
            return transType != null && transType.EndsWith("Return");
        }

        public static bool isVoid(string transType)
        {
            return transType != null && transType.Contains("Void");
        }

        public static bool isAuth(string transType)
        {
            return "CreditAuth".Equals(transType);
        }

        public static bool isACH(string transType)
        {
            return transType != null && transType.StartsWith("ACH");
        }

        public static bool isCredit(string transType)
        {
            return transType != null && transType.StartsWith("Credit");
        }

        public static bool isPureDebit(string transType)
        {
            return transType != null && transType.StartsWith("Debit");
        }

        /// <summary>
        /// A debit sale or return, or a sale that the card holder may take as debit.
        /// </summary>
        public static bool isDebit(string transType)
        {
            return isPureDebit(transType) || "CreditDebitSale".Equals(transType);
        }

        public static bool isGift(string transType)
        {
            return transType != null && transType.StartsWith("Gift");
        }

        /// <summary>
        /// A gift transaction, or the void of one (its unique reference starts with G).
        /// </summary>
        public static bool isGift(string transType, string uniqueTransRef)
        {
            return isGift(transType) ||
                   ("Void".Equals(transType) && uniqueTransRef != null && uniqueTransRef.StartsWith("G"));
        }

        /// <summary>
        /// Card and check transactions that can run again on the reference of an earlier one.
        /// </summary>
        public static bool isQuickable(string transType)
        {
            return !isDebit(transType) && (IsSale(transType) || isReturn(transType) || isAuth(transType));
        }

        /// <summary>
        /// Transactions that name an earlier transaction instead of carrying an account.
        /// </summary>
        public static bool isTransWithPassphrase(ITransFields transFields)
        {
            return isVoid(transFields.TransType) || "CreditAddTip".Equals(transFields.TransType) ||
                   (!StaticMethods.IsBlankOrTrueZero(transFields.UniqueTransRef) && string.IsNullOrWhiteSpace(transFields.AccountData));
        }

        public static bool needsAccount(string transType)
        {
            return IsSale(transType) || isReturn(transType) || isAuth(transType) || "CreditForce".Equals(transType);
        }

        /// <summary>
        /// Whether the card is taken on the secure screen for this type.
        /// </summary>
        public static bool useSecureScreen(string transType)
        {
            return needsAccount(transType) && !isACH(transType);
        }

        public static string getTransCaption(string transType)
        {
            return Regex.Replace(transType ?? "", "(?<=[a-z])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
        }
    }
}
