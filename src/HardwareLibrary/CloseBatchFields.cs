/*
 * Holds settlement totals for a closed batch in credit, debit and gift groups, each with an amount
 * submitted, an amount settled and a count, plus result messages for credit and debit. setResult
 * fills an instance from an XML result element and Clone copies it. AppendCloseBatchFields adds
 * another instance's values onto this one, so several results can be summed into one. The
 * constructor and Clear set every value to zero or an empty string.
 */
using System.Runtime.InteropServices;
using System.Xml;
using CipDevice.Interface;
using CipEiServerWpf.Interfaces;

namespace HardwareLibrary
{
    /// <summary>
    /// ClassInterfaceType.None exposes no generated class interface to COM, so COM clients reach
    /// this object only through the interfaces it implements.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class CloseBatchFields: ICloseBatchFields 
    {
        public CloseBatchFields()
        {
            Clear();
        }

        public string CreditResultMessage { get; set; }

        public decimal CreditSubmitted { get; set; }

        public decimal CreditSettled { get; set; }

        public int CreditCount { get; set; }

        public string DebitResultMessage { get; set; }

        public decimal DebitSubmitted { get; set; }

        public decimal DebitSettled { get; set; }

        public int DebitCount { get; set; }

        public decimal GiftSubmitted { get; set; }

        public decimal GiftSettled { get; set; }

        public int GiftCount { get; set; }

        public void Clear()
        {
            CreditResultMessage = DebitResultMessage = "";
            DebitCount = GiftCount = CreditCount = 0;
            CreditSettled = CreditSubmitted = 0m;
            GiftSubmitted = DebitSubmitted = GiftSettled = DebitSettled = 0m;
        }

        /// <summary>
        /// Copies all eleven properties into a new instance, so later changes to either object do
        /// not affect the other.
        /// </summary>
        public ICloseBatchFields Clone()
        {
            var fields = new CloseBatchFields
            {
                CreditCount = CreditCount,
                CreditResultMessage = CreditResultMessage,
                CreditSettled = CreditSettled,
                CreditSubmitted = CreditSubmitted,
                DebitCount = DebitCount,
                DebitResultMessage = DebitResultMessage,
                DebitSettled = DebitSettled,
                DebitSubmitted = DebitSubmitted,
                GiftCount = GiftCount,
                GiftSettled = GiftSettled,
                GiftSubmitted = GiftSubmitted
            };
            return fields;
        }

        public void setResult(XmlElement elem)
        {
            // The credit message comes from the element named RESULT_MESSAGE, not from a
            // credit-prefixed name, and the gift group has no message field.
            CreditResultMessage  = StaticMethods.GetField(elem, "RESULT_MESSAGE");
            CreditSubmitted = StaticMethods.GetDecimalField(elem, "CREDIT_SUBMITTED");
            CreditSettled = StaticMethods.GetDecimalField(elem, "CREDIT_SETTLED");
            CreditCount = StaticMethods.GetIntField(elem, "CREDIT_COUNT", 0);

            GiftSubmitted = StaticMethods.GetDecimalField(elem, "GIFT_SUBMITTED");
            GiftSettled = StaticMethods.GetDecimalField(elem, "GIFT_SETTLED");
            GiftCount = StaticMethods.GetIntField(elem, "GIFT_COUNT", 0);

            DebitResultMessage = StaticMethods.GetField(elem, "DEBIT_RESULT_MESSAGE");
            DebitSubmitted = StaticMethods.GetDecimalField(elem, "DEBIT_SUBMITTED");
            DebitSettled = StaticMethods.GetDecimalField(elem, "DEBIT_SETTLED");
            DebitCount = StaticMethods.GetIntField(elem, "DEBIT_COUNT", 0);
        }


        /// <summary>
        /// Adds each amount and count and joins the messages with a space. Starting from a cleared
        /// instance, the join leaves a leading space: appending "OK" to "" gives " OK", and
        /// appending "DONE" after that gives " OK DONE".
        /// </summary>
        public void AppendCloseBatchFields(ICloseBatchFields fields)
        {
            CreditResultMessage += " " + fields.CreditResultMessage;
            DebitResultMessage += " " + fields.DebitResultMessage;
            CreditCount += fields.CreditCount;
            CreditSettled += fields.CreditSettled;
            CreditSubmitted += fields.CreditSubmitted;
            DebitCount += fields.DebitCount;
            DebitSettled += fields.DebitSettled;
            DebitSubmitted += fields.DebitSubmitted;
            GiftCount += fields.GiftCount;
            GiftSettled += fields.GiftSettled;
            GiftSubmitted += fields.GiftSubmitted;
        }
    }


}
