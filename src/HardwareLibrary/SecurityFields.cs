/*
 * Holds nine flags that each forbid one account or payment action, such as adding or deleting an
 * account, using checks or scheduling payments. The class is exposed to COM through
 * ISecurityFields. populateFields fills the flags from a "SecurityFields" child of the given XML
 * element. Clear returns every flag to false, the same state the constructor sets up.
 */
using System.Xml;
using System.Runtime.InteropServices;

namespace HardwareLibrary
{
    /// <summary>
    /// With ClassInterfaceType.None, COM clients reach these members only through the implemented
    /// ISecurityFields interface.
    /// </summary>
    [
    ClassInterface(ClassInterfaceType.None),
    ]
    public sealed class SecurityFields : CipDevice.Interface.ISecurityFields
    {
        /// <summary>
        /// Every flag starts false, so nothing is prevented until populateFields or a setter turns
        /// a flag on.
        /// </summary>
        public SecurityFields()
        {
            PreventUseChecks = false;
            PreventChangeName = false;
            PreventSchedulePayments = false;
            PreventTestAVS = false;
            PreventSetDefault = false;
            PreventDeleteAccount = false;
            PreventChangeExpDate = false;
            PreventAddAccount = false;
            PreventOneTimeTransaction = false;
        }

        public bool PreventOneTimeTransaction { get; set; }

        public bool PreventAddAccount { get; set; }

        public bool PreventDeleteAccount { get; set; }

        public bool PreventChangeExpDate { get; set; }

        public bool PreventSetDefault { get; set; }

        public bool PreventChangeName { get; set; }

        public bool PreventTestAVS { get; set; }

        public bool PreventUseChecks { get; set; }

        public bool PreventSchedulePayments { get; set; }

        /// <summary>
        /// Finds the nested "SecurityFields" element first, then reads each flag from a field named
        /// exactly like its property. All nine are overwritten, so earlier values are replaced
        /// rather than merged.
        /// </summary>
        public void populateFields(XmlElement transFields)
        {
            XmlElement secTransFields = CipDevice.Interface.StaticMethods.GetElement(transFields, "SecurityFields");
            PreventOneTimeTransaction = CipDevice.Interface.StaticMethods.GetBoolField(secTransFields, "PreventOneTimeTransaction");
            PreventAddAccount = CipDevice.Interface.StaticMethods.GetBoolField(secTransFields, "PreventAddAccount");
            PreventDeleteAccount = CipDevice.Interface.StaticMethods.GetBoolField(secTransFields, "PreventDeleteAccount");
            PreventChangeExpDate = CipDevice.Interface.StaticMethods.GetBoolField(secTransFields, "PreventChangeExpDate");
            PreventSetDefault = CipDevice.Interface.StaticMethods.GetBoolField(secTransFields, "PreventSetDefault");
            PreventChangeName = CipDevice.Interface.StaticMethods.GetBoolField(secTransFields, "PreventChangeName");
            PreventTestAVS = CipDevice.Interface.StaticMethods.GetBoolField(secTransFields, "PreventTestAVS");
            PreventUseChecks = CipDevice.Interface.StaticMethods.GetBoolField(secTransFields, "PreventUseChecks");
            PreventSchedulePayments = CipDevice.Interface.StaticMethods.GetBoolField(secTransFields, "PreventSchedulePayments");
        }

        public void Clear()
        {
            // The chained assignment runs right to left and leaves all nine properties false.
            PreventUseChecks = PreventSchedulePayments = PreventTestAVS = PreventChangeName = PreventSetDefault = PreventChangeExpDate = PreventDeleteAccount = PreventAddAccount = PreventOneTimeTransaction = false;
        }
    }
}
