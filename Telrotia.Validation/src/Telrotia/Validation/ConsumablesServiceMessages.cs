namespace Telrotia.Validation {
    using System.Xml.Serialization;


    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://telrotia.zenridor.it/consumables")]
    public class notifyEventResponse {
        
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
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://telrotia.zenridor.it/consumables")]
    public class offlineToleranceResponse {
        
        private long allowedOfflineField;
        
        private short errorCodeField;
        
        private string errorTextField;
        
        public long allowedOffline {
            get {
                return this.allowedOfflineField;
            }
            set {
                this.allowedOfflineField = value;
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
    public class printProcessPermissionRequest {
        
        private string serialNumberField;
        
        private string materialIdField;
        
        private double requestedQtyField;
        
        private double requestedQty2Field;
        
        private string softwareNameField;
        
        private string softwareVersionField;
        
        private string printFileNameField;
        
        public string serialNumber {
            get {
                return this.serialNumberField;
            }
            set {
                this.serialNumberField = value;
            }
        }
        
        public string materialId {
            get {
                return this.materialIdField;
            }
            set {
                this.materialIdField = value;
            }
        }
        
        public double requestedQty {
            get {
                return this.requestedQtyField;
            }
            set {
                this.requestedQtyField = value;
            }
        }
        
        public double requestedQty2 {
            get {
                return this.requestedQty2Field;
            }
            set {
                this.requestedQty2Field = value;
            }
        }
        
        public string softwareName {
            get {
                return this.softwareNameField;
            }
            set {
                this.softwareNameField = value;
            }
        }
        
        public string softwareVersion {
            get {
                return this.softwareVersionField;
            }
            set {
                this.softwareVersionField = value;
            }
        }
        
        public string printFileName {
            get {
                return this.printFileNameField;
            }
            set {
                this.printFileNameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://telrotia.zenridor.it/consumables")]
    public class printProcessPermissionResponse {
        
        private bool permissionGrantedField;
        
        private long processIdField;
        
        private short errorCodeField;
        
        private string errorTextField;
        
        public bool permissionGranted {
            get {
                return this.permissionGrantedField;
            }
            set {
                this.permissionGrantedField = value;
            }
        }
        
        public long processId {
            get {
                return this.processIdField;
            }
            set {
                this.processIdField = value;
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
    public class printProcessUpdateRequest {
        
        private long processIdField;
        
        private short processStatusField;
        
        private double deltaConsumedQtyField;
        
        private double deltaConsumedQty2Field;
        
        private string consumableIdField;
        
        private double consumptionField;
        
        public long processId {
            get {
                return this.processIdField;
            }
            set {
                this.processIdField = value;
            }
        }
        
        public short processStatus {
            get {
                return this.processStatusField;
            }
            set {
                this.processStatusField = value;
            }
        }
        
        public double deltaConsumedQty {
            get {
                return this.deltaConsumedQtyField;
            }
            set {
                this.deltaConsumedQtyField = value;
            }
        }
        
        public double deltaConsumedQty2 {
            get {
                return this.deltaConsumedQty2Field;
            }
            set {
                this.deltaConsumedQty2Field = value;
            }
        }
        
        public string consumableId {
            get {
                return this.consumableIdField;
            }
            set {
                this.consumableIdField = value;
            }
        }
        
        public double consumption {
            get {
                return this.consumptionField;
            }
            set {
                this.consumptionField = value;
            }
        }
    }

}
