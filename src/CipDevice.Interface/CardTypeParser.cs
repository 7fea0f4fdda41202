using System.Linq;

namespace CipDevice.Interface
{
    /// <summary>
    /// Card types: the library's two-letter codes (VI, MC, AX, DS, JC, DC) from a card's first digits
    /// or from the type that the gateway names.
    /// </summary>
    public static class CardTypeParser
    {
        /// <summary>
        /// The card type of a BIN (first six digits): the two-letter code, or the full name when not abbreviated.
        /// </summary>
        public static string GetCardType(string firstSix, bool abbreviated)
        {
            string code = binCode(firstSix ?? "");
            if (abbreviated || code.Length == 0) return code;
            switch (code)
            {
                case "VI": return "Visa";
                case "MC": return "MasterCard";
                case "AX": return "American Express";
                case "DS": return "Discover";
                case "JC": return "JCB";
                default: return "Diners Club";
            }
        }

        /// <summary>
        /// The two-letter code for a card type as the gateway (or GetCardType) names it.
        /// </summary>
        public static string ParseUsaEpayCardType(string cardType)
        {
            switch ((cardType ?? "").Trim().ToUpperInvariant())
            {
                case "V":
                case "VI":
                case "VS":
                case "VISA":
                    return "VI";
                case "M":
                case "MC":
                case "MASTERCARD":
                    return "MC";
                case "A":
                case "AX":
                case "AMEX":
                case "AMERICAN EXPRESS":
                    return "AX";
                case "DS":
                case "DISC":
                case "DISCOVER":
                    return "DS";
                case "J":
                case "JC":
                case "JCB":
                    return "JC";
                case "DC":
                case "DINERS CLUB":
                    return "DC";
                default:
                    return cardType;
            }
        }

        private static string binCode(string bin)
        {
            if (bin.Length < 2 || !bin.All(char.IsDigit)) return "";
            int two = int.Parse(bin.Substring(0, 2));
            int four = bin.Length >= 4 ? int.Parse(bin.Substring(0, 4)) : 0;
            if (bin[0] == '4') return "VI";
            if ((two >= 51 && two <= 55) || (four >= 2221 && four <= 2720)) return "MC";
            if (two == 34 || two == 37) return "AX";
            if (four == 6011 || two == 65 || (bin.Length >= 3 && int.Parse(bin.Substring(0, 3)) >= 644 && int.Parse(bin.Substring(0, 3)) <= 649)) return "DS";
            if (four >= 3528 && four <= 3589) return "JC";
            if (two == 36 || two == 38 || (bin.Length >= 3 && int.Parse(bin.Substring(0, 3)) >= 300 && int.Parse(bin.Substring(0, 3)) <= 305)) return "DC";
            return "";
        }
    }
}
