/*
 * Holds the inputs of one payment or report request: amounts, card or swipe data, billing details,
 * debit PIN data, ACH fields and report options. It moves them between XML and the bound
 * IEasyIntegrator. populateTransFields reads a TransFields element into the integrator's
 * TransFields and Customer. processSwipe splits swiped track data into an account, an expiry, a
 * masked account and a cardholder name, the last two stored in the integrator's ResultsFields.
 * setParameters writes the request attributes and calls validateSwipe on the way, while
 * validatestrings enforces per-field limits. Clear, reset and clearSensitiveFields wipe state
 * between transactions, safeClone copies only non-sensitive values to a new instance, and logIt
 * writes a masked summary.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Xml;
using CipDevice.Interface;
using Messaging;
using IOC;

namespace HardwareLibrary
{
    /// <summary>
    /// With ClassInterfaceType.None, COM clients get no generated class interface, so they can
    /// reach only the members of ITransFields.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class TransFields : ITransFields
    {
        /// <summary>
        /// Supplies configuration, the selected PIN pad, the results object and the log. The
        /// parameterless constructor leaves it null, so methods that read it need an instance built
        /// with the injecting constructor.
        /// </summary>
        private readonly IEasyIntegrator _easyIntegrator;
        public bool dontShowProcessing { get; set; }

        public bool hasCustomerID { get; set; }
        private string m_AccountData = "";
        private string m_Cashier = string.Empty;
        private string m_ApprovalNumber = "";
        private string m_TransactionReference = "";
        private string m_AccountExpirationDate = "";
        private string m_BillingStreetAddress = "";
        private string m_BillingZip = "";
        private string m_CVVNumber = "";
        private string m_PinPadNumber = "";
        private string m_PinpadBlock = "";
        private string m_SMID = "";
        private string m_text = "";
        private string m_fileName = "";
        private string m_fromDate = "";
        private string m_toDate = "";
        /// <summary>
        /// Neither Clear nor reset touches this value, so it keeps whatever populateTransFields
        /// last parsed, or 60.
        /// </summary>
        private int m_signatureReduction = 60;
        private bool m_WasTestDebit = false;
        private bool m_hasNoMask = false;
        private string m_DUKPT ="";
        /// <summary>
        /// These fields start as null, unlike the initialized ones above. Clear later assigns most
        /// of them but never _driversLicenseState, _achType or _checkNumber, so those stay null
        /// until a setter runs.
        /// </summary>
        private string _billingName;
        private string m_UniqueTransRef;
        private string m_Level2CustomerCode;
        private string m_Level2OrderNumber;
        private string _routing;
        private string _driversLicense;
        private string _driversLicenseState;
        private string _achType;
        private string _checkNumber;
        private string _phone;
        private string m_ACHFormat = "";
        /// <summary>
        /// Accumulates device names through the devices setter; see that property for the append
        /// and clear rules.
        /// </summary>
        private string m_devices = "";

        /// <summary>
        /// Only the field initializers apply here: Clear is not run and _easyIntegrator stays null.
        /// </summary>
        public TransFields()
        {
        }

        public TransFields(IEasyIntegrator easyIntegrator)
        {
            AmountTotal = 0;
            isSwipe = false;
            isEncryptedKeyedIn = false;
            CashBack = 0;
			_easyIntegrator = easyIntegrator;
            // Clear runs reset and also zeroes AmountTotal and CashBack, so a new instance starts
            // in the same state Clear leaves between transactions.
            Clear();
        }
        // ReSharper disable once InconsistentNaming
        public string PINPAD
        {
            // Attribute name under which setParameters sends either the PIN pad number or the SMID
            // followed by the PIN block for debit transactions.
            get { return "PinPad"; }
        }

        public string acct
        {
            // When the swipe arrived encrypted, AccountData is returned untouched; otherwise it is
            // passed through Swipe.getAccount to obtain the account part.
            get { return wasSwipeEncrypted ? AccountData : Swipe.getAccount(AccountData); }
        }

        public string AccountData
        {
            get
            {
                return m_AccountData;
            }
            set
            {
                m_AccountData = value;
            }
        }
        public decimal AmountTotal { get; set; }
        /// <summary>
        /// Set to AmountTotal when populateTransFields reads the request, so it keeps the amount as
        /// received; Clear zeroes it and safeClone copies it.
        /// </summary>
        public decimal originalAmount { get; set; }
        public string Cashier
        {
            get
            {
                return m_Cashier;
            }
            set
            {
                m_Cashier = value;
            }
        }
        public string ApprovalNumber
        {
            get
            {
                return m_ApprovalNumber;
            }
            set
            {
                m_ApprovalNumber = value;
            }
        }


        public string TransactionReference
        {
            get
            {
                return m_TransactionReference;
            }
            set
            {
                m_TransactionReference = value;
            }
        }
        public string AccountExpirationDate
        {
            get
            {
                return m_AccountExpirationDate;
            }
            set
            {
                m_AccountExpirationDate = value;
            }
        }
        public string BillingStreetAddress
        {
            get { return m_BillingStreetAddress; }
            set { m_BillingStreetAddress = value; }
        }
        public string BillingZip
        {
            get
            {
                return m_BillingZip;
            }
            set
            {
                m_BillingZip = value;
            }
        }

        public string BillingName
        {
            get { return _billingName; }
            set { _billingName = value; }
        }
        public string CVVNumber
        {
            get
            {
                return m_CVVNumber;
            }
            set
            {
                m_CVVNumber = value;
            }
        }

        /// <summary>
        /// Drives branches in useSecureScreen, processSwipe and setParameters. setParameters can
        /// rewrite it to "DebitSale" and validateSwipe to "CreditSale", so its value after those
        /// calls may differ from the request.
        /// </summary>
        public string TransType { get; set; }

        public string PinPadNumber
        {
            get
            {
                return m_PinPadNumber;
            }
            set
            {
                m_PinPadNumber = value;
            }
        }
        public string PinpadBlock
        {
            get
            {
                return m_PinpadBlock;
            }
            set
            {
                m_PinpadBlock = value;
            }
        }

        public string SMID
        {
            get
            {
                return m_SMID;
            }
            set
            {
                m_SMID = value;
            }
        }

        /// <summary>
        /// Set by processSwipe from whether track two was extracted, and read by validateSwipe to
        /// decide between sending the stored swipe and validating manual entry; reset clears it.
        /// </summary>
        public bool isSwipe { get; set; }
        public bool isEncryptedKeyedIn { get; set; }
        /// <summary>
        /// When true, processSwipe returns at once and setParameters skips validateSwipe; reset
        /// sets it back to false.
        /// </summary>
        public bool wasSwipeEncrypted { get; set; }
        /// <summary>
        /// useSecureScreen returns false early when this is set on the integrator's TransFields;
        /// Clear and reset clear it and safeClone copies it.
        /// </summary>
        public bool isPreAuth { get; set; }

        public string text
        {
            get
            {
                return m_text;
            }
            set
            {
                m_text = value;
            }
        }

        public string fileName
        {
            get
            {
                return m_fileName;
            }
            set
            {
                m_fileName = value;
            }
        }

        public string fromDate
        {
            get
            {
                return m_fromDate;
            }
            set
            {
                m_fromDate = value;
            }
        }

        public string toDate
        {
            get
            {
                return m_toDate;
            }
            set
            {
                m_toDate = value;
            }
        }

        public string ReportName { get; set; }

        public string Format { get; set; }

        /// <summary>
        /// Defaults to 60.
        /// </summary>
        public int signatureReduction
        {
            get
            {
                return m_signatureReduction;
            }
            set
            {
                m_signatureReduction = value;
            }
        }

        public bool wasTestDebit
        {
            get
            {
                return m_WasTestDebit;
            }
            set
            {
                m_WasTestDebit = value;
            }
        }
        public bool hasNoMask
        {
            get
            {
                return m_hasNoMask;
            }
            set
            {
                m_hasNoMask = value;
            }
        }

        public string PartnerSoftwareVersion { get; set; }

        public string PartnerSoftwareName { get; set; }

        /// <summary>
        /// Each value is written to _easyIntegrator.TransFields and _easyIntegrator.Customer rather
        /// than through this instance's own properties, except OriginalUniqueTransRef.
        /// XmlElement.GetAttribute gives an empty string for an absent attribute, so missing text
        /// fields become "" rather than null.
        /// </summary>
        public void populateTransFields(XmlElement root)
        {
            var transFieldsNode = root.GetElement("TransFields", true);
            _easyIntegrator.TransFields.AccountData = transFieldsNode.GetAttribute("AccountData");
            _easyIntegrator.TransFields.AccountExpirationDate = transFieldsNode.GetAttribute("AccountExpirationDate");
            _easyIntegrator.TransFields.ACHFormat = transFieldsNode.GetAttribute("ACHFormat");
            _easyIntegrator.TransFields.AmountFee = transFieldsNode.GetDecimalField("AmountFee");
            _easyIntegrator.TransFields.AmountTip = transFieldsNode.GetDecimalField("AmountTip");
            _easyIntegrator.TransFields.AmountTotal = transFieldsNode.GetDecimalField("AmountTotal");
            // Snapshot of the requested total, taken right after AmountTotal is read.
            _easyIntegrator.TransFields.originalAmount = _easyIntegrator.TransFields.AmountTotal;
            _easyIntegrator.TransFields.ApprovalNumber = transFieldsNode.GetAttribute("ApprovalNumber");
            _easyIntegrator.TransFields.BillingStreetAddress = transFieldsNode.GetAttribute("BillingStreetAddress");
            _easyIntegrator.TransFields.BillingZip = transFieldsNode.GetAttribute("BillingZip");
            _easyIntegrator.TransFields.CashBack = transFieldsNode.GetDecimalField("CashBack");
            _easyIntegrator.TransFields.Cashier = transFieldsNode.GetAttribute("Cashier");
            _easyIntegrator.TransFields.CVVNumber = transFieldsNode.GetAttribute("CVVNumber");
            _easyIntegrator.TransFields.Level2CustomerCode = transFieldsNode.GetAttribute("Level2CustomerCode");
            _easyIntegrator.TransFields.Level2OrderNumber = transFieldsNode.GetAttribute("Level2OrderNumber");
            _easyIntegrator.TransFields.Level2Tax = transFieldsNode.GetDecimalField("Level2Tax");
            _easyIntegrator.TransFields.PinpadBlock = transFieldsNode.GetAttribute("PinpadBlock");
            _easyIntegrator.TransFields.PinPadNumber = transFieldsNode.GetAttribute("PinPadNumber");
            _easyIntegrator.TransFields.SMID = transFieldsNode.GetAttribute("SMID");
            _easyIntegrator.TransFields.TransactionReference = transFieldsNode.GetAttribute("TransactionReference");
            // One read feeds both the integrator's UniqueTransRef and this instance's
            // OriginalUniqueTransRef. safeClone later gives its copy this original value, so the
            // clone carries the reference as received even after validateUniqueTransRef strips its
            // prefixes.
            _easyIntegrator.TransFields.UniqueTransRef =OriginalUniqueTransRef= transFieldsNode.GetAttribute("UniqueTransRef");
            _easyIntegrator.Customer.CustomerRef = transFieldsNode.GetAttribute("CustomerRef");
            _easyIntegrator.Customer.PaymentID = transFieldsNode.GetAttribute("PaymentID");
            _easyIntegrator.TransFields.text = transFieldsNode.GetAttribute("Text");
            _easyIntegrator.TransFields.fileName = transFieldsNode.GetAttribute("FileName");
            _easyIntegrator.TransFields.fromDate = transFieldsNode.GetAttribute("FromDate");
            _easyIntegrator.TransFields.toDate = transFieldsNode.GetAttribute("ToDate");
            _easyIntegrator.TransFields.ReportName = transFieldsNode.GetAttribute("ReportName");
            _easyIntegrator.TransFields.Format = transFieldsNode.GetAttribute("Format");
            _easyIntegrator.TransFields.PartnerSoftwareName = transFieldsNode.GetAttribute("PartnerSoftwareName");
            _easyIntegrator.TransFields.PartnerSoftwareVersion = transFieldsNode.GetAttribute("PartnerSoftwareVersion");

            try
            {
                // An absent attribute reaches int.Parse as "" and throws, as does non-numeric
                // text, so both fall to the catch; "75" yields 75.
                _easyIntegrator.TransFields.signatureReduction = int.Parse(transFieldsNode.GetAttribute("SignatureReduction"));
            }
            catch
            {
                // Same default as the field initializer.
                _easyIntegrator.TransFields.signatureReduction = 60;
            }

            // Security fields are read from the same TransFields element, after all the plain
            // fields.
            _easyIntegrator.Customer.securityFields.populateFields(transFieldsNode);
        }

        /// <summary>
        /// Acts only outside the PINServer pads, in customer mode and with a non-blank reference. A
        /// leading "G" is dropped only in the local copy, and the stored reference changes only
        /// when what remains starts with "D". "GD12345" ends as "12345" and "D777" as "777", while
        /// "G12345" and "12345" are left as they were. A "D" reference on a void transaction throws
        /// instead of being stripped.
        /// </summary>
        public void validateUniqueTransRef()
        {
            try
            {
                if (_easyIntegrator.TheSelectedPinPad == SelectedPINPad.PINServerII ||
                    _easyIntegrator.TheSelectedPinPad == SelectedPINPad.PINSERVER ) return;
                if (!_easyIntegrator.ConfigFields.inCustomerMode()) return;

                if (string.IsNullOrWhiteSpace(UniqueTransRef)) return;

                var uniqueTransRef = UniqueTransRef;

                if (uniqueTransRef.StartsWith("G")) uniqueTransRef = uniqueTransRef.Substring(1);

                if (!uniqueTransRef.StartsWith("D")) return;

                if ( Trans.isVoid(TransType)) throw new Exception("Debit Transactions Cannot be Voided");

                uniqueTransRef = uniqueTransRef.Substring(1);
                UniqueTransRef = uniqueTransRef;
            }
            catch (Exception e)
            {
                // Every failure, including the void rule, is logged and rethrown as a new plain
                // Exception whose message starts "Invalid Unique Transaction ID: ", for example
                // "Invalid Unique Transaction ID: Debit Transactions Cannot be Voided".
                _easyIntegrator.Log.log(string.Format("Exception in TransFields.validateUniqueTransRef : {0}", e.Message),
                    Verbosity.ERROR);
                throw new Exception("Invalid Unique Transaction ID: " + e.Message);
            }


        }

        /// <summary>
        /// Rules are tested in order and the first that matches decides, so moving one changes the
        /// result for all later cases. The ref parameter is written only by the screen-number rule,
        /// which sets it to false and returns that value; every other path leaves it as the caller
        /// passed it. Gift transactions that already carry account data never use the secure
        /// screen, and the PINServer, LAN pad and PcCharge pads return true unless the integrator
        /// ignores the device.
        /// </summary>
        public bool useSecureScreen(ref bool usingSecureScreen, IEasyIntegrator ei)
        {
            if (Trans.isGift(TransType) && !string.IsNullOrWhiteSpace(AccountData)) return false;
            // ii's default to true
            if ((ei.TheSelectedPinPad == SelectedPINPad.PINServerII ||
                ei.TheSelectedPinPad == SelectedPINPad.PINSERVER ||
                ei.TheSelectedPinPad == SelectedPINPad.LANPinPad ||
                ei.TheSelectedPinPad == SelectedPINPad.PcCharge ||
                ei.TheSelectedPinPad == SelectedPINPad.LanPinPad2 ||
                ei.TheSelectedPinPad == SelectedPINPad.LanPinPad3 ||
                ei.TheSelectedPinPad == SelectedPINPad.LanPinPad4) && !ei.IgnoreDevice)
                return true;


            // we're in light mode
            if (!ei.ConfigFields.inCustomerMode() && Trans.isTransWithPassphrase(this)) return false;

            // secure screen is not used all the time for preAuth transactions
            if (ei.TransFields.isPreAuth) return false;

            // in light mode, TransFields clear would set screen number to 0. IR takes you to colors screen, then you should be screen 1 for DI

            if (ei.ConfigFields.ScreenNumber == 0 && !EIVersion.InSecureMode && !ei.ConfigFields.UseFees)
                return usingSecureScreen = false;

            // false is valid only when dealing with direct debit and unique trans ref
            if (TransType.Equals("CreditForce") && !string.IsNullOrWhiteSpace(UniqueTransRef))
                return ei.TheSelectedPinPad == SelectedPINPad.PcCharge;

            // true is valid only when dealing with voids and ignoring pin pad
            if (TransType.Equals("Void") && ei.TheSelectedPinPad == SelectedPINPad.PcCharge&&
                 OriginalTransType!= "UpdatePayments")
                return true;

            // sometimes we don't need a screen
            if ((TransType.Equals("CreditAddTip") || TransType.Equals("CreditForce")) &&
                ei.TheSelectedPinPad == SelectedPINPad.PcCharge)
                return true;

            // Reached only when no earlier rule matched: the screen is needed if the transaction
            // type calls for it or if fees are in use.
            var required = Trans.useSecureScreen(TransType) || ei.ConfigFields.UseFees;
            if (!required) return false;

            // Even when the screen is required, any PIN data already supplied skips it; the result
            // is true only when block, SMID and PIN pad number are all blank.
            return string.IsNullOrWhiteSpace(PinpadBlock) &&
                string.IsNullOrWhiteSpace(SMID) &&
                string.IsNullOrWhiteSpace(PinPadNumber);
        }

        /// <summary>
        /// Returns before the try block when the swipe was encrypted or when the input has no
        /// track-two start marker. In the second case AccountData holds the input and only the
        /// masked account is set. For a swipe, AccountData keeps the full normalized input on
        /// success, the expiry goes to AccountExpirationDate, and the masked account and cardholder
        /// name go to the integrator's ResultsFields. Each parse failure clears AccountData and the
        /// masked account, except that gift transactions get the raw input back in the finally
        /// block.
        /// </summary>
        public void processSwipe(string field)
        {
            // The ref call can replace field, so every later step, including the gift fallbacks in
            // catch and finally, sees the normalized text.
            Swipe.normalize(ref field);

            if (wasSwipeEncrypted) return;

            var temp = field;
            // wasSwipeEncrypted is always false here because of the return above, so the flag
            // rests only on finding the track-two start marker.
            isSwipe = wasSwipeEncrypted || field.IndexOf(Swipe.T2_START) >= 0;
            AccountData = field;
            // not a swipe then masking is fast
            if (!isSwipe)
            {
                _easyIntegrator.ResultsFields.safeMaskedAccount = maskAccount(field);
                return;
            }

            var trackOne = "";
            var trackTwo = "";

            try
            {
                if (temp.Length > 0)
                {
                    // Track one must begin at the very first character; any other input is parsed
                    // as track two only.
                    var hasT1 = (temp.IndexOf(Swipe.T1_START) == 0);

                    if (hasT1)
                    {
                        // strip leading '%B*'
                        trackOne = temp.Substring(1);
                        if (trackOne.StartsWith("B")) trackOne = trackOne.Substring(1);

                        var start = trackOne.IndexOf(Swipe.T2_START);

                        // A start of zero or below means track two is missing, or no track-one
                        // text precedes it; both cases are rejected.
                        if (start <= 0)
                        {
                            AccountData = "";
                            _easyIntegrator.ResultsFields.safeMaskedAccount = "";
                            return;
                        }

                        temp = trackOne.Substring(start);
                        // start is at least 1 here, so start - 1 is valid. The character just
                        // before the track-two marker is left out of trackOne, along with all of
                        // track two.
                        trackOne = trackOne.Substring(0, start - 1);

                        // temp now begins with the marker, so this search finds index 0; the check
                        // below only guards against a missing marker.
                        start = start = temp.IndexOf(Swipe.T2_START);
                        if (start < 0)
                        {
                            AccountData = "";
                            _easyIntegrator.ResultsFields.safeMaskedAccount = "";
                            return;
                        }

                        // and leading track 2 chars
                        trackTwo = temp.Substring(start + 1);

                        var i = trackTwo.IndexOf(Swipe.T2_END);
                        // An end marker that is missing, or at index 0 so that track two is empty,
                        // rejects the swipe.
                        if (i <= 0)
                        {
                            AccountData = "";
                            _easyIntegrator.ResultsFields.safeMaskedAccount = "";
                            return;
                        }
                        trackTwo = trackTwo.Substring(0, i);
                    }
                    else
                    {
                        var start = temp.IndexOf(Swipe.T2_START);

                        // Without track one, the track-two marker must be the first or second
                        // character.
                        if (start != 0 && start != 1)
                        {
                            AccountData = "";
                            _easyIntegrator.ResultsFields.safeMaskedAccount = "";
                            return;
                        }


                        // and leading track 2 chars
                        trackTwo = temp.Substring(1);
                        // The first character has been dropped above, and one optional "B" is
                        // dropped here before looking for the end marker.
                        if (trackTwo.StartsWith("B")) trackTwo = trackTwo.Substring(1);


                        var i = trackTwo.IndexOf(Swipe.T2_END);
                        if (i <= 0)
                        {
                            AccountData = "";
                            _easyIntegrator.ResultsFields.safeMaskedAccount = "";
                            return;
                        }

                        trackTwo = trackTwo.Substring(0, i);
                    }

                    // trackTwo splits at "=" into account and expiry. For
                    // "4111111111111111=2512101" the account is the 16 digits before the
                    // separator, and the four characters after it form the raw expiry.
                    var endmark = trackTwo.IndexOf("=");

                    // no expiration date.  Only valid if it's a gift card.
                    if (endmark <= 0)
                    {
                        // Gift cards may lack the separator, so the whole of track two becomes the
                        // account; any other type clears the account.
                        if (Trans.isGift(TransType))
                        {
                            AccountData = trackTwo;
                            _easyIntegrator.ResultsFields.safeMaskedAccount = maskAccount(AccountData);
                        }
                        else
                        {
                            AccountData = "";
                            _easyIntegrator.ResultsFields.safeMaskedAccount = "";
                        }

                        return;
                    }

                    if (!Trans.isGift(TransType))
                    {
                        // Fewer than four characters after "=" makes Substring throw, and the
                        // catch rethrows for non-gift types; gift types skip this read.
                        var expDate = trackTwo.Substring(endmark + 1, 4);
                        AccountExpirationDate = StaticMethods.SwitchExpDate(expDate);
                    }

                    var acct = trackTwo.Substring(0, endmark);
                    // Only the masked form is stored in the results; AccountData still holds the
                    // full input.
                    _easyIntegrator.ResultsFields.safeMaskedAccount = maskAccount(acct);

                    // A track-two-only swipe ends here without touching BillingName.
                    if (string.IsNullOrWhiteSpace(trackOne)) return;

                    var start_m = trackOne.IndexOf("^");
                    if (start_m < 0)
                    {
                        AccountData = "";
                        _easyIntegrator.ResultsFields.safeMaskedAccount = "";
                        return;
                    }

                    // The name is the text between the first and second "^" of track one; a
                    // missing second "^" clears the account as well.
                    var cardholderName = trackOne.Substring(start_m + 1);

                    start_m = cardholderName.IndexOf("^");
                    if (start_m < 0)
                    {
                        AccountData = "";
                        _easyIntegrator.ResultsFields.safeMaskedAccount = "";
                        return;
                    }

                    cardholderName = cardholderName.Substring(0, start_m);
                    cardholderName = cardholderName.Trim();

                    // check of name field has / in it.
                    var slashindex = cardholderName.IndexOf("/");
                    // "LAST/FIRST" becomes "FIRST LAST"; a slash at index 0, or no slash, leaves
                    // the trimmed name as is.
                    if (slashindex > 0) cardholderName = cardholderName.Substring(slashindex + 1) + " " + cardholderName.Substring(0, slashindex);

                    _easyIntegrator.ResultsFields.BillingName = cardholderName;
                }
                else
                {
                    AccountData = "";
                    _easyIntegrator.ResultsFields.safeMaskedAccount = "";
                }
            }
            catch (Exception e)
            {
                _easyIntegrator.Log.log(string.Format("Exception in TransFields.processSwipe : {0}", e.Message),
                    Verbosity.ERROR);

                // Gift input that failed to parse is kept raw and masked; for any other type the
                // exception propagates to the caller.
                if (Trans.isGift(TransType))
                {
                    AccountData = field;
                    _easyIntegrator.ResultsFields.safeMaskedAccount = maskAccount(AccountData);
                }
                else throw e;
            }
            finally
            {
                // Runs after every return inside the try, so a gift transaction whose parse left
                // AccountData blank ends with the raw input as its account.
                if (Trans.isGift(TransType))
                {
                    if (string.IsNullOrWhiteSpace(AccountData))
                    {
                        AccountData = field;
                        _easyIntegrator.ResultsFields.safeMaskedAccount = maskAccount(AccountData);
                    }
                }

                // isSwipe ends true only if track-two text was extracted, whatever the earlier
                // assignment set.
                isSwipe = !string.IsNullOrWhiteSpace(trackTwo);
            }
        }

        /// <summary>
        /// Values that are null, blank or at most 10 characters come back unchanged. Longer values
        /// keep their first 6 and last 4 characters and replace each character between with "*".
        /// "4111111111111111" gives "411111******1111", and a 12-character value gets 2 stars. Any
        /// exception is logged and an empty string returned.
        /// </summary>
        public string maskAccount(string s)
        {
            // do safe masking
            try
            {
                if (string.IsNullOrWhiteSpace(s) || s.Length <= 10) return s;
                var result = "";

                var length = s.Length;

                if (length < 6) return result;

                /* first 6 */
                result = s.Substring(0, 6);

                if (length <= 10) return result;

                /* Mask *'s*/
                for (var i = 6; i < length - 4; i++)
                {
                    result += "*";
                }

                result += s.Substring(length - 4);

                return result;
            }
            catch (Exception e)
            {
                _easyIntegrator.Log.log(string.Format("Exception in TransFields.maskAccount : {0}", e.Message),
                    Verbosity.ERROR);
                return "";
            }
        }
        public string DUKPT
        {
            get { return m_DUKPT; }
            set { m_DUKPT = value; }
        }

        public bool isUniqueTranTAToken { get; set; }

        public string UniqueTransRef
        {
            get
            {
                return m_UniqueTransRef;
            }
            set
            {
                m_UniqueTransRef = value;
            }
        }
        public string OriginalUniqueTransRef { get; set; }
        /// <summary>
        /// useSecureScreen checks this for "UpdatePayments" on PcCharge voids; Clear sets it to
        /// empty and safeClone does not copy it.
        /// </summary>
        public string OriginalTransType { get; set; }

        public decimal CashBack { get; set; }
        public decimal AmountTip { get; set; }
        public decimal AmountFee { get; set; }
        /// <summary>
        /// Written only for CreditAddTip in setParameters, always with two decimals; Clear zeroes
        /// it and safeClone does not copy it.
        /// </summary>
        public decimal AmountPreviouslyApproved;
        public string Level2CustomerCode
        {
            get
            {
                return m_Level2CustomerCode;
            }
            set
            {
                m_Level2CustomerCode = value;
            }
        }
        public string Level2OrderNumber
        {
            get
            {
                return m_Level2OrderNumber;
            }
            set
            {
                m_Level2OrderNumber = value;
            }
        }
        public decimal Level2Tax { get; set; }


        public string Routing
        {
            get { return _routing; }
            set { _routing = value; }
        }

        public string DriversLicense
        {
            get { return _driversLicense; }
            set { _driversLicense = value; }
        }

        public string DriversLicenseState
        {
            get { return _driversLicenseState; }
            set { _driversLicenseState = value; }
        }

        public string ACHType
        {
            get { return _achType; }
            set { _achType = value; }
        }

        public string ACHFormat
        {
            get { return m_ACHFormat; }
            set { m_ACHFormat = value; }
        }

        public string CheckNumber
        {
            get { return _checkNumber; }
            set { _checkNumber = value; }
        }
        
        public string Phone
        {
            get { return _phone; }
            set { _phone = value; }
        }

        public string devices
        {
            get
            {
                // Stored names are returned inside square brackets after a leading space, ready to
                // be appended to other text; an empty store gives "".
                if (string.IsNullOrWhiteSpace(m_devices)) return "";
                return " [" + m_devices + "]";
            }
            set
            { 
                // A blank or null value clears the list. Any other value is appended unless the
                // stored text already contains it as a substring, so setting "A", "B", then "A"
                // stores "AB" and reads back " [AB]".
                if (string.IsNullOrWhiteSpace(value)) m_devices = "";
                else
                {
                    if (!m_devices.Contains(value)) m_devices += value;
                }
            }
         }

        public bool AllowPartialApprovals { get; set; }

        private static void setAttribute(XmlElement paramsNode, string field, string value)
        {
            // Null values leave the attribute unwritten; others are written upper-cased, so names
            // and references reach the request in capitals.
            if (value == null) return;
            paramsNode.SetAttribute(field, value.ToUpper());
        }

        private void setAccount(XmlElement paramsNode, string value)
        {
            // In customer mode this helper never writes the account, so no AccountData attribute
            // comes from here.
            if (!_easyIntegrator.ConfigFields.inCustomerMode()) paramsNode.SetAttribute("AccountData", value);
        }

        private static bool isASwipe(string s)
        {
            // True only when both the track-two start and end markers appear somewhere in s; their
            // order is not checked.
            return
                (!string.IsNullOrWhiteSpace(s)
                && s.IndexOf(Swipe.T2_START) >= 0
                && !(s.IndexOf(Swipe.T2_END) < 0));
        }

        /// <summary>
        /// For passphrase transactions nothing is written here. A swipe already flagged sends the
        /// integrator's stored swipe and the results expiry. Otherwise, account data that looks
        /// like a swipe is parsed, and if it still counts as a swipe the method stops. What remains
        /// is manual entry: an account the type requires must be numeric, pure debit throws, and
        /// CreditDebitSale becomes CreditSale before account and expiry are written.
        /// </summary>
        private void validateSwipe(XmlElement paramsNode)
        {
            // no swipe is possible for these transactions
            if (Trans.isTransWithPassphrase(this)) return; // should cover gift

            if (isSwipe)
            {
                setAccount(paramsNode,_easyIntegrator.Swipe);
                StaticMethods.SetAttribute(paramsNode, "AccountExpDate", _easyIntegrator.ResultsFields.AccountExpiryDate);
                return;
            }


            // this sub routine is only called if the acct info is not an swipe and is non blank.
            if (isASwipe(AccountData))
            {
                // try to extract card , exp date etc.
                var temp = AccountData;
                // processSwipe may clear AccountData, so the raw value saved in temp is what gets
                // sent.
                processSwipe(AccountData);
                setAccount(paramsNode, temp);
            }



            if (isSwipe) return; // if still a swipe, just ignore

            // Swipe.swipeError is the message for both a non-numeric required account and a keyed
            // pure debit.
            if (Trans.needsAccount(TransType) && !StaticMethods.IsNumeric(AccountData))
                throw new Exception(Swipe.swipeError);

            if (Trans.isPureDebit(TransType))
            {

                throw new Exception(Swipe.swipeError);
            }

            if (TransType == "CreditDebitSale")
            {
                TransType = "CreditSale";
            }

            setAccount(paramsNode, AccountData);
            paramsNode.SetAttribute("AccountExpDate", AccountExpirationDate);
        }

        /// <summary>
        /// Amounts are written with two decimals, with tip, fee and cash back written only when
        /// above zero; strings passing through setAttribute are upper-cased. After validateSwipe,
        /// AccountData, AccountExpDate and BillingName are written again. XmlElement.SetAttribute
        /// replaces an existing value, so these later writes are the ones that remain on the node.
        /// </summary>
        public void setParameters(XmlElement paramsNode)
        {
            paramsNode.SetAttribute("AmountTotal", AmountTotal.ToString("F2"));
            if(CashBack>0) paramsNode.SetAttribute("AmountCashBack", CashBack.FormatAsAmount());
            if (AmountTip > 0)
            {
                paramsNode.SetAttribute("AmountTip", AmountTip.ToString("F2"));
            }


            if (AmountFee > 0)
            {
                paramsNode.SetAttribute("AmountFee", AmountFee.ToString("F2"));
            }
            
            setAttribute(paramsNode, "Cashier", Cashier);
            setAttribute(paramsNode, "CustomerCode", Level2CustomerCode);
            // Falls back to the transaction reference when no Level2 order number was given.
            setAttribute(paramsNode, "OrderNumber", string.IsNullOrWhiteSpace(Level2OrderNumber) ? TransactionReference : Level2OrderNumber);

            // AmountTax is written even when the tax is zero.
            setAttribute(paramsNode, "AmountTax", Level2Tax.FormatAsAmount());

            setAttribute(paramsNode, "TransactionReference", TransactionReference);
            setAttribute(paramsNode, "BillingName", BillingName);
            if (!string.IsNullOrWhiteSpace(BillingStreetAddress)) setAttribute(paramsNode, "BillingStreetAddress", BillingStreetAddress);
            if (!string.IsNullOrWhiteSpace(BillingZip)) setAttribute(paramsNode, "BillingZip", BillingZip);
            if (!string.IsNullOrWhiteSpace(CVVNumber)) setAttribute(paramsNode, "CVVNumber", CVVNumber);

            // Encrypted swipes skip card parsing and validation; this call can also change
            // TransType and can throw on invalid manual entry.
            if (!wasSwipeEncrypted) validateSwipe(paramsNode);
            setAccount(paramsNode, AccountData);
            paramsNode.SetAttribute("AccountExpDate", AccountExpirationDate);
            paramsNode.SetAttribute("UniqueTransRef", UniqueTransRef);
            paramsNode.SetAttribute("BillingName", BillingName);

            paramsNode.SetAttribute("Routing", Routing);
            paramsNode.SetAttribute("Phone", Phone);
            paramsNode.SetAttribute("ACHType", ACHType);
            paramsNode.SetAttribute("ACHFormat", ACHFormat);
            paramsNode.SetAttribute("CheckNumber", CheckNumber);
            paramsNode.SetAttribute("DriversLicense", DriversLicense);
            paramsNode.SetAttribute("DriversLicenseState", DriversLicenseState);
            paramsNode.SetAttribute("PartnerSoftwareName", PartnerSoftwareName);
            paramsNode.SetAttribute("PartnerSoftwareVersion", PartnerSoftwareVersion);

            // A PIN pad number takes precedence and also forces TransType to "DebitSale".
            // Otherwise both a PIN block and an SMID are needed, and the block must be exactly 16
            // characters. The value sent is the SMID followed by the block, so its length is the
            // SMID length plus 16. With neither, no PinPad attribute is written.
            if (Trans.isDebit(TransType) )
            {
                if (!string.IsNullOrWhiteSpace(PinPadNumber))
                {
                    paramsNode.SetAttribute(PINPAD, PinPadNumber);
                    TransType = "DebitSale";
                }
                else if (!string.IsNullOrWhiteSpace(PinpadBlock) && !string.IsNullOrWhiteSpace(SMID))
                {
                    if (PinpadBlock.Length != 16) throw new Exception("Invalid PINpad block.");
                    paramsNode.SetAttribute(PINPAD, SMID + PinpadBlock);
                }
            }

            if (!string.IsNullOrWhiteSpace(ApprovalNumber)) paramsNode.SetAttribute("ApprovalNumber", ApprovalNumber);

            // Only CreditAddTip sends the previously approved amount, formatted "0.00", so 12.5
            // becomes "12.50".
            if (!"CreditAddTip".Equals(TransType)) return;
            var amount = string.Format("{0:0.00}", AmountPreviouslyApproved);
            paramsNode.SetAttribute("AmountPreviouslyApproved", amount);
        }

        /// <summary>
        /// Blanks card, PIN, debit and ACH values plus the integrator's stored swipe, and leaves
        /// amounts, references and the transaction type intact. ApprovalNumber is kept for
        /// CreditForce, and DriversLicenseState, ACHType and ACHFormat are not touched.
        /// </summary>
        public void clearSensitiveFields()
        {
            _easyIntegrator.Swipe = ""; // for in person
            AccountData = "";
            AccountExpirationDate = "";
            BillingName = "";
            CheckNumber = "";
            CVVNumber = "";
            DriversLicense = "";
            DUKPT = "";
            PinpadBlock = "";
            PinPadNumber = "";
            PinPadNumber = "";
            Phone = ""; // ach only
            Routing = ""; // ach only
            SMID = "";
            if (!"CreditForce".Equals(TransType)) ApprovalNumber = "";
            m_WasTestDebit = false;
        }

        /// <summary>
        /// Runs reset first, then blanks strings and zeroes amounts. Report options such as
        /// fileName, fromDate, toDate, ReportName and Format keep their values, as do
        /// signatureReduction, ACHType, ACHFormat, CheckNumber, DriversLicenseState, hasCustomerID
        /// and AllowPartialApprovals.
        /// </summary>
        public void Clear()
        {
            reset();
            isEncryptedKeyedIn = false;
            Cashier = "";
            // Cashier was just set to "", so AccountData becomes "" too.
            AccountData = Cashier;
            ApprovalNumber = "";
            Level2OrderNumber = "";
            Level2CustomerCode = "";
            PinPadNumber = "";
            CVVNumber = "";
            BillingName = "";
            BillingZip = "";
            BillingStreetAddress = "";
            AccountExpirationDate = "";
            TransactionReference = "";
            ApprovalNumber = "";
            Level2OrderNumber = "";
            Level2CustomerCode = "";
            PinPadNumber = "";
            TransType = "";
            PinPadNumber = "";
            UniqueTransRef = "";
            OriginalUniqueTransRef = "";
            SMID = "";
            DUKPT = "";
            PinpadBlock = "";
            Routing = "";
            DriversLicense = "";
            // A blank value makes the devices setter empty the list instead of appending.
            devices = "";
            Phone = "";
            text = "";




            AmountTotal = AmountFee = originalAmount = Level2Tax = CashBack = AmountPreviouslyApproved = 0; //amount
            AmountTip = 0;
            dontShowProcessing=m_hasNoMask = isPreAuth = false;
            PartnerSoftwareName = string.Empty;
            PartnerSoftwareVersion = string.Empty;
            OriginalTransType = string.Empty;
        }

        /// <summary>
        /// The copy is bound to ei and starts cleared, since both the constructor and the explicit
        /// call run Clear. Amounts, references, cashier, address and Level2 data are copied, while
        /// card, PIN, device and ACH values are set to null rather than "". BillingName stays "",
        /// and every flag except isPreAuth stays false.
        /// </summary>
        public ITransFields safeClone(IEasyIntegrator ei)
        {
            var copy = new TransFields(ei) {AmountTotal = 0, isSwipe = false, isEncryptedKeyedIn = false};
            copy.Clear();
            copy.AccountData = null;
            copy.AccountExpirationDate = null;
            copy.ACHFormat = ACHFormat;
            copy.AmountFee = AmountFee;
            copy.AmountTip = AmountTip;
            copy.AmountTotal = AmountTotal;
            copy.ApprovalNumber = ApprovalNumber;

            copy.BillingStreetAddress = BillingStreetAddress;
            copy.BillingZip = BillingZip;
            copy.CashBack = CashBack;
            copy.Cashier = Cashier;
            copy.CVVNumber = null;
            copy.devices = null;
            copy.DriversLicense = null;
            copy.DUKPT = null;
            copy.isPreAuth = isPreAuth;
            copy.Level2CustomerCode = Level2CustomerCode;
            copy.Level2OrderNumber = Level2OrderNumber;
            copy.Level2Tax = Level2Tax;
            copy.originalAmount = originalAmount;
            copy.Phone = null;
            copy.PinpadBlock = null;
            copy.PinPadNumber = null;
            copy.PinPadNumber = null;
            copy.Routing = null;
            copy.SMID = null;
            copy.TransactionReference = TransactionReference;
            copy.TransType = TransType;
            // The clone receives the reference as populateTransFields read it, not the current
            // UniqueTransRef, which may have had its prefixes stripped.
            copy.UniqueTransRef = OriginalUniqueTransRef;
            copy.PartnerSoftwareVersion = PartnerSoftwareVersion;
            copy.PartnerSoftwareName = PartnerSoftwareName;
            return copy;
        }

        /// <summary>
        /// Clears only the mode flags; Clear calls it before blanking values.
        /// </summary>
        public void reset()
        {
            isPreAuth = false;
            isSwipe = false;
            isEncryptedKeyedIn = false;
            wasSwipeEncrypted = false;
            isUniqueTranTAToken = false;
            wasTestDebit = false;
        }

        /// <summary>
        /// Each backing field is passed by ref, so StaticMethods.Validatestring can replace it
        /// directly without going through the property setters. Each call passes a per-field
        /// number, for example 4 for the expiry, 5 for the CVV and 1024 for account data and the
        /// unique reference, and two flags.
        /// </summary>
        public void validatestrings(){
            if (StaticMethods.IsBlankOrTrueZero(UniqueTransRef)) UniqueTransRef = ""; // this must be first due to trimming and case
            StaticMethods.Validatestring(ref m_AccountData, 1024, false, true);
            StaticMethods.Validatestring(ref m_Cashier, 30, false, false);
            StaticMethods.Validatestring(ref m_ApprovalNumber, 20, false, false);
            // TransactionReference passes through StaticMethods.LastChars with 10 before its own
            // Validatestring call with 50.
            TransactionReference = StaticMethods.LastChars(TransactionReference, 10);
            StaticMethods.Validatestring(ref m_TransactionReference, 50, false, false);
            StaticMethods.Validatestring(ref m_AccountExpirationDate, 4, true, false);
            StaticMethods.Validatestring(ref m_BillingStreetAddress, 30, false, false);
            StaticMethods.Validatestring(ref m_BillingZip, 10, false, false);
            StaticMethods.Validatestring(ref _billingName, 512, false, false);
            StaticMethods.Validatestring(ref m_CVVNumber, 5, true, false);
            StaticMethods.Validatestring(ref m_Level2CustomerCode, 30, false, false);
            StaticMethods.Validatestring(ref m_Level2OrderNumber, 30, false, false);

            StaticMethods.Validatestring(ref m_UniqueTransRef, 1024, false, true);
            StaticMethods.Validatestring(ref _routing, 100,false, false);
            StaticMethods.Validatestring(ref _driversLicense, 50, false, false);
            StaticMethods.Validatestring(ref _driversLicenseState, 50, false, false);
            StaticMethods.Validatestring(ref _phone, 50, false, false);
            StaticMethods.Validatestring(ref _checkNumber, 50, false, false);
            StaticMethods.Validatestring(ref _achType, 50, false, false);
            StaticMethods.Validatestring(ref m_ACHFormat, 50, false, false);

        }

        public void logIt(ILog log)
        {
            // Account data, expiry, CVV, billing name, street address and zip go through
            // StaticMethods.Mask9Z; cashier, references and approval number are logged as they
            // are. Placeholders {15} to {18} are out of order and match the last four arguments,
            // so a new field needs the next free index and an argument appended at the end.
            var msg =string.Format("TransFields - AccountData: {0} ExpDate: {15} CVVCode: {16} BillingName: {17} AmountFee: {1} AmountTip: {2} AmountTotal: {3} ApprovalNumber: {4} BillingStreetAddress: {5} BillingZip: {6} Cashier: {7} Level2CustomerCode: {8} Level2OrderNumber: {9} Level2Tax: {10} TransactionReference: {11} UniqueTransRef: {12} Computer Name: {13} Version: {14} - Proxy Version: {18}" ,
                     StaticMethods.Mask9Z( AccountData),StaticMethods.FormatAsAmount( AmountFee),StaticMethods.FormatAsAmount( AmountTip),StaticMethods.FormatAsAmount(AmountTotal),
                     ApprovalNumber,StaticMethods.Mask9Z( BillingStreetAddress),StaticMethods.Mask9Z( BillingZip),Cashier,Level2CustomerCode,Level2OrderNumber,
                     Level2Tax,TransactionReference,UniqueTransRef, Environment.MachineName, _easyIntegrator.Version, StaticMethods.Mask9Z( AccountExpirationDate), StaticMethods.Mask9Z( CVVNumber), StaticMethods.Mask9Z( BillingName), EIVersion.ProxyVersion);
            log.log(msg,Verbosity.ALWAYS,false);
        }
    }
}
