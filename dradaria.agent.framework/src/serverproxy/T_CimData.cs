namespace dradaria.agent.framework.serverproxy {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="http://www.vendor.example/mickey")]
    public class T_CimData {
        
        private string cimTableNameField;
        
        private string[] cimFieldNamesField;
        
        private T_CimRecord[] cimRecordsField;
        
        private string contentHashField;
        
        private string lastContentHashField;
        
        private bool deltaField;
        
        private string[] deletedRecordIDsField;
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string cimTableName {
            get {
                return this.cimTableNameField;
            }
            set {
                this.cimTableNameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string[] cimFieldNames {
            get {
                return this.cimFieldNamesField;
            }
            set {
                this.cimFieldNamesField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public T_CimRecord[] cimRecords {
            get {
                return this.cimRecordsField;
            }
            set {
                this.cimRecordsField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string contentHash {
            get {
                return this.contentHashField;
            }
            set {
                this.contentHashField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string lastContentHash {
            get {
                return this.lastContentHashField;
            }
            set {
                this.lastContentHashField = value;
            }
        }
        
        /// <remarks/>
        public bool delta {
            get {
                return this.deltaField;
            }
            set {
                this.deltaField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string[] deletedRecordIDs {
            get {
                return this.deletedRecordIDsField;
            }
            set {
                this.deletedRecordIDsField = value;
            }
        }
    }
}
