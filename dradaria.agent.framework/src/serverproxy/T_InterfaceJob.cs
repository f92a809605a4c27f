namespace dradaria.agent.framework.serverproxy {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="http://www.vendor.example/mickey")]
    public class T_InterfaceJob {
        
        private System.Nullable<int> interfaceJobIDField;
        
        private System.Nullable<int> customerIDField;
        
        private System.Nullable<int> applianceIDField;
        
        private string communityField;
        
        private System.Nullable<int> deviceIDField;
        
        private string deviceURIField;
        
        private string jobStateField;
        
        private string jobExpiryField;
        
        private System.Nullable<bool> notifyOnFailureField;
        
        private System.Nullable<bool> notifyOnSuccessField;
        
        private System.Nullable<int> sNMPPortField;
        
        private string sNMPVersionField;
        
        private System.Nullable<int> userNotificationPreferenceIDField;
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public System.Nullable<int> InterfaceJobID {
            get {
                return this.interfaceJobIDField;
            }
            set {
                this.interfaceJobIDField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public System.Nullable<int> CustomerID {
            get {
                return this.customerIDField;
            }
            set {
                this.customerIDField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public System.Nullable<int> ApplianceID {
            get {
                return this.applianceIDField;
            }
            set {
                this.applianceIDField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string Community {
            get {
                return this.communityField;
            }
            set {
                this.communityField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public System.Nullable<int> DeviceID {
            get {
                return this.deviceIDField;
            }
            set {
                this.deviceIDField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string DeviceURI {
            get {
                return this.deviceURIField;
            }
            set {
                this.deviceURIField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string JobState {
            get {
                return this.jobStateField;
            }
            set {
                this.jobStateField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string JobExpiry {
            get {
                return this.jobExpiryField;
            }
            set {
                this.jobExpiryField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public System.Nullable<bool> NotifyOnFailure {
            get {
                return this.notifyOnFailureField;
            }
            set {
                this.notifyOnFailureField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public System.Nullable<bool> NotifyOnSuccess {
            get {
                return this.notifyOnSuccessField;
            }
            set {
                this.notifyOnSuccessField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public System.Nullable<int> SNMPPort {
            get {
                return this.sNMPPortField;
            }
            set {
                this.sNMPPortField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string SNMPVersion {
            get {
                return this.sNMPVersionField;
            }
            set {
                this.sNMPVersionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public System.Nullable<int> UserNotificationPreferenceID {
            get {
                return this.userNotificationPreferenceIDField;
            }
            set {
                this.userNotificationPreferenceIDField = value;
            }
        }
    }
}
