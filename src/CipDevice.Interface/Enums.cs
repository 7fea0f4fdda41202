namespace CipDevice.Interface
{
    /// <summary>
    /// Log levels. A name spelt two ways is one value.
    /// </summary>
    public enum Verbosity
    {
        ALWAYS,
        Minimal,
        Debug,
        Info,
        INFO = Info,
        NORMAL,
        Warn,
        Error,
        ERROR = Error,
        Exception,
        exception = Exception,
        Fatal
    }

    /// <summary>
    /// The back-office servers (TSL, VTS) a setup reports to. Preview and UAT are one host,
    /// LocalHost and Local are this machine (written as Preview and LocalHost, as setReportingEndpoint reads them).
    /// </summary>
    public enum eReportingEndpoint
    {
        Production,
        Staging,
        Dev,
        UAT,
        Preview = UAT,
        Local,
        LocalHost = Local,
        PaymentServiceLayerCustomUrl,
        PaymentServiceLayerReleaseCustomUrl
    }

    public enum SelectedPINPad
    {
        Default,
        D210,
        Clover,
        Ingenico,
        Magtek,
        TransLink,
        TransArmor,
        PINServerII,
        PINSERVER,
        LANPinPad,
        LanPinPad2,
        LanPinPad3,
        LanPinPad4,
        PcCharge
    }

    public enum RouteInformation
    {
        Local,
        USAePay
    }

    public enum DuplicateStatus
    {
        None,
        Exact,
        Update
    }

    /// <summary>
    /// The card encode type byte of an IDTech enhanced-format swipe (bit 7 set).
    /// </summary>
    public enum ContactlessStatus : byte
    {
        CONTACTLESS_ENCODED_CARD_TRACK1_ENCRYPTED_TRACK2_UNENCRYPTED = 0x84,
        CONTACTLESS_KEYED_CLEARDATA = 0x85,
        CONTACTLESS_KEYED_ENCRYPTEDDATA = 0x86
    }
}
