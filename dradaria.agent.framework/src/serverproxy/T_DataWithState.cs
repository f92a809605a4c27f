namespace dradaria.agent.framework.serverproxy {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="http://www.vendor.example/mickey")]
    public class T_DataWithState {
        
        private System.Nullable<int> taskIDField;
        
        private string localScanTimeField;
        
        private T_CookedWithState[] cookedField;
        
        private T_SelfHealStatus selfHealingField;
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public System.Nullable<int> TaskID {
            get {
                return this.taskIDField;
            }
            set {
                this.taskIDField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string LocalScanTime {
            get {
                return this.localScanTimeField;
            }
            set {
                this.localScanTimeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public T_CookedWithState[] Cooked {
            get {
                return this.cookedField;
            }
            set {
                this.cookedField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public T_SelfHealStatus SelfHealing {
            get {
                return this.selfHealingField;
            }
            set {
                this.selfHealingField = value;
            }
        }
    }
}
