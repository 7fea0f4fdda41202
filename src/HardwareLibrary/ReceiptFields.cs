/*
 * Holds a store's receipt settings and moves them to and from attributes of an XML element:
 * setReceipt reads and getReceiptFieldsAsXml writes under the same attribute names, so written
 * values read back.
 */
using System.Windows.Forms;
using System.Xml;
using System.Runtime.InteropServices;

using CipDevice.Interface;
using CipEiServerWpf.Interfaces;

namespace HardwareLibrary
{
    /// <summary>
    /// With ClassInterfaceType.None, COM clients reach this class only through IReceiptFields.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class ReceiptFields : IReceiptFields
    {
        /// <summary>
        /// Attribute names shared by reading and writing; StoreAddress1 is stored as StoreAddress
        /// and CityStateZip as City. The text fields' names are on Log's reply allow-list and the
        /// Use flags on its request list, so their values appear unmasked in logs.
        /// </summary>
        const string LICENSE_NAME = "LicenseName";
        const string STORE_NAME = "StoreName";
        const string MERCHANT_NUMBER = "MerchantNumber";
        const string STORE_ADDRESS = "StoreAddress";
        const string STORE_ADDRESS2 = "StoreAddress2";
        const string CITY = "City";
        const string STORE_PHONE = "StorePhone";
        const string FOOTER1 = "Footer1";
        const string FOOTER2 = "Footer2";
        const string FOOTER3 = "Footer3";
        const string USE_TIPS = "UseTips";
        const string USE_FEES = "UseFees";
        const string USE_LEVEL2 = "UseLevel2";

        public string LicenseName { get; set; }
        public string StoreName { get; set; }
        public string MerchantNumber { get; set; }
        public string StoreAddress1 { get; set; }
        public string StoreAddress2 { get; set; }
        public string CityStateZip { get; set; }
        public string StorePhone { get; set; }
        public string Footer1 { get; set; }
        public string Footer2 { get; set; }
        public string Footer3 { get; set; }
        public bool UseTips { get; set; }
        public bool UseFees { get; set; }
        public bool UseLevel2 { get; set; }
        /// <summary>
        /// Resets every text property to an empty string and every flag to false.
        /// </summary>
        public void clear()
        {
            LicenseName = "";
            StoreName = "";
            MerchantNumber = "";
            StoreAddress1 = "";
            StoreAddress2 = "";
            CityStateZip = "";
            StorePhone = "";
            Footer1 = "";
            Footer2 = "";
            Footer3 = "";
            UseTips = false;
            UseFees = false;
            UseLevel2 = false;
        }
        /// <summary>
        /// Every property is overwritten from its attribute, so no earlier value is kept.
        /// </summary>
        public void setReceipt(XmlElement elem)
        {
            LicenseName = StaticMethods.GetField(elem, LICENSE_NAME);
            StoreName = StaticMethods.GetField(elem, STORE_NAME);
            MerchantNumber = StaticMethods.GetField(elem, MERCHANT_NUMBER);
            StoreAddress1 = StaticMethods.GetField(elem, STORE_ADDRESS);
            StoreAddress2 = StaticMethods.GetField(elem, STORE_ADDRESS2);
            CityStateZip = StaticMethods.GetField(elem, CITY);
            StorePhone = StaticMethods.GetField(elem, STORE_PHONE);
            Footer1 = StaticMethods.GetField(elem, FOOTER1);
            Footer2 = StaticMethods.GetField(elem, FOOTER2);
            Footer3 = StaticMethods.GetField(elem, FOOTER3);
            UseTips = StaticMethods.GetBoolField(elem, USE_TIPS);
            UseFees = StaticMethods.GetBoolField(elem, USE_FEES);
            UseLevel2 = StaticMethods.GetBoolField(elem, USE_LEVEL2);
        }

        public void getReceiptFieldsAsXml(XmlElement elem)
        {
            StaticMethods.SetAttribute(elem, LICENSE_NAME, LicenseName);
            StaticMethods.SetAttribute(elem, STORE_NAME, StoreName);
            StaticMethods.SetAttribute(elem, MERCHANT_NUMBER, MerchantNumber);
            StaticMethods.SetAttribute(elem, STORE_ADDRESS, StoreAddress1);
            StaticMethods.SetAttribute(elem, STORE_ADDRESS2, StoreAddress2);
            StaticMethods.SetAttribute(elem, CITY, CityStateZip);
            StaticMethods.SetAttribute(elem, STORE_PHONE, StorePhone);
            StaticMethods.SetAttribute(elem, FOOTER1, Footer1);
            StaticMethods.SetAttribute(elem, FOOTER2, Footer2);
            StaticMethods.SetAttribute(elem, FOOTER3, Footer3);
            // Flags are written with bool.ToString, giving "True" or "False".
            StaticMethods.SetAttribute(elem, USE_TIPS, UseTips.ToString());
            StaticMethods.SetAttribute(elem, USE_FEES, UseFees.ToString());
            StaticMethods.SetAttribute(elem, USE_LEVEL2, UseLevel2.ToString());
 
        }
    }
}
