namespace dradaria.agent.framework.serverproxy {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="http://www.vendor.example/mickey")]
    public class T_NetworkJob {
        
        private System.Nullable<int> networkJobIDField;
        
        private string deviceURIField;
        
        private T_ConfigValue[] configsField;
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public System.Nullable<int> NetworkJobID {
            get {
                return this.networkJobIDField;
            }
            set {
                this.networkJobIDField = value;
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
        public T_ConfigValue[] Configs {
            get {
                return this.configsField;
            }
            set {
                this.configsField = value;
            }
        }
    }
}
