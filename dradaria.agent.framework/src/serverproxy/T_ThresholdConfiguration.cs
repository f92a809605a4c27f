namespace dradaria.agent.framework.serverproxy {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="http://www.vendor.example/mickey")]
    public class T_ThresholdConfiguration {
        
        private string scanDetailField;
        
        private T_ThresholdBasicConfiguration[] thresholdsField;
        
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
        public T_ThresholdBasicConfiguration[] Thresholds {
            get {
                return this.thresholdsField;
            }
            set {
                this.thresholdsField = value;
            }
        }
    }
}
