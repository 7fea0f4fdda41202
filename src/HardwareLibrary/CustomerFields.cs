/*
 * Holds one customer's contact details and a scheduled-payments flag, and moves them to and from
 * XML. populateCustomerFields reads them from an element's attributes, and setFields writes a
 * CustomerFields child under a request document's root element. When the integrator supplies a
 * customer object, setFields writes that object's billing data instead of this instance's values.
 * Copy and Clear let callers snapshot or reset the data without building XML.
 */
using System.Runtime.InteropServices;
using CipDevice.Interface;
using System.Xml;

namespace HardwareLibrary
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class CustomerFields : ICustomerFields
    {
        /// <summary>
        /// The constructor is internal, so instances come from inside this assembly. A new instance
        /// starts with every string null, while Clear sets them to empty strings, so callers may
        /// see either form for an unset field.
        /// </summary>
        internal CustomerFields()
        {
            LastName = null;
            CustomerID = null;
            FirstName = null;
            Company = null;
            Address = null;
            Address2 = null;
            State = null;
            City = null;
            Zip = null;
            Phone = null;
            Country = null;
            EMail = null;
            ScheduledPayments = false;
        }

        public string CustomerID
        { // can be null
            get; 
            set; 
        }

        public string FirstName
        { // can be null
            get; 
            set;
        }

        public string LastName
        { // can be null
            get; 
            set;
        }

        public string Company
        { // can be null
            get; 
            set;
        }

        public string Address
        { // can be null
            get; 
            set;
        }

        public string Address2
        { // can be null
            get; 
            set;
        }

        public string City
        { // can be null
            get; 
            set;
        }

        public string State
        { // can be null
            get; 
            set;
        }

        public string Zip
        { // can be null
            get; 
            set;
        }

        public string Country
        { // can be null
            get; 
            set;
        }

        public string Phone
        { // can be null
            get; 
            set;
        }

        public string EMail
        { // can be null
            get; 
            set;
        }

        public bool ScheduledPayments
        {
            get;
            set;
        }

        #region ICustomerFields Members

        public void Clear()
        {
            // All the text fields become "" rather than null, which differs from the state right
            // after construction.
            Phone = EMail = Country = Zip = State = City = Address2 = Address = LastName = FirstName = Company = CustomerID = "";
            ScheduledPayments = false;
        }

        /// <summary>
        /// XmlElement.GetAttribute returns an empty string for a missing attribute, so after this
        /// call no field is null. The e-mail attribute is read as "Email" although the property is
        /// EMail, and setFields writes the same attribute name.
        /// </summary>
        public void populateCustomerFields(XmlElement elem)
        {
            CustomerID      = elem.GetAttribute("CustomerID");
            Company         = elem.GetAttribute("Company");
            FirstName       = elem.GetAttribute("FirstName");
            LastName        = elem.GetAttribute("LastName");
            Address         = elem.GetAttribute("Address");
            Address2        = elem.GetAttribute("Address2");
            City            = elem.GetAttribute("City");
            State           = elem.GetAttribute("State");
            Zip             = elem.GetAttribute("Zip");
            Country         = elem.GetAttribute("Country");
            Phone           = elem.GetAttribute("Phone");
            EMail           = elem.GetAttribute("Email");

            // A missing ScheduledPayments attribute reaches IsTrue as an empty string.
            ScheduledPayments = elem.GetAttribute("ScheduledPayments").IsTrue();
        }

        /// <summary>
        /// Requires docRequest to already have a root element, because the new CustomerFields
        /// element is appended to DocumentElement. Each attribute is chosen separately by the same
        /// null check on CustomerObject. When that object is present, its BillingAddress fields and
        /// its Enabled flag replace every local value, including CustomerID. The element is
        /// attached before the attributes are set, and it is also returned so the caller can add to
        /// it.
        /// </summary>
        public XmlElement setFields(XmlDocument docRequest, IEasyIntegrator easyIntegrator) 
        {
            XmlElement rootElem = docRequest.DocumentElement;
            XmlElement subElem = docRequest.CreateElement("CustomerFields");
            rootElem.AppendChild(subElem);
                subElem.SetAttribute("CustomerID",  easyIntegrator.Customer.CustomerObject == null ? CustomerID : easyIntegrator.Customer.CustomerObject.CustomerID);
                subElem.SetAttribute("Company",     easyIntegrator.Customer.CustomerObject == null ? Company : easyIntegrator.Customer.CustomerObject.BillingAddress.Company);
                subElem.SetAttribute("FirstName",   easyIntegrator.Customer.CustomerObject == null ? FirstName : easyIntegrator.Customer.CustomerObject.BillingAddress.FirstName);
                subElem.SetAttribute("LastName",    easyIntegrator.Customer.CustomerObject == null ? LastName : easyIntegrator.Customer.CustomerObject.BillingAddress.LastName);
                subElem.SetAttribute("Address",     easyIntegrator.Customer.CustomerObject == null ? Address : easyIntegrator.Customer.CustomerObject.BillingAddress.Street);
                subElem.SetAttribute("Address2",    easyIntegrator.Customer.CustomerObject == null ? Address2 : easyIntegrator.Customer.CustomerObject.BillingAddress.Street2);
                subElem.SetAttribute("City",        easyIntegrator.Customer.CustomerObject == null ? City : easyIntegrator.Customer.CustomerObject.BillingAddress.City);
                subElem.SetAttribute("State",       easyIntegrator.Customer.CustomerObject == null ? State : easyIntegrator.Customer.CustomerObject.BillingAddress.State);
                subElem.SetAttribute("Country",     easyIntegrator.Customer.CustomerObject == null ? Country : easyIntegrator.Customer.CustomerObject.BillingAddress.Country);
                subElem.SetAttribute("Phone",       easyIntegrator.Customer.CustomerObject == null ? Phone : easyIntegrator.Customer.CustomerObject.BillingAddress.Phone);
                subElem.SetAttribute("Email",       easyIntegrator.Customer.CustomerObject == null ? EMail : easyIntegrator.Customer.CustomerObject.BillingAddress.Email);
                subElem.SetAttribute("Zip",         easyIntegrator.Customer.CustomerObject == null ? Zip : easyIntegrator.Customer.CustomerObject.BillingAddress.Zip);
                // bool.ToString gives "True" or "False", so the flag is written with a capital
                // letter.
                subElem.SetAttribute("ScheduledPayments", easyIntegrator.Customer.CustomerObject == null ? ScheduledPayments.ToString() : easyIntegrator.Customer.CustomerObject.Enabled.ToString());
            return subElem;
        }

        /// <summary>
        /// Makes a field-by-field copy into a new instance. Strings are immutable in .NET, so the
        /// copy and the original can later be changed independently.
        /// </summary>
        public ICustomerFields Copy()
        {
            CustomerFields newCopy = new CustomerFields
                {
                    CustomerID = CustomerID,
                    Company = Company,
                    FirstName = FirstName,
                    LastName = LastName,
                    Address = Address,
                    Address2 = Address2,
                    City = City,
                    State = State,
                    Zip = Zip,
                    Country = Country,
                    Phone = Phone,
                    EMail = EMail,
                    ScheduledPayments = ScheduledPayments
                };
            return newCopy;
        }
        #endregion
    }
}
