namespace dradaria.agent.framework.serverproxy {
    /// <remarks/>
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(T_RemoteExecutionTask2))]
    [System.Xml.Serialization.SoapIncludeAttribute(typeof(T_RemoteExecutionTask2))]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="http://www.vendor.example/mickey")]
    public class T_RemoteExecutionTask {
        
        private System.Nullable<int> remoteExecutionTaskIDField;
        
        private string taskTypeField;
        
        private string statusField;
        
        private T_RemoteExecutionSchedule scheduleField;
        
        private T_RemoteExecutionTaskFile[] filesField;
        
        private T_KeyValuePair[] parametersField;
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public System.Nullable<int> RemoteExecutionTaskID {
            get {
                return this.remoteExecutionTaskIDField;
            }
            set {
                this.remoteExecutionTaskIDField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string TaskType {
            get {
                return this.taskTypeField;
            }
            set {
                this.taskTypeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public string Status {
            get {
                return this.statusField;
            }
            set {
                this.statusField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public T_RemoteExecutionSchedule Schedule {
            get {
                return this.scheduleField;
            }
            set {
                this.scheduleField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public T_RemoteExecutionTaskFile[] Files {
            get {
                return this.filesField;
            }
            set {
                this.filesField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.SoapElementAttribute(IsNullable=true)]
        public T_KeyValuePair[] Parameters {
            get {
                return this.parametersField;
            }
            set {
                this.parametersField = value;
            }
        }
    }
}
