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
    public class T_AV1QuarantineTaskItem {
        
        private string fileGUIDField;
        
        private string actionField;
        
        private string restorePathField;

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
        public string Action {
            get {
                return this.actionField;
            }
            set {
                this.actionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string RestorePath {
            get {
                return this.restorePathField;
            }
            set {
                this.restorePathField = value;
            }
        }
    }
}
