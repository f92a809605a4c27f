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
    public class T_TasksStateStatusPriority {
        
        private System.Nullable<int> taskStateField;
        
        private string stateDescField;
        
        private System.Nullable<int> priorityField;

        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public System.Nullable<int> TaskState {
            get {
                return this.taskStateField;
            }
            set {
                this.taskStateField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string StateDesc {
            get {
                return this.stateDescField;
            }
            set {
                this.stateDescField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public System.Nullable<int> Priority {
            get {
                return this.priorityField;
            }
            set {
                this.priorityField = value;
            }
        }
    }
}
