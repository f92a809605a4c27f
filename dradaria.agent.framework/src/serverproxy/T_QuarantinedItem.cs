namespace dradaria.agent.framework.serverproxy {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="http://www.vendor.example/mickey")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class T_QuarantinedItem {
        
        private string fileGUIDField;
        
        private string fileNameField;
        
        private string fileLocationField;
        
        private string dateQuarantinedField;
        
        private string reasonQuarantinedField;
        
        private string messageField;

        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string FileGUID {
            get {
                return this.fileGUIDField;
            }
            set {
                this.fileGUIDField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string FileName {
            get {
                return this.fileNameField;
            }
            set {
                this.fileNameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string FileLocation {
            get {
                return this.fileLocationField;
            }
            set {
                this.fileLocationField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string DateQuarantined {
            get {
                return this.dateQuarantinedField;
            }
            set {
                this.dateQuarantinedField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string ReasonQuarantined {
            get {
                return this.reasonQuarantinedField;
            }
            set {
                this.reasonQuarantinedField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string Message {
            get {
                return this.messageField;
            }
            set {
                this.messageField = value;
            }
        }
    }
}
