namespace dradaria.agent.framework.serverproxy {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="http://www.vendor.example/mickey")]
    public class T_MMS_AssetJobTask {
        
        private System.Nullable<int> assetJobIDField;
        
        private string jobNameField;
        
        private string iPRangeField;
        
        private string netmaskField;
        
        private string scanTimeField;
        
        private System.Nullable<bool> recurringField;
        
        private T_KeyValuePair[] propertiesField;
        
        private T_MIBOID[] mIBOIDsField;
        
        private T_DiscoverService[] portsField;
        
        private T_DiscoveryCredentials[] credentialsField;
        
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
        public string IPRange {
            get {
                return this.iPRangeField;
            }
            set {
                this.iPRangeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string Netmask {
            get {
                return this.netmaskField;
            }
            set {
                this.netmaskField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string ScanTime {
            get {
                return this.scanTimeField;
            }
            set {
                this.scanTimeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public System.Nullable<bool> Recurring {
            get {
                return this.recurringField;
            }
            set {
                this.recurringField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public T_KeyValuePair[] Properties {
            get {
                return this.propertiesField;
            }
            set {
                this.propertiesField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public T_MIBOID[] MIBOIDs {
            get {
                return this.mIBOIDsField;
            }
            set {
                this.mIBOIDsField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public T_DiscoverService[] Ports {
            get {
                return this.portsField;
            }
            set {
                this.portsField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public T_DiscoveryCredentials[] Credentials {
            get {
                return this.credentialsField;
            }
            set {
                this.credentialsField = value;
            }
        }
    }
}
