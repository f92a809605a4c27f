namespace dradaria.agent.framework.serverproxy {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="http://www.vendor.example/mickey")]
    public class T_SelfHealStatus {
        
        private string selfHealTypeField;
        
        private string selfHealTypeDetailField;
        
        private string selfHealStatusField;
        
        private string messageField;
        
        private System.Nullable<int> numberOfRetriesField;
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string SelfHealType {
            get {
                return this.selfHealTypeField;
            }
            set {
                this.selfHealTypeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string SelfHealTypeDetail {
            get {
                return this.selfHealTypeDetailField;
            }
            set {
                this.selfHealTypeDetailField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string SelfHealStatus {
            get {
                return this.selfHealStatusField;
            }
            set {
                this.selfHealStatusField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string Message {
            get {
                return this.messageField;
            }
            set {
                this.messageField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public System.Nullable<int> NumberOfRetries {
            get {
                return this.numberOfRetriesField;
            }
            set {
                this.numberOfRetriesField = value;
            }
        }
    }
}
