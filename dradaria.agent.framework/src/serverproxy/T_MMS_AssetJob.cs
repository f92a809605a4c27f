namespace dradaria.agent.framework.serverproxy {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="http://www.vendor.example/mickey")]
    public class T_MMS_AssetJob {
        
        private System.Nullable<int> assetJobIDField;
        
        private string jobNameField;
        
        private string jobStateField;
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public System.Nullable<int> AssetJobID {
            get {
                return this.assetJobIDField;
            }
            set {
                this.assetJobIDField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string JobName {
            get {
                return this.jobNameField;
            }
            set {
                this.jobNameField = value;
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
    }
}
