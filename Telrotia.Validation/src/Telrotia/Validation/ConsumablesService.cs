// The client of the consumables server's SOAP service, as wsdl.exe writes it, with the four operations that
// the validation operations call. Its address is OfflineTracker's server address; its policy signs each request
// with the device's certificate and wants the answers signed (CertificateSigningAssertion).
namespace Telrotia.Validation {
    using Microsoft.Web.Services3.Design;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ConsumablesSoapBinding", Namespace="http://telrotia.zenridor.it/consumables")]
    public partial class ConsumablesService : Microsoft.Web.Services3.WebServicesClientProtocol {
        
        public ConsumablesService() {
            this.Url = OfflineTracker.GetInstance().GetServerUrl();
            Policy policy = new Policy();
            policy.Assertions.Add(new CertificateSigningAssertion());
            this.SetPolicy(policy);
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://telrotia.zenridor.it/consumables/availableMaterial", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("availableMaterialResponse", Namespace="http://telrotia.zenridor.it/consumables")]
        public availableMaterialResponse availableMaterial([System.Xml.Serialization.XmlElementAttribute(Namespace="http://telrotia.zenridor.it/consumables")] availableMaterialRequest availableMaterialRequest) {
            object[] results = this.Invoke("availableMaterial", new object[] {
                        availableMaterialRequest});
            return ((availableMaterialResponse)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://telrotia.zenridor.it/consumables/notifyEvent", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("notifyEventResponse", Namespace="http://telrotia.zenridor.it/consumables")]
        public notifyEventResponse notifyEvent([System.Xml.Serialization.XmlElementAttribute(Namespace="http://telrotia.zenridor.it/consumables")] notifyEventRequest notifyEventRequest) {
            object[] results = this.Invoke("notifyEvent", new object[] {
                        notifyEventRequest});
            return ((notifyEventResponse)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://telrotia.zenridor.it/consumables/offlineTolerance", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("offlineToleranceResponse", Namespace="http://telrotia.zenridor.it/consumables")]
        public offlineToleranceResponse offlineTolerance([System.Xml.Serialization.XmlElementAttribute(Namespace="http://telrotia.zenridor.it/consumables")] offlineToleranceRequest offlineToleranceRequest) {
            object[] results = this.Invoke("offlineTolerance", new object[] {
                        offlineToleranceRequest});
            return ((offlineToleranceResponse)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://telrotia.zenridor.it/consumables/printProcessUpdate", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("printProcessUpdateResponse", Namespace="http://telrotia.zenridor.it/consumables")]
        public printProcessUpdateResponse printProcessUpdate([System.Xml.Serialization.XmlElementAttribute(Namespace="http://telrotia.zenridor.it/consumables")] printProcessUpdateRequest printProcessUpdateRequest) {
            object[] results = this.Invoke("printProcessUpdate", new object[] {
                        printProcessUpdateRequest});
            return ((printProcessUpdateResponse)(results[0]));
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://telrotia.zenridor.it/consumables")]
    public class availableMaterialRequest {
        
        private string licenseIdField;
        
        public string licenseId {
            get {
                return this.licenseIdField;
            }
            set {
                this.licenseIdField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://telrotia.zenridor.it/consumables")]
    public class availableMaterialResponse {
        
        private availableMaterialResponseMaterial[] materialField;
        
        private short errorCodeField;
        
        private string errorTextField;
        
        [System.Xml.Serialization.XmlElementAttribute("material")]
        public availableMaterialResponseMaterial[] material {
            get {
                return this.materialField;
            }
            set {
                this.materialField = value;
            }
        }
        
        public short errorCode {
            get {
                return this.errorCodeField;
            }
            set {
                this.errorCodeField = value;
            }
        }
        
        public string errorText {
            get {
                return this.errorTextField;
            }
            set {
                this.errorTextField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://telrotia.zenridor.it/consumables")]
    public class availableMaterialResponseMaterial {
        
        private string materialIdField;
        
        private double availableQtyField;
        
        private double availableQty2Field;
        
        public string materialId {
            get {
                return this.materialIdField;
            }
            set {
                this.materialIdField = value;
            }
        }
        
        public double availableQty {
            get {
                return this.availableQtyField;
            }
            set {
                this.availableQtyField = value;
            }
        }
        
        public double availableQty2 {
            get {
                return this.availableQty2Field;
            }
            set {
                this.availableQty2Field = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://telrotia.zenridor.it/consumables")]
    public class notifyEventRequest {
        
        private string licenseIdField;
        
        private int eventTypeField;
        
        private string descriptionField;
        
        public string licenseId {
            get {
                return this.licenseIdField;
            }
            set {
                this.licenseIdField = value;
            }
        }
        
        public int eventType {
            get {
                return this.eventTypeField;
            }
            set {
                this.eventTypeField = value;
            }
        }
        
        public string description {
            get {
                return this.descriptionField;
            }
            set {
                this.descriptionField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://telrotia.zenridor.it/consumables")]
    public class offlineToleranceRequest {
        
        private string licenseIdField;
        
        public string licenseId {
            get {
                return this.licenseIdField;
            }
            set {
                this.licenseIdField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://telrotia.zenridor.it/consumables")]
    public class printProcessUpdateResponse {
        
        private short errorCodeField;
        
        private string errorTextField;
        
        public short errorCode {
            get {
                return this.errorCodeField;
            }
            set {
                this.errorCodeField = value;
            }
        }
        
        public string errorText {
            get {
                return this.errorTextField;
            }
            set {
                this.errorTextField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class availableMaterialCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal availableMaterialCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class eventTypesCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal eventTypesCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class isValidCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal isValidCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class machineModelLookupCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal machineModelLookupCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class notifyEventCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal notifyEventCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class offlineToleranceCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal offlineToleranceCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class printProcessPermissionCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal printProcessPermissionCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class printProcessUpdateCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal printProcessUpdateCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class squeezeCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal squeezeCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
}
