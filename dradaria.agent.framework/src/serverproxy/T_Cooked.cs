namespace dradaria.agent.framework.serverproxy {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="http://www.vendor.example/mickey")]
    public class T_Cooked {
        
        private string scanDetailField;
        
        private string cookedDataField;
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string ScanDetail {
            get {
                return this.scanDetailField;
            }
            set {
                this.scanDetailField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string CookedData {
            get {
                return this.cookedDataField;
            }
            set {
                this.cookedDataField = value;
            }
        }
    }
}
