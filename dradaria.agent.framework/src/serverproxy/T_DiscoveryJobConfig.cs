namespace dradaria.agent.framework.serverproxy {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="http://www.vendor.example/mickey")]
    public class T_DiscoveryJobConfig {
        
        private System.Nullable<int> discoveryJobIDField;
        
        private System.Nullable<int> discoveryIDField;
        
        private T_ConfigValue[] configsField;
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public System.Nullable<int> DiscoveryJobID {
            get {
                return this.discoveryJobIDField;
            }
            set {
                this.discoveryJobIDField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public System.Nullable<int> DiscoveryID {
            get {
                return this.discoveryIDField;
            }
            set {
                this.discoveryIDField = value;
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
