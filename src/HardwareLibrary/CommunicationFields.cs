/*
 * Holds connection settings for a server link and for gateway and gift servers, and moves them to
 * and from attributes on one XML element. populate reads the attributes, passing fallback numbers
 * to ParseInt; setParameters writes them; Clear or SetDefaults resets them. The gift URL, gateway
 * URL and mode getters choose values from the test-mode and failover flags. mode also uses the
 * injected integrator for customer mode and logging.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Xml;
using CipDevice.Interface;

namespace HardwareLibrary
{
    [DataContract]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class CommunicationFields : ICommunicationFields
    {
        private const String GIFT_PRIMARY_URL = "www.mivonogserver1.example";
        private const String GIFT_SECONDARY_URL = "www.mivonogserver2.example";
        /// <summary>
        /// These public static values are not readonly. The instance fields and Clear copy whatever
        /// they hold at that moment, so a later change affects only new instances and later Clear
        /// calls.
        /// </summary>
        public static String MACHINENAMEIP = "MachineNameIP";
        public static Int32 TIME_TO_WAIT = 90000;
        public static Int32 EI_TIMEOUT = 3600;
        public static Int32 EI_PORT = 8000;
        private const String GIFT_TEST_PRIMARY_URL = "www.mivonotestserver.example";
        private readonly IEasyIntegrator _easyIntegrator = null;
        private Int32 m_TimeToWait = TIME_TO_WAIT;
        private Int32 m_eiTimeout = EI_TIMEOUT;
        private Int32 m_eiPort = EI_PORT;
        private Int32 m_emvPort = 10000;
        private String m_UserName = "";
        private String m_UserPassword = "";

        /// <summary>
        /// Clear runs before the integrator is stored; it touches only local settings, so the
        /// still-null integrator is not reached.
        /// </summary>
        public CommunicationFields(IEasyIntegrator easyIntegrator)
        {
            Clear();
            _easyIntegrator = easyIntegrator;
        }

        /// <summary>
        /// Each of these properties returns the XML attribute name for one setting, used by
        /// populate, setParameters and setServerID.
        /// </summary>
        public String PORT
        {
            get { return "Port"; }
        }

        public String SERVERID
        {
            get { return "ServerID"; }
        }

        public String TIMETOWAIT
        {
            get { return "TimeToWait"; }
        }

        public String USERNAME
        {
            get { return "UserName"; }
        }

        public String SISMATMISHTAMESH
        {
            get { return "UserPassword"; }
        }

        public String EITIMEOUT
        {
            get { return "EiTimeout"; }
        }

        public String EIPORT
        {
            get { return "EiPort"; }
        }

        public String EMVPORT { get { return "EMVPort"; }}


        public String SISMA
        {
            get { return "Password"; }
        }

        public String GIFTSERVER
        {
            get { return "GiftServer"; }
        }

        public String MATANOTSISMA
        {
            get { return "GiftServerPassword"; }
        }

        public String GIFTTESTPRIMARYURL
        {
            get { return "GiftTestPrimaryURL"; }
        }

        public String GIFTTESTSECONDARYURL
        {
            get { return "GiftTestSecondaryURL"; }
        }

        public String INTESTMODE
        {
            get { return "InTestMode"; }
        }

        public String ISMULTILOCATION
        {
            get { return "IsMultiLocation"; }
        }

        public String MULTILOCUSERNAME
        {
            get { return "MultiLocUserName"; }
        }

        public String MULTILOCSISMA
        {
            get { return "MultiLocPassword"; }
        }

        public String REPORTINGENDPOINT
        {
            get { return "ReportingEndpoint"; }
        }

        public String TRANSLOGTEST
        {
            get { return "TranslogTest"; }
        }

        public eReportingEndpoint ReportingEndpoint{ get; set; }
        /// <summary>
        /// Maps the attribute text to the enum by exact, case-sensitive match, so an empty or
        /// unknown value, or "staging" in lower case, selects Production.
        /// </summary>
        public void setReportingEndpoint(String sReportingEndpoint)
        {
           // We should test here for a null instance of ReportingEndpoint and log if so but our logger has an instance of a config object which is self referencing
           // but will only be determined AFTER that instance of the ReportingEndpoint has been set.
            switch (sReportingEndpoint)
            {
                case "Staging": ReportingEndpoint = eReportingEndpoint.Staging; break;
                case "Preview": ReportingEndpoint = eReportingEndpoint.Preview; break;
                case "Dev": ReportingEndpoint = eReportingEndpoint.Dev; break;
                case "LocalHost": ReportingEndpoint = eReportingEndpoint.LocalHost; break;
                default: ReportingEndpoint = eReportingEndpoint.Production;  break;
            }
        
        }

        public String ServerID { get; set; }

        public String MachineNameIP { get; set; }

        public Int32 Port { get; set; }

        public Int32 TimeToWait
        {
            get { return m_TimeToWait; }
            set { m_TimeToWait = value; }
        }

        public Int32 EiTimeout
        {
            // Values below 10 read back as EI_TIMEOUT: setting 5 returns 3600. setParameters
            // writes the getter result, so 3600 is what gets saved.
            get { return m_eiTimeout < 10 ? EI_TIMEOUT : m_eiTimeout; }
            set { m_eiTimeout = value; }
        }

        public Int32 EiPort
        {
            // Values below 500 read back as EI_PORT, so 80 gives 8000, and the substituted value
            // is what setParameters saves.
            get { return m_eiPort < 500 ? EI_PORT : m_eiPort; }
            set { m_eiPort = value; }
        }

        public Int32 EMVPort { get { return m_emvPort; } set { m_emvPort = value; } }

        [DataMember]
        public String UserName
        {
            get { return m_UserName; }
            set { m_UserName = value; }
        }

        public String UserPassword
        {
            get { return m_UserPassword; }
            set { m_UserPassword = value; }
        }

        public Boolean InTestMode { get; set; }

        public Boolean IsMultiLocation { get; set; }

        public String MultiLocationUserName { get; set; }

        public String MultiLocationPassword { get; set; }

        public String GiftServer { get; set; }

        public String GiftServerPassword { get; set; }

        public Boolean TranslogTest { get; set; }

        public String GiftTestPrimaryURL
        {
            get;
            set;
        }

        public String GiftTestSecondaryURL { get; set; }

        public Boolean giftFailOver { get; set; }

        public Boolean failOver { get; set; }
   

        /// <summary>
        /// Writes through the getters, so substituted defaults are saved. ReportingEndpoint,
        /// TranslogTest and both failover flags are not written. Booleans are written as "True" or
        /// "False".
        /// </summary>
        public void setParameters(XmlElement parameters)
        {
            parameters.SetAttribute(MACHINENAMEIP, MachineNameIP);
            parameters.SetAttribute(EITIMEOUT, EiTimeout.ToString());
            parameters.SetAttribute(EIPORT, EiPort.ToString());
            parameters.SetAttribute(PORT, Port.ToString());
            parameters.SetAttribute(SERVERID, ServerID);
            parameters.SetAttribute(TIMETOWAIT, TimeToWait.ToString());
            parameters.SetAttribute(EMVPORT, EMVPort.ToString());

            parameters.SetAttribute(USERNAME, UserName);
            // The user password goes under the SISMA attribute name, the same name populate reads
            // it from, so the value round-trips.
            parameters.SetAttribute(SISMA, UserPassword);
            
            parameters.SetAttribute(ISMULTILOCATION, IsMultiLocation ? "True" : "False");
            parameters.SetAttribute(MULTILOCUSERNAME, MultiLocationUserName);
            parameters.SetAttribute(MULTILOCSISMA, MultiLocationPassword);

            parameters.SetAttribute(GIFTSERVER, GiftServer);
            // The gift password is written through Hatzfana.hatzfen and read back through
            // Hatzfana.iHatzfen, so the attribute holds the hatzfen form rather than the in-memory
            // value.
            parameters.SetAttribute(MATANOTSISMA, Hatzfana.hatzfen(GiftServerPassword));

            parameters.SetAttribute(GIFTTESTPRIMARYURL, GiftTestPrimaryURL);
            parameters.SetAttribute(GIFTTESTSECONDARYURL, GiftTestSecondaryURL);

            parameters.SetAttribute(INTESTMODE, InTestMode ? "True" : "False");
        }

        public void setServerID(XmlElement elem)
        {
            // The overload with an empty namespace URI sets a plain attribute with no namespace.
            elem.SetAttribute(SERVERID, "", ServerID);
        }


        public String getGiftPrimaryURL()
        {
            if (giftFailOver)
            {
                return InTestMode ? GiftTestSecondaryURL : GIFT_SECONDARY_URL;
            }
            return InTestMode ? GiftTestPrimaryURL : GIFT_PRIMARY_URL;
        }

        private String getGiftTestURL()
        {
            return giftFailOver ? GiftTestSecondaryURL : GiftTestPrimaryURL;
        }

        public String mode()
        {
            return mode(false);
        }

        /// <summary>
        /// Builds a display suffix. In customer mode it picks a failover note for gift or main per
        /// isGift, logs that note if set, then appends a test-mode marker. It then splits the
        /// version on dots. With four or more parts the third part is parsed, and " [BETA]" is
        /// added when that gives 0 or when there are fewer than four parts. So x.y.0.z and x.y.3
        /// are beta, and x.y.3.z is not.
        /// </summary>
        public String mode(Boolean isGift)
        {
            String sRetVal = String.Empty;

            if (_easyIntegrator.ConfigFields.inCustomerMode())
            {
                if (giftFailOver & isGift) sRetVal = " [GIFT SYSTEM ON GATEWAY FAILOVER]";
                if (failOver && !isGift) sRetVal = " [SYSTEM ON GATEWAY FAILOVER]";
                if (!String.IsNullOrWhiteSpace(sRetVal)) _easyIntegrator.Log.log(sRetVal);

                if (InTestMode) sRetVal += " ****** TEST MODE ******";
            }

            String ver = EIVersion.VersionNumber();
            String[] words = ver.Split('.');

            Int32 val = 0;
            if (words.Length > 3)
            {
                val = StaticMethods.ParseInt(words[2], 0);
            }
            if (val == 0) 
                sRetVal += " [BETA]";
          
            return sRetVal;

        }

        /// <summary>
        /// Test mode uses the sandbox prefix whether or not failOver is set. Otherwise failOver
        /// switches the prefix from secure to secure2, which then fills the fixed gateway template.
        /// </summary>
        public String getURL()
        {
            String sInt;
            if (failOver)
            {
                sInt = InTestMode ? "sandbox" : "secure2";
            }
            else
            {
                sInt = InTestMode ? "sandbox" : "secure";
            }

            return String.Format("https://{0}.mivono.example/soap/gate/YOUR_GATEWAY_KEY", sInt);
        }


        private static String addWww(String s)
        {
            String[] words = s.Split('.');

            if (words[0].ToLower().StartsWith("mivono")) return "www." + s;
            return s;
        }


        /// <summary>
        /// Resets every setting except ReportingEndpoint, TranslogTest, giftFailOver and failOver.
        /// GiftTestPrimaryURL returns to the built-in test host, not to an empty string.
        /// </summary>
        public void Clear()
        {
            ServerID = "";
            MachineNameIP = "localhost";
            Port = 9010;
            TimeToWait = TIME_TO_WAIT;
            EiTimeout  = EI_TIMEOUT;
            EiPort = EI_PORT;
            UserName = "";
            UserPassword = "";
            GiftServer = "";
            GiftServerPassword = "";
            GiftTestPrimaryURL = GIFT_TEST_PRIMARY_URL;
            GiftTestSecondaryURL = "";
            InTestMode = false;
            IsMultiLocation = false;
            MultiLocationUserName = MultiLocationPassword = "";
            EMVPort = 10000;
        }

        /// <summary>
        /// Log the current status of the CommunicationFields: This is useful to track when changes occur on the fly
        /// </summary>
        public void logIt(ILog log, Boolean isGateway)
        {
            // The gateway form reads ConfigFields through the integrator and calls
            // getGiftPrimaryURL, so it shows the current failover and test-mode state.
            String sMessage;
            if (!isGateway)
                sMessage = "CommunicationFields: " + "IP: " + MachineNameIP + " - Port: " + Port
                        + " - EiPort: " + EiPort + " - EiTimeout: " + EiTimeout + " - TimeToWait: " + TimeToWait;
            else
                sMessage = "CommunicationFields: " + "Processor: " + _easyIntegrator.ConfigFields.PROCESSOR_MIVONO_NET
                    + " - Test Mode: " + InTestMode + " - MultiLocation: " + IsMultiLocation + " - In Gift Failover State: " + giftFailOver
                    + " - Gift URL: " + "https://" + getGiftPrimaryURL();

            log.log(sMessage);
        }


        /// <summary>
        /// Unlike Clear, resets only the address, port and wait time, and keeps credentials, gift
        /// and test settings.
        /// </summary>
        public void SetDefaults()
        {
            MachineNameIP = "localhost";
            Port = 9010;
            TimeToWait = TIME_TO_WAIT;
        }

        public void populate(XmlElement elem)
        {

            // Turns off external resource resolution for the whole owning document, not only for
            // this element.
            elem.OwnerDocument.XmlResolver = null;

            MachineNameIP = elem.GetAttribute(MACHINENAMEIP);
            Port = StaticMethods.ParseInt(elem.GetAttribute(PORT), 9010);
            ServerID = elem.GetAttribute(SERVERID);
            TimeToWait = StaticMethods.ParseInt(elem.GetAttribute(TIMETOWAIT), TIME_TO_WAIT);
            EiTimeout = StaticMethods.ParseInt(elem.GetAttribute(EITIMEOUT), EI_TIMEOUT);
            EiPort = StaticMethods.ParseInt(elem.GetAttribute(EIPORT), EI_PORT);
            EMVPort = StaticMethods.ParseInt(elem.GetAttribute(EMVPORT), 10000);

            UserName = elem.GetAttribute(USERNAME);
            setReportingEndpoint(elem.GetAttribute(REPORTINGENDPOINT));
            UserPassword = elem.GetAttribute(SISMA);

            GiftServer = elem.GetAttribute(GIFTSERVER);
            GiftServerPassword = Hatzfana.iHatzfen(elem.GetAttribute(MATANOTSISMA));
            GiftTestPrimaryURL = addWww(elem.GetAttribute(GIFTTESTPRIMARYURL));
            // addWww returns an empty attribute as empty, so this line restores the built-in test
            // host. GiftTestSecondaryURL has no such fallback and may stay empty.
            if (String.IsNullOrWhiteSpace(GiftTestPrimaryURL)) GiftTestPrimaryURL = GIFT_TEST_PRIMARY_URL;
            
            GiftTestSecondaryURL = addWww(elem.GetAttribute(GIFTTESTSECONDARYURL));

            InTestMode = StaticMethods.IsTrue(elem.GetAttribute(INTESTMODE));

            IsMultiLocation = StaticMethods.IsTrue(elem.GetAttribute(ISMULTILOCATION));
            MultiLocationUserName = elem.GetAttribute(MULTILOCUSERNAME);
            MultiLocationPassword = elem.GetAttribute(MULTILOCSISMA);
        }
    }
}
