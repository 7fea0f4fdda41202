/*
 * Holds a payment integration's configuration flags, processor choice and paths, and converts them
 * to and from XML attributes on an XmlElement. populate reads every key into properties and then
 * checks a stored Hash against one recomputed with CipHatzpana.cipHash, while setParameters writes
 * the attributes back and recomputes that hash first. The constructor and Clear set defaults, and
 * the processor tests (isLocalServer, inCustomerMode, IsRapidConnect) compare Processor
 * case-insensitively against the PROCESSOR_ names. Several members also read state through the
 * injected IEasyIntegrator: its ConfigFields, CommunicationFields, TransFields and Log.
 */
using CipDevice.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Messaging;
using Messaging.Messages;
namespace HardwareLibrary
{

    /// <summary>
    /// ClassInterfaceType.None stops COM from generating a class interface, so COM clients reach
    /// this object only through IConfigFields.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class ConfigFields : IConfigFields
    {
        /// <summary>
        /// Unlike the other keys this one is a private constant, not a property, but setParameters
        /// and populate both use it, so the attribute name stays the same in both directions.
        /// </summary>
        private const string ALLOW_MODIFY_TIP = "AllowModifyTip";
        public Dictionary<string, string> Processors { get; set; }
        /// <summary>
        /// These names are matched case-insensitively against Processor, so "local server" in the
        /// XML is still treated as the local server processor.
        /// </summary>
        public string PROCESSOR_MIVONO_NET { get { return "MivoNo.net"; } }
        public string PROCESSOR_LOCAL_SERVER { get { return "Local Server"; } }
        public string PROCESSOR_CANADA { get { return "Canada"; } }
        public string PROCESSOR_CANADA_EMV { get { return "Canada-EMV"; } }
        public string PROCESSOR_RAPID_CONNECT { get { return "MivoNoGateway"; } }
        /// <summary>
        /// A new array is built on each read. It lists five names, while the Processors dictionary
        /// in the constructor holds only three of them, and isValidProcessor checks against the
        /// dictionary.
        /// </summary>
        public string[] PROCESSORS { get { return new string[] { PROCESSOR_LOCAL_SERVER, PROCESSOR_MIVONO_NET, PROCESSOR_CANADA_EMV, PROCESSOR_CANADA, PROCESSOR_RAPID_CONNECT }; } }

        /// <summary>
        /// The properties from here down return the XML attribute names. Renaming one changes the
        /// written key, and populate would then no longer find values stored under the old name.
        /// </summary>
        public string ACHFORMATS { get { return "ACHFormats"; } }
        public string ALLOWPARTIALAPPROVALS { get { return "AllowPartialApprovals"; } }
        public string BUTTONSCOLOR { get { return "ButtonsColor"; } }
        public string DEFAULTACHFORMAT { get { return "DefaultACHFormat"; } }
        public string DISPLAYRESULTSCREEN { get { return "DisplayResultScreen"; } }
        public string DISPLAYRESULTSCREENONERROR { get { return "DisplayResultScreenOnError"; } }
        public string DISPLAYNORESULT { get { return "DisplayNoResult"; } }
        public string ENCRYPTEDSWIPE { get { return "EncryptedSwipe"; } }
        public string HASH { get { return "Hash"; } }
        public string LOGACTIVE { get { return "LogActive"; } }
        public string LOGDATE { get { return "LogDate"; } }
        public string POPUPONDEBIT { get { return "PopupOnDebit"; } }
        /// <summary>
        /// The written key is "IsMoto" while the property is IsEmvMoto, and stored XML depends on
        /// the key text.
        /// </summary>
        public string ISCANADAEMVMOTO { get { return "IsMoto"; } }
        public string PROCESSAFTERSWIPE { get { return "ProcessAfterSwipe"; } }
        public string PROCESSOR { get { return "Processor"; } }
        public string LOCATIONID { get { return "LocationId"; } }
        public string BILLINGNAMEREQUIRED { get { return "BillingNameRequired"; } }
        public string ADDRESSREQUIRED { get { return "AddressRequired"; } }
        public string ZIPCODEREQUIRED { get { return "ZipcodeRequired"; } }
        public string CVVREQUIRED { get { return "CvvRequired"; } }
        public string PROMPTLAST4DIGITS { get { return "PromptLast4Digits"; } }
        public string CARDALERT { get { return "CardAlert"; } }
        public string AVSUNCHECKED { get { return "AvsUnchecked"; } }
        public string RECURRING { get { return "Recurring"; } }
        public string SCREENCOLOR { get { return "ScreenColor"; } }
        public string SCREENNUMBER { get { return "ScreenNumber"; } }
        public string SECURITY { get { return "Security"; } }
        public string SHOWVIRTUALKEYBOARD { get { return "ShowVirtualKeyboard"; } }
        public string USEACHFORMAT { get { return "UseACHFormat"; } }
        public string USEFEES { get { return "UseFees"; } }
        public string USEGIFT { get { return "UseGift"; } }
        public string USELEVEL2 { get { return "UseLevel2"; } }
        public string USECARDNICKNAME { get { return "UseCardNickname"; } }
        public string REQUIREBILLINGNAME { get { return "RequireBillingName"; } }
        public string DISABLEVOICEAUTH { get { return "VoiceAuthDisabled"; } }
        public string USERPATH { get { return "UserPath"; } }
        public string USETIPS { get { return "UseTips"; } }
        public string USECREDITDEBIT { get { return "UseCreditDebit"; } }
        public string REPORTINGENDPOINT { get { return "ReportingEndpoint"; } }
        public string USEUSERPATH { get { return "UseUserPath"; } }
        public string VERSION { get { return "Version"; } }
        public string RESULTSSCREENTIMEOUT { get { return "ResultsScreenTimeout"; } }
        public string EMERGEPAYOID { get { return "EmergepayOid"; } }
        public string EMERGEPAYAUTHTOKEN { get { return "EmergepayAuthToken"; } }

        /// <summary>
        /// Constant 1 here; setParameters and populate use securityVersion instead.
        /// </summary>
        public int ENCRYPTION_SCHEME_VERSION { get { return 1; } }

        /// <summary>
        /// Defaults to true. Clear sets it back to true, and populate replaces it from the raw
        /// attribute through IsTrue rather than through GetBoolField.
        /// </summary>
        bool m_ProcessAfterSwipe = true;
        public bool ProcessAfterSwipe
        {
            get { return m_ProcessAfterSwipe; }
            set { m_ProcessAfterSwipe = value; }
        }

        readonly IEasyIntegrator _easyIntegrator;

        public string Processor { get; set; }

        public string LocationId { get; set; }

        public string ComputerId { get; set; }

        bool m_UseFees = false;
        /// <summary>
        /// The getter is true only when the flag is set and Processor is the local server. For
        /// example, after populate sets UseFees true with Processor "Canada", UseFees reads false,
        /// and setParameters and logIt write that false.
        /// </summary>
        public bool UseFees { get { return m_UseFees && isLocalServer(); } set { m_UseFees = value; } }

        public bool AllowModifyTip { get; set; }

        public bool PromptLast4Digits { get; set; }

        bool m_CardAlert = true;
        public bool CardAlert
        {
            get { return m_CardAlert; }
            set { m_CardAlert = value; }
        }

        public bool AvsUnchecked { get; set; }

        public bool BillingNameRequired { get; set; }

        public bool AddressRequired { get; set; }

        public bool ZipcodeRequired { get; set; }

        public bool CvvRequired { get; set; }

        public bool DefaultManualControls { get; set; }

        public bool DisableVoiceAuth { get; set; }

        public int ShowVirtualKeyboard { get; set; }

        public bool EncryptedSwipe { get; set; }

        /// <summary>
        /// Reset to false at the start of each populate and set to true only by a hash mismatch
        /// when quietly is false.
        /// </summary>
        public bool isTampered { get; private set; }

        public bool AllowPartialApprovals { get; set; }

        public bool UseTips { get; set; }

        public bool UseCreditDebit { get; set; }

        public bool UseCardNickname { get; set; }

        public bool UseGift { get; set; }

        public bool Recurring { get; set; }

        public bool UseLevel2 { get; set; }

        public bool UseUserPath { get; set; }

        public bool UseTransactionRecovery { get; set; }

        /// <summary>
        /// Returns true if the directory already exists or can be created. A creation failure is
        /// reported through MessageBus as a LogMessage instead of being thrown.
        /// </summary>
        static bool validPath(string path)
        {
            if (System.IO.Directory.Exists(path)) return true;
            try
            {
                System.IO.Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception ex)
            {
                MessageBus.Send(new LogMessage
                {
                    Text = $"Exception in ConfigFields.validPath : {ex.Message}"
                });
            }
            return false;
        }

        string m_UserPath = "";
        /// <summary>
        /// The getter starts from StaticMethods.DefaultPath and uses m_UserPath only when
        /// UseUserPath is on and the stored value is not blank. It then sanitizes the path, may
        /// create the directory, and adds a trailing separator. For example, "D:\Data" becomes
        /// "D:\Data\", and a path that cannot be created becomes "".
        /// </summary>
        public string UserPath
        {
            get
            {
                string path = StaticMethods.DefaultPath;
                if (UseUserPath && !String.IsNullOrWhiteSpace(m_UserPath)) path = m_UserPath;
                path = StaticMethods.SanitizePath(path);
                // Reading UserPath can create a directory on disk, so logIt and setParameters can
                // do that too.
                if (!validPath(path)) return "";
                var backslash = System.IO.Path.DirectorySeparatorChar.ToString();
                if (path.EndsWith(backslash)) return path;
                return path + backslash;
            }
            set
            {
                // Stored as given. Validation and the default fallback happen only in the getter.
                m_UserPath = value;
            }
        }
        /// <summary>
        /// Fixed value. setParameters writes it and derives TestModeSecurityHash from it.
        /// </summary>
        public string TestModeSecurity { get { return "TEST_MODE_SECURITY_PLACEHOLDER"; } }
        public string TestModeSecurityHash { get; set; }

        bool m_DisplayResultScreen = true;
        public bool DisplayResultScreen
        {
            get { return m_DisplayResultScreen; }
            set { m_DisplayResultScreen = value; }
        }


        public bool DisplayResultScreenOnError { get; set; }

        public bool DisplayNoResult { get; set; }

        /// <summary>
        /// Written by setParameters and read from the "Hash" attribute by populate, which compares
        /// it with a value recomputed from securityVersion, security and EncryptedSwipe.
        /// </summary>
        public string hash { get; set; }

        public string security { get; set; }

        /// <summary>
        /// Part of the hash input. A nonzero value makes populate run the integrity check even when
        /// hash and security are blank.
        /// </summary>
        public int securityVersion { get; set; }

        bool m_PopupOnDebit = true;
        public bool PopupOnDebit
        {
            get { return m_PopupOnDebit; }
            set { m_PopupOnDebit = value; }
        }

        public bool IsEmvMoto { get; set; }

        public int ScreenNumber { get; set; }

        public int buttonsColor { get; set; }

        public bool useACHFormat { get; set; }

        public string defaultACHFormat { get; set; }

        public string achFormats { get; set; }

        public bool LogActive { get; set; }

        public DateTime LogDate { get; set; }

        public int ResultsScreenTimeout { get; set; }

        public string EmergepayOid { get; set; }

        public string EmergepayAuthToken { get; set; }

        /// <summary>
        /// Sets defaults, keeps the integrator, then calls Clear, which sets Processor and many
        /// flags again. Properties Clear does not touch, such as EncryptedSwipe, AvsUnchecked and
        /// ShowVirtualKeyboard, keep the values set here.
        /// </summary>
        public ConfigFields(IEasyIntegrator easyIntegrator)
        {
            this.isTampered = false;
            UseLevel2 = false;

            // Only these three names make isValidProcessor return true.
            Processors = new Dictionary<string, string>
            {
                { PROCESSOR_MIVONO_NET, PROCESSOR_MIVONO_NET},
                { PROCESSOR_LOCAL_SERVER, PROCESSOR_LOCAL_SERVER},
                { PROCESSOR_RAPID_CONNECT, PROCESSOR_RAPID_CONNECT}
            };

            IsEmvMoto = false;
            DisplayNoResult = false;
            DisplayResultScreenOnError = false;
            UseUserPath = false;

            UseGift = false;
            UseCreditDebit = false;
            AllowPartialApprovals = false;
            UseTips = false;
            EncryptedSwipe = false;
            PromptLast4Digits = false;
            AvsUnchecked = false;
            ShowVirtualKeyboard = 0;
            AllowModifyTip = false;

            _easyIntegrator = easyIntegrator;
            Clear();
        }

        /// <summary>
        /// Writes the current settings as attributes on the given element. As a side effect it also
        /// refreshes TestModeSecurityHash and hash, so hash matches what is written.
        /// </summary>
        public void setParameters(System.Xml.XmlElement parameters)
        {
            // Calls ToString on the integrator's ReportingEndpoint, so CommunicationFields must
            // already be set up before this runs.
            parameters.SetAttribute(REPORTINGENDPOINT, _easyIntegrator.CommunicationFields.ReportingEndpoint.ToString());
            parameters.SetAttribute(SCREENNUMBER, ScreenNumber.ToString());
            parameters.SetAttribute(DISPLAYRESULTSCREEN, DisplayResultScreen.ToString());
            parameters.SetAttribute(DISPLAYRESULTSCREENONERROR, DisplayResultScreenOnError.ToString());
            parameters.SetAttribute(DISPLAYNORESULT, DisplayNoResult.ToString());
            parameters.SetAttribute(POPUPONDEBIT, PopupOnDebit.ToString());
            parameters.SetAttribute(ISCANADAEMVMOTO, IsEmvMoto.ToString());
            parameters.SetAttribute(USELEVEL2, UseLevel2.ToString());
            parameters.SetAttribute(DISABLEVOICEAUTH, DisableVoiceAuth.ToString());

            parameters.SetAttribute(USEUSERPATH, UseUserPath.ToString());
            parameters.SetAttribute(USERPATH, UserPath);
            parameters.SetAttribute(USETIPS, UseTips.ToString());
            parameters.SetAttribute(USECREDITDEBIT, UseCreditDebit.ToString());
            parameters.SetAttribute(RECURRING, Recurring.ToString());
            parameters.SetAttribute(USEGIFT, UseGift.ToString());
            parameters.SetAttribute(USEFEES, UseFees.ToString());
            parameters.SetAttribute(PROMPTLAST4DIGITS, PromptLast4Digits.ToString());
            parameters.SetAttribute(CARDALERT, CardAlert.ToString());
            parameters.SetAttribute(AVSUNCHECKED, AvsUnchecked.ToString());
            parameters.SetAttribute(SHOWVIRTUALKEYBOARD, ShowVirtualKeyboard.ToString());
            parameters.SetAttribute(ENCRYPTEDSWIPE, EncryptedSwipe.ToString());
            parameters.SetAttribute(PROCESSAFTERSWIPE, ProcessAfterSwipe.ToString());
            parameters.SetAttribute(PROCESSOR, Processor);
            parameters.SetAttribute(LOCATIONID, LocationId);
            parameters.SetAttribute(USECARDNICKNAME, UseCardNickname.ToString());
            parameters.SetAttribute(LOGACTIVE, LogActive.ToString());
            // Security is written through Hatzfana.hatzfen, and populate reads it back through
            // Hatzfana.iHatzfen.
            parameters.SetAttribute(SECURITY, Hatzfana.hatzfen(security));
            parameters.SetAttribute("TestModeSecurity", Hatzfana.hatzfen(TestModeSecurity));
            parameters.SetAttribute(ALLOW_MODIFY_TIP, AllowModifyTip.ToString());
            TestModeSecurityHash = CipHatzpana.cipHash(securityVersion.ToString() + TestModeSecurity);
            // The hash input is the version text, then security, then "True" or "False" for
            // EncryptedSwipe, for example version 1 gives "1" + security + "False". populate uses
            // the same formula, so changing one without the other makes stored hashes stop
            // matching.
            hash = CipHatzpana.cipHash(securityVersion.ToString() + security + this.EncryptedSwipe.ToString());
            parameters.SetAttribute(HASH, hash);
            parameters.SetAttribute(VERSION, securityVersion.ToString());
            parameters.SetAttribute(BILLINGNAMEREQUIRED, BillingNameRequired.ToString());
            parameters.SetAttribute(ADDRESSREQUIRED, AddressRequired.ToString());
            parameters.SetAttribute(ZIPCODEREQUIRED, ZipcodeRequired.ToString());
            parameters.SetAttribute(CVVREQUIRED, CvvRequired.ToString());
            parameters.SetAttribute(USEACHFORMAT, useACHFormat.ToString());

            parameters.SetAttribute(RESULTSSCREENTIMEOUT, ResultsScreenTimeout.ToString());
            parameters.SetAttribute(EMERGEPAYOID, EmergepayOid);
            parameters.SetAttribute(EMERGEPAYAUTHTOKEN, EmergepayAuthToken);
        }

        /// <summary>
        /// Compares Processor case-insensitively against the dictionary keys. A null Processor
        /// throws here, because nothing catches it.
        /// </summary>
        public bool isValidProcessor()
        {
            return Processors.Any(s => s.Key.ToLower().Equals(Processor.ToLower()));
        }

        /// <summary>
        /// If Processor is null, ToLower throws; the catch logs the exception and the method
        /// returns false.
        /// </summary>
        public bool isLocalServer()
        {
            try
            {
                return Processor.ToLower().Equals(PROCESSOR_LOCAL_SERVER.ToLower());
            }
            catch (Exception ex)
            {
                _easyIntegrator.Log.log($"Exception in ConfigFields.isLocalServer : {ex.Message}", Verbosity.INFO);
            }
            return false;
        }

        public bool isMivoNoNet()
        {
            try
            {
                return Processor.ToLower().Equals(PROCESSOR_MIVONO_NET.ToLower());
            }
            catch (Exception ex)
            {
                _easyIntegrator.Log.log($"Exception in ConfigFields.isMivoNoNet : {ex.Message}", Verbosity.INFO);
            }
            return false;
        }

        /// <summary>
        /// Returns false whatever Processor holds.
        /// </summary>
        public bool IsEmv() => false;

        public bool isCanada() => false;

        /// <summary>
        /// True for the PROCESSOR_MIVONO_NET processor, and for the gateway processor only when
        /// Trans.isGift accepts the current TransType and UniqueTransRef. The &amp;&amp;
        /// short-circuit means isGift is called only for the gateway.
        /// </summary>
        public bool inCustomerMode()
        {
            return (Processor.ToLower().Equals(PROCESSOR_MIVONO_NET.ToLower())) ||
                (Processor.ToLower().Equals(PROCESSOR_RAPID_CONNECT.ToLower()) && Trans.isGift(_easyIntegrator.TransFields.TransType, _easyIntegrator.TransFields.UniqueTransRef));
        }

        public bool IsRapidConnect() => Processor.ToLower().Equals(PROCESSOR_RAPID_CONNECT.ToLower());

        /// <summary>
        /// The first item must be a ToolStripStatusLabel and gets the version text. Item 1, if
        /// present, gets the processor text. A failed cast or a null value is logged instead of
        /// being thrown.
        /// </summary>
        public void setBar(StatusStrip strip)
        {
            try
            {
                if (!(strip.Items.Count > 0)) return;
                ToolStripStatusLabel w = (ToolStripStatusLabel)strip.Items[0];
                EIVersion.setBarVersion(w);
                if (strip.Items.Count == 1) return;

                // Reads Processor from the integrator's ConfigFields rather than from this
                // instance. With Processor "Local Server" and MachineNameIP "HOST", the label
                // reads "Processor: Local Server - HOST".
                var processor = _easyIntegrator.ConfigFields.Processor;
                if (!processor.ToLower().Equals(PROCESSOR_MIVONO_NET.ToLower())) processor = processor + " - " + _easyIntegrator.CommunicationFields.MachineNameIP;
                strip.Items[1].Text = "Processor: " + processor;
            }
            catch (Exception ex)
            {
                _easyIntegrator.Log.log($"Exception in ConfigFields.setBar : {ex.Message}", Verbosity.INFO);
            }
        }

        /// <summary>
        /// Builds the same text as setBar without touching a control and without a try. The machine
        /// name or IP is added for every processor except PROCESSOR_MIVONO_NET.
        /// </summary>
        public string barProcessor()
        {
            var processor = _easyIntegrator.ConfigFields.Processor;
            if (!processor.ToLower().Equals(PROCESSOR_MIVONO_NET.ToLower())) processor = processor + " - " + _easyIntegrator.CommunicationFields.MachineNameIP;
            return "Processor: " + processor;
        }

        /// <summary>
        /// Covers only a subset of the settings. Reading UserPath here can create the directory.
        /// </summary>
        public void logIt(ILog log)
        {
            string logString = "ConfigFields: DisplayResultScreen: " + DisplayResultScreen.ToString() + " - DisplayResultScreenOnError: " + DisplayResultScreenOnError.ToString()
                + " - CardAlert: " + CardAlert.ToString() + " - AVSUnchecked: " + AvsUnchecked.ToString() + " - PopupOnDebit: " + PopupOnDebit.ToString()
                + " - CandaEmvMoto: " + IsEmvMoto.ToString()
                + " - ProcessAfterSwipe: " + ProcessAfterSwipe.ToString()
                + " - Processor: " + Processor
                + " - ScreenNumber: " + ScreenNumber
                + " - UseFees: " + UseFees.ToString()
                + " - PromptLast4Digits: " + PromptLast4Digits.ToString()
                + " - ShowVirtualKeyboard: " + ShowVirtualKeyboard
                + " - EncryptedSwipe: " + EncryptedSwipe.ToString()
                + " - AllowPartialApprovals: " + AllowPartialApprovals.ToString()
                + " - UseLevel2: " + UseLevel2.ToString()
                + " - UseUserPath: " + UseUserPath.ToString()
                + " - UserPath: " + UserPath
                + " - UseTips: " + UseTips.ToString()
                + " - UseCreditDebit: " + UseCreditDebit.ToString()
                + " - UseCardNickname: " + UseCardNickname.ToString()
                ;
            log.log(logString, Verbosity.INFO);
        }

        /// <summary>
        /// Loads the element into properties and then checks the stored hash. quietly decides only
        /// whether a mismatch is shown and flagged; EncryptedSwipe is forced on either way.
        /// </summary>
        public void populate(XmlElement elem, bool quietly)
        {
            isTampered = false;
            this.ProcessAfterSwipe = elem.GetAttribute(PROCESSAFTERSWIPE).IsTrue();
            this.Processor = elem.GetField( PROCESSOR);
            // Passes 1 as the default for ScreenNumber, whereas Clear uses defaultScreen(), which
            // can give 0.
            this.ScreenNumber = elem.GetAttribute(SCREENNUMBER).ParseInt(1);
            this.PopupOnDebit = elem.GetBoolField(POPUPONDEBIT, true);
            this.IsEmvMoto = elem.GetBoolField(ISCANADAEMVMOTO);
            this.DisplayResultScreen = elem.GetBoolField(DISPLAYRESULTSCREEN, true);
            this.DisplayResultScreenOnError = elem.GetBoolField(DISPLAYRESULTSCREENONERROR, false);
            this.DisplayNoResult = elem.GetBoolField(DISPLAYNORESULT, false);
            UseTips = elem.GetBoolField(USETIPS);
            UseCreditDebit = elem.GetBoolField(USECREDITDEBIT);
            UseGift = elem.GetBoolField(USEGIFT);
            Recurring = elem.GetBoolField(RECURRING);
            UseLevel2 = elem.GetBoolField(USELEVEL2);
            DisableVoiceAuth = elem.GetBoolField(DISABLEVOICEAUTH);
            AllowPartialApprovals = elem.GetBoolField(ALLOWPARTIALAPPROVALS);
            UseUserPath = elem.GetBoolField(USEUSERPATH);
            // UseUserPath is read first, but the UserPath setter just stores the value, so the
            // order only matters when the getter is read.
            UserPath = elem.GetField(USERPATH);
            UseFees = elem.GetBoolField(USEFEES);
            PromptLast4Digits = elem.GetBoolField(PROMPTLAST4DIGITS);
            CardAlert = elem.GetBoolField(CARDALERT, true);
            AvsUnchecked = elem.GetBoolField(AVSUNCHECKED, false);
            ShowVirtualKeyboard = elem.GetIntField(SHOWVIRTUALKEYBOARD, 0);
            // EncryptedSwipe must be loaded before the hash check below, because it is part of the
            // hash input.
            EncryptedSwipe = elem.GetBoolField(ENCRYPTEDSWIPE);

            // Decoded with Hatzfana.iHatzfen, the counterpart of the hatzfen call in
            // setParameters.
            security = Hatzfana.iHatzfen(elem.GetField(SECURITY));
            securityVersion = elem.GetIntField(VERSION, 0);
            BillingNameRequired = elem.GetBoolField(BILLINGNAMEREQUIRED, false);
            AddressRequired = elem.GetBoolField(ADDRESSREQUIRED, false);
            ZipcodeRequired = elem.GetBoolField(ZIPCODEREQUIRED, false);
            CvvRequired = elem.GetBoolField(CVVREQUIRED, false);
            UseCardNickname = elem.GetBoolField(USECARDNICKNAME);
            LocationId = elem.GetField(LOCATIONID);
            AllowModifyTip = elem.GetBoolField(ALLOW_MODIFY_TIP, false);

            ResultsScreenTimeout = elem.GetIntField(RESULTSSCREENTIMEOUT, 0);
            EmergepayOid = elem.GetField(EMERGEPAYOID);
            EmergepayAuthToken = elem.GetField(EMERGEPAYAUTHTOKEN);

            useACHFormat = elem.GetBoolField(USEACHFORMAT);
            achFormats = elem.GetField(ACHFORMATS);
            defaultACHFormat = elem.GetField(DEFAULTACHFORMAT);

            // Uses the literal "Hash", the same text as the HASH key. XmlElement.GetAttribute
            // returns an empty string when the attribute is missing, so hash is not null at the
            // comparison below.
            hash = elem.GetAttribute("Hash");
            LogActive = elem.GetBoolField(LOGACTIVE);
            // If the date cannot be parsed, the exception is logged and LogDate keeps its previous
            // value. An empty value skips parsing.
            try
            {
                string sdate = elem.GetField(LOGDATE);
                if (!String.IsNullOrEmpty(sdate)) LogDate = DateTime.Parse(sdate);
            }
            catch (Exception ex)
            {
                _easyIntegrator.Log.log($"Exception in ConfigFields.populate : {ex.Message}", Verbosity.INFO);
            }

            // The check is skipped only when securityVersion is 0 and hash plus security is blank,
            // for example XML written with no Version, Hash or Security attributes.
            bool hasHash = securityVersion != 0 || !String.IsNullOrWhiteSpace(hash + security);
            if (!hasHash) return;
            // Same formula as setParameters, applied to the values just loaded.
            string hash2 = CipHatzpana.cipHash(securityVersion.ToString() + security + this.EncryptedSwipe.ToString());
            if (hash.Equals(hash2)) return;
            if (!quietly)
            {
                MessageBus.Send(new ShowExceptionMessage
                {
                    Message = String.Format("The Integrity of the Setup xml string has been tampered with.{0}Call MivoNo: (800)555-0100", Environment.NewLine)
                });
                // isTampered is set only together with the message, so a quiet load that fails the
                // check leaves it false.
                isTampered = true;
            }
            // Every mismatch ends with EncryptedSwipe turned on, whatever the XML said.
            EncryptedSwipe = true;
        }

        /// <summary>
        /// Returns 0 in standard mode and 1 otherwise. Clear uses it for ScreenNumber.
        /// </summary>
        public int defaultScreen()
        {
            if (EIVersion.inStandardMode()) return 0;
            return 1;
        }

        /// <summary>
        /// Resets the processor, path, display and feature flags to their defaults. Fields not
        /// listed, such as security, hash, EncryptedSwipe, CardAlert and the required-field flags,
        /// keep their current values.
        /// </summary>
        public void Clear()
        {
            Processor = PROCESSOR_LOCAL_SERVER;

            UseLevel2 = false;

            UseUserPath = false;
            // Only clears the stored path. Because UseUserPath is also off, UserPath then returns
            // the sanitized default path.
            UserPath = "";

            UseTips = false;
            UseCreditDebit = false;
            Recurring = false;
            UseGift = false;

            DisplayResultScreen = true;
            DisplayResultScreenOnError = false;
            DisplayNoResult = false;

            ScreenNumber = defaultScreen();
            PopupOnDebit = true;

            IsEmvMoto = false;
            LogActive = false;

            ProcessAfterSwipe = true;

            useACHFormat = false;

            AllowModifyTip = false;

            defaultACHFormat = "";
            achFormats = "";

            EmergepayOid = "";
            EmergepayAuthToken = "";
        }

    }
}
