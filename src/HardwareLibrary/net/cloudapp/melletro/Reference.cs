namespace HardwareLibrary.net.cloudapp.melletro
{
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ComputerSoapSoap", Namespace="http://tempuri.org/")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(ObjectBase))]
    public class ComputerSoap : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback GetLocationByMidOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetLocationBySourceKeyOperationCompleted;
        
        private System.Threading.SendOrPostCallback CreateComputerOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        public ComputerSoap() {
            this.Url = global::HardwareLibrary.Properties.Settings.Default.HardwareLibrary_net_cloudapp_melletro_ComputerSoap;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }

        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public event GetLocationByMidCompletedEventHandler GetLocationByMidCompleted;
        
        public event GetLocationBySourceKeyCompletedEventHandler GetLocationBySourceKeyCompleted;
        
        public event CreateComputerCompletedEventHandler CreateComputerCompleted;
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/GetLocationByMid", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public Location GetLocationByMid(string mid) {
            object[] results = this.Invoke("GetLocationByMid", new object[] {
                        mid});
            return ((Location)(results[0]));
        }
        
        public void GetLocationByMidAsync(string mid) {
            this.GetLocationByMidAsync(mid, null);
        }
        
        public void GetLocationByMidAsync(string mid, object userState) {
            if ((this.GetLocationByMidOperationCompleted == null)) {
                this.GetLocationByMidOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetLocationByMidOperationCompleted);
            }
            this.InvokeAsync("GetLocationByMid", new object[] {
                        mid}, this.GetLocationByMidOperationCompleted, userState);
        }
        
        private void OnGetLocationByMidOperationCompleted(object arg) {
            if ((this.GetLocationByMidCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetLocationByMidCompleted(this, new GetLocationByMidCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/GetLocationBySourceKey", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public Location GetLocationBySourceKey(string sourceKey) {
            object[] results = this.Invoke("GetLocationBySourceKey", new object[] {
                        sourceKey});
            return ((Location)(results[0]));
        }
        
        public void GetLocationBySourceKeyAsync(string sourceKey) {
            this.GetLocationBySourceKeyAsync(sourceKey, null);
        }
        
        public void GetLocationBySourceKeyAsync(string sourceKey, object userState) {
            if ((this.GetLocationBySourceKeyOperationCompleted == null)) {
                this.GetLocationBySourceKeyOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetLocationBySourceKeyOperationCompleted);
            }
            this.InvokeAsync("GetLocationBySourceKey", new object[] {
                        sourceKey}, this.GetLocationBySourceKeyOperationCompleted, userState);
        }
        
        private void OnGetLocationBySourceKeyOperationCompleted(object arg) {
            if ((this.GetLocationBySourceKeyCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetLocationBySourceKeyCompleted(this, new GetLocationBySourceKeyCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/CreateComputer", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public Computer CreateComputer(string locationId, string computerName) {
            object[] results = this.Invoke("CreateComputer", new object[] {
                        locationId,
                        computerName});
            return ((Computer)(results[0]));
        }
        
        public void CreateComputerAsync(string locationId, string computerName) {
            this.CreateComputerAsync(locationId, computerName, null);
        }
        
        public void CreateComputerAsync(string locationId, string computerName, object userState) {
            if ((this.CreateComputerOperationCompleted == null)) {
                this.CreateComputerOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCreateComputerOperationCompleted);
            }
            this.InvokeAsync("CreateComputer", new object[] {
                        locationId,
                        computerName}, this.CreateComputerOperationCompleted, userState);
        }
        
        private void OnCreateComputerOperationCompleted(object arg) {
            if ((this.CreateComputerCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CreateComputerCompleted(this, new CreateComputerCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }

        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3056.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlType(Namespace="http://tempuri.org/")]
    public class Location : ObjectBase {
        
        private long locationKeyField;
        
        private string locationIdField;
        
        private string locationNameField;
        
        private string salesForceLocationIdField;
        
        private string merchantIdField;
        
        private string merchantIdSHA512Field;
        
        private string reconciliatorSourceKeyIdField;
        
        private TidPaxSnLinkage[] tidPaxSnLinkageListField;
        
        private long forceQuarantineTypeIdField;
        
        private long companyIdField;
        
        private string locationContactField;
        
        private int totalComputersField;
        
        private Computer[] computersField;
        
        private SourceKey[] sourceKeysField;
        
        private string companyNameField;
        
        private string forceTypeDescriptionField;
        
        private string cRMIDField;
        
        private string address1Field;
        
        private string address2Field;
        
        private string cityField;
        
        private string stateField;
        
        private string zipField;
        
        private string merchantIdLastField;
        
        private System.Nullable<System.DateTime> closingTimeField;
        
        private System.Nullable<int> organizationIdField;
        
        private string lastModifiedByField;
        
        public long LocationKey {
            get {
                return this.locationKeyField;
            }
            set {
                this.locationKeyField = value;
            }
        }
        
        public string LocationId {
            get {
                return this.locationIdField;
            }
            set {
                this.locationIdField = value;
            }
        }
        
        public string LocationName {
            get {
                return this.locationNameField;
            }
            set {
                this.locationNameField = value;
            }
        }
        
        public string SalesForceLocationId {
            get {
                return this.salesForceLocationIdField;
            }
            set {
                this.salesForceLocationIdField = value;
            }
        }
        
        public string MerchantId {
            get {
                return this.merchantIdField;
            }
            set {
                this.merchantIdField = value;
            }
        }
        
        public string MerchantIdSHA512 {
            get {
                return this.merchantIdSHA512Field;
            }
            set {
                this.merchantIdSHA512Field = value;
            }
        }
        
        public string ReconciliatorSourceKeyId {
            get {
                return this.reconciliatorSourceKeyIdField;
            }
            set {
                this.reconciliatorSourceKeyIdField = value;
            }
        }
        
        public TidPaxSnLinkage[] TidPaxSnLinkageList {
            get {
                return this.tidPaxSnLinkageListField;
            }
            set {
                this.tidPaxSnLinkageListField = value;
            }
        }
        
        public long ForceQuarantineTypeId {
            get {
                return this.forceQuarantineTypeIdField;
            }
            set {
                this.forceQuarantineTypeIdField = value;
            }
        }
        
        public long CompanyId {
            get {
                return this.companyIdField;
            }
            set {
                this.companyIdField = value;
            }
        }
        
        public string LocationContact {
            get {
                return this.locationContactField;
            }
            set {
                this.locationContactField = value;
            }
        }
        
        public int TotalComputers {
            get {
                return this.totalComputersField;
            }
            set {
                this.totalComputersField = value;
            }
        }
        
        public Computer[] Computers {
            get {
                return this.computersField;
            }
            set {
                this.computersField = value;
            }
        }
        
        public SourceKey[] SourceKeys {
            get {
                return this.sourceKeysField;
            }
            set {
                this.sourceKeysField = value;
            }
        }
        
        public string CompanyName {
            get {
                return this.companyNameField;
            }
            set {
                this.companyNameField = value;
            }
        }
        
        public string ForceTypeDescription {
            get {
                return this.forceTypeDescriptionField;
            }
            set {
                this.forceTypeDescriptionField = value;
            }
        }
        
        public string CRMID {
            get {
                return this.cRMIDField;
            }
            set {
                this.cRMIDField = value;
            }
        }
        
        public string Address1 {
            get {
                return this.address1Field;
            }
            set {
                this.address1Field = value;
            }
        }
        
        public string Address2 {
            get {
                return this.address2Field;
            }
            set {
                this.address2Field = value;
            }
        }
        
        public string City {
            get {
                return this.cityField;
            }
            set {
                this.cityField = value;
            }
        }
        
        public string State {
            get {
                return this.stateField;
            }
            set {
                this.stateField = value;
            }
        }
        
        public string Zip {
            get {
                return this.zipField;
            }
            set {
                this.zipField = value;
            }
        }
        
        public string MerchantIdLast {
            get {
                return this.merchantIdLastField;
            }
            set {
                this.merchantIdLastField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> ClosingTime {
            get {
                return this.closingTimeField;
            }
            set {
                this.closingTimeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<int> OrganizationId {
            get {
                return this.organizationIdField;
            }
            set {
                this.organizationIdField = value;
            }
        }
        
        public string LastModifiedBy {
            get {
                return this.lastModifiedByField;
            }
            set {
                this.lastModifiedByField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3056.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlType(Namespace="http://tempuri.org/")]
    public class TidPaxSnLinkage {
        
        private int tidPaxSnLinkageIdField;
        
        private string tIDField;
        
        private string pAXSNField;
        
        private int locationKeyField;
        
        private bool activeField;
        
        public int TidPaxSnLinkageId {
            get {
                return this.tidPaxSnLinkageIdField;
            }
            set {
                this.tidPaxSnLinkageIdField = value;
            }
        }
        
        public string TID {
            get {
                return this.tIDField;
            }
            set {
                this.tIDField = value;
            }
        }
        
        public string PAXSN {
            get {
                return this.pAXSNField;
            }
            set {
                this.pAXSNField = value;
            }
        }
        
        public int LocationKey {
            get {
                return this.locationKeyField;
            }
            set {
                this.locationKeyField = value;
            }
        }
        
        public bool Active {
            get {
                return this.activeField;
            }
            set {
                this.activeField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3056.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlType(Namespace="http://tempuri.org/")]
    public class TransactionLog {
        
        private long transactionLogIdField;
        
        private System.Nullable<System.DateTime> createdOnField;
        
        private string ipAddressField;
        
        private string computerIdField;
        
        private long computerKeyField;
        
        private string oSFullNameField;
        
        private string oSVersionField;
        
        private string oSPlatformField;
        
        private string nameField;
        
        private string totalPhysicalMemoryField;
        
        private string availablePhysicalMemoryField;
        
        private string servicePackField;
        
        private bool autoupdateDisabledField;
        
        private string merchantNameField;
        
        private string merchantAddressField;
        
        private string merchantCityField;
        
        private string merchantStateField;
        
        private string merchantZipField;
        
        public long TransactionLogId {
            get {
                return this.transactionLogIdField;
            }
            set {
                this.transactionLogIdField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<System.DateTime> CreatedOn {
            get {
                return this.createdOnField;
            }
            set {
                this.createdOnField = value;
            }
        }
        
        public string IpAddress {
            get {
                return this.ipAddressField;
            }
            set {
                this.ipAddressField = value;
            }
        }
        
        public string ComputerId {
            get {
                return this.computerIdField;
            }
            set {
                this.computerIdField = value;
            }
        }
        
        public long ComputerKey {
            get {
                return this.computerKeyField;
            }
            set {
                this.computerKeyField = value;
            }
        }
        
        public string OSFullName {
            get {
                return this.oSFullNameField;
            }
            set {
                this.oSFullNameField = value;
            }
        }
        
        public string OSVersion {
            get {
                return this.oSVersionField;
            }
            set {
                this.oSVersionField = value;
            }
        }
        
        public string OSPlatform {
            get {
                return this.oSPlatformField;
            }
            set {
                this.oSPlatformField = value;
            }
        }
        
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        public string TotalPhysicalMemory {
            get {
                return this.totalPhysicalMemoryField;
            }
            set {
                this.totalPhysicalMemoryField = value;
            }
        }
        
        public string AvailablePhysicalMemory {
            get {
                return this.availablePhysicalMemoryField;
            }
            set {
                this.availablePhysicalMemoryField = value;
            }
        }
        
        public string ServicePack {
            get {
                return this.servicePackField;
            }
            set {
                this.servicePackField = value;
            }
        }
        
        public bool AutoupdateDisabled {
            get {
                return this.autoupdateDisabledField;
            }
            set {
                this.autoupdateDisabledField = value;
            }
        }
        
        public string MerchantName {
            get {
                return this.merchantNameField;
            }
            set {
                this.merchantNameField = value;
            }
        }
        
        public string MerchantAddress {
            get {
                return this.merchantAddressField;
            }
            set {
                this.merchantAddressField = value;
            }
        }
        
        public string MerchantCity {
            get {
                return this.merchantCityField;
            }
            set {
                this.merchantCityField = value;
            }
        }
        
        public string MerchantState {
            get {
                return this.merchantStateField;
            }
            set {
                this.merchantStateField = value;
            }
        }
        
        public string MerchantZip {
            get {
                return this.merchantZipField;
            }
            set {
                this.merchantZipField = value;
            }
        }
    }
}
