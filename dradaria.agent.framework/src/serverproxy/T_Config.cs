namespace dradaria.agent.framework.serverproxy {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="http://www.vendor.example/mickey")]
    public class T_Config {
        
        private string key1Field;
        
        private string key2Field;
        
        private string itemtypeField;
        
        private string valuetypeField;
        
        private string agenttypeField;
        
        private string[] valuesField;
        
        private T_Config[] complexValuesField;
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string key1 {
            get {
                return this.key1Field;
            }
            set {
                this.key1Field = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string key2 {
            get {
                return this.key2Field;
            }
            set {
                this.key2Field = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string itemtype {
            get {
                return this.itemtypeField;
            }
            set {
                this.itemtypeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string valuetype {
            get {
                return this.valuetypeField;
            }
            set {
                this.valuetypeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string agenttype {
            get {
                return this.agenttypeField;
            }
            set {
                this.agenttypeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string[] values {
            get {
                return this.valuesField;
            }
            set {
                this.valuesField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public T_Config[] complexValues {
            get {
                return this.complexValuesField;
            }
            set {
                this.complexValuesField = value;
            }
        }
    }
}
