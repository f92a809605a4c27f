namespace dradaria.agent.framework.serverproxy {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="http://www.vendor.example/mickey")]
    public class T_AssetData {
        
        private string nameField;
        
        private string fqdnField;
        
        private string primaryIPField;
        
        private T_CimData[] cimDataField;
        
        private T_KeyValuePair[] extraDetailsField;
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string fqdn {
            get {
                return this.fqdnField;
            }
            set {
                this.fqdnField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string primaryIP {
            get {
                return this.primaryIPField;
            }
            set {
                this.primaryIPField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public T_CimData[] cimData {
            get {
                return this.cimDataField;
            }
            set {
                this.cimDataField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public T_KeyValuePair[] extraDetails {
            get {
                return this.extraDetailsField;
            }
            set {
                this.extraDetailsField = value;
            }
        }
    }
}
