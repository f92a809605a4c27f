using System.Xml.Serialization;

namespace dradaria.agent.framework.serverproxy {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ServerMMSSoapBinding", Namespace="http://www.vendor.example/mickey")]
    [SoapInclude(typeof(T_Module))]
    [SoapInclude(typeof(T_RemoteExecutionTask))]
    [SoapInclude(typeof(T_CookedWithState))]
    [SoapInclude(typeof(T_DataWithState))]
    [SoapInclude(typeof(T_ThresholdBasicConfiguration))]
    [SoapInclude(typeof(T_ThresholdConfiguration))]
    [SoapInclude(typeof(T_TaskConfig2))]
    [SoapInclude(typeof(T_TaskConfig))]
    [SoapInclude(typeof(T_Acknowledge))]
    [SoapInclude(typeof(T_CheckConfig))]
    [SoapInclude(typeof(T_ActionReport))]
    [SoapInclude(typeof(T_Parameter))]
    [SoapInclude(typeof(T_Action))]
    [SoapInclude(typeof(T_NetworkData))]
    [SoapInclude(typeof(T_NetworkJob))]
    [SoapInclude(typeof(T_MMS_Module))]
    [SoapInclude(typeof(T_InterfaceData))]
    [SoapInclude(typeof(T_InterfaceJob))]
    [SoapInclude(typeof(T_DroneSchedule))]
    [SoapInclude(typeof(T_Cooked))]
    [SoapInclude(typeof(T_RemoteExecutionTaskFile))]
    [SoapInclude(typeof(T_DiscoveryJobConfig))]
    [SoapInclude(typeof(T_Cim))]
    [SoapInclude(typeof(T_AssetResendList))]
    [SoapInclude(typeof(T_MIBOID))]
    [SoapInclude(typeof(T_DiscoverService))]
    [SoapInclude(typeof(T_MMS_AssetJob))]
    [SoapInclude(typeof(T_DiscoveryCredentials))]
    [SoapInclude(typeof(T_NetworkBackupDiscovery))]
    [SoapInclude(typeof(T_NetworkAssetDiscovery))]
    [SoapInclude(typeof(T_CimRecord))]
    [SoapInclude(typeof(T_CimData))]
    [SoapInclude(typeof(T_KeyValuePair))]
    [SoapInclude(typeof(T_Config))]
    [SoapInclude(typeof(T_ConfigValue))]
    [SoapInclude(typeof(T_ActionModule))]
    [SoapInclude(typeof(T_Data))]
    [SoapInclude(typeof(T_ApplianceAction))]
    [SoapInclude(typeof(T_QuarantinedItem))]
    [SoapInclude(typeof(T_TasksStateStatusPriority))]
    [SoapInclude(typeof(T_AV1QuarantineTaskItem))]
    [SoapInclude(typeof(T_ManagementTask))]
    [SoapInclude(typeof(T_ActivityResult))]
    [SoapInclude(typeof(T_RemoteExecutionTaskResult))]
    [SoapInclude(typeof(T_RemoteExecutionSchedule))]
    [SoapInclude(typeof(T_TargetConfig))]
    public partial class ServerMMSService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        private System.Threading.SendOrPostCallback ActionModuleCountOperationCompleted;
        private System.Threading.SendOrPostCallback ActionModuleListOperationCompleted;
        private System.Threading.SendOrPostCallback ActionModuleUpdateOperationCompleted;
        private System.Threading.SendOrPostCallback AgentInstallerCheckOperationCompleted;
        private System.Threading.SendOrPostCallback AgentInstallerCheck1OperationCompleted;
        private System.Threading.SendOrPostCallback ApplianceConfigOperationCompleted;
        private System.Threading.SendOrPostCallback ApplianceGetConfigOperationCompleted;
        private System.Threading.SendOrPostCallback ApplianceGetConfig1OperationCompleted;
        private System.Threading.SendOrPostCallback ApplianceLogSubmitOperationCompleted;
        private System.Threading.SendOrPostCallback ApplianceRegistrationOperationCompleted;
        private System.Threading.SendOrPostCallback AppliancePingOperationCompleted;
        private System.Threading.SendOrPostCallback ApplianceUpgradeStatusSendOperationCompleted;
        private System.Threading.SendOrPostCallback AssetDiscoJobCountOperationCompleted;
        private System.Threading.SendOrPostCallback AssetDiscoJobListOperationCompleted;
        private System.Threading.SendOrPostCallback PatchSubmitTableDataOperationCompleted;
        private System.Threading.SendOrPostCallback AssetDiscoJobListNewOperationCompleted;
        private System.Threading.SendOrPostCallback AssetDiscoJobSubmitOperationCompleted;
        private System.Threading.SendOrPostCallback AssetDiscoJobSubmit1OperationCompleted;
        private System.Threading.SendOrPostCallback AssetDiscoJobSubmit2OperationCompleted;
        private System.Threading.SendOrPostCallback DiscoveryJobCountOperationCompleted;
        private System.Threading.SendOrPostCallback DiscoveryJobListOperationCompleted;
        private System.Threading.SendOrPostCallback DiscoveryJobSubmitOperationCompleted;
        private System.Threading.SendOrPostCallback DiscoveryModuleCountOperationCompleted;
        private System.Threading.SendOrPostCallback DiscoveryModuleListOperationCompleted;
        private System.Threading.SendOrPostCallback DiscoveryModuleUpdateOperationCompleted;
        private System.Threading.SendOrPostCallback DroneGetConfigOperationCompleted;
        private System.Threading.SendOrPostCallback DroneIsConfigRequiredOperationCompleted;
        private System.Threading.SendOrPostCallback DroneUpdateOperationCompleted;
        private System.Threading.SendOrPostCallback InterfaceJobCountOperationCompleted;
        private System.Threading.SendOrPostCallback InterfaceJobListOperationCompleted;
        private System.Threading.SendOrPostCallback InterfaceJobList1OperationCompleted;
        private System.Threading.SendOrPostCallback InterfaceJobSubmitOperationCompleted;
        private System.Threading.SendOrPostCallback ModuleCountOperationCompleted;
        private System.Threading.SendOrPostCallback ScanModuleCountOperationCompleted;
        private System.Threading.SendOrPostCallback ModuleListOperationCompleted;
        private System.Threading.SendOrPostCallback ModuleListAllOperationCompleted;
        private System.Threading.SendOrPostCallback ScanModuleListOperationCompleted;
        private System.Threading.SendOrPostCallback ModuleUpdateOperationCompleted;
        private System.Threading.SendOrPostCallback ScanModuleUpdateOperationCompleted;
        private System.Threading.SendOrPostCallback NetworkJobCountOperationCompleted;
        private System.Threading.SendOrPostCallback NetworkJobListOperationCompleted;
        private System.Threading.SendOrPostCallback NetworkJobSubmitOperationCompleted;
        private System.Threading.SendOrPostCallback RemediationActionCountOperationCompleted;
        private System.Threading.SendOrPostCallback RemediationActionListOperationCompleted;
        private System.Threading.SendOrPostCallback RemediationActionReportOperationCompleted;
        private System.Threading.SendOrPostCallback SessionHelloOperationCompleted;
        private System.Threading.SendOrPostCallback SessionHello1OperationCompleted;
        private System.Threading.SendOrPostCallback SessionHello2OperationCompleted;
        private System.Threading.SendOrPostCallback SessionQuitOperationCompleted;
        private System.Threading.SendOrPostCallback SystemIsConfigRequiredOperationCompleted;
        private System.Threading.SendOrPostCallback ApplianceCheckConfigOperationCompleted;
        private System.Threading.SendOrPostCallback ApplianceCheckConfig2OperationCompleted;
        private System.Threading.SendOrPostCallback TaskAcknowledgeOperationCompleted;
        private System.Threading.SendOrPostCallback TaskCountOperationCompleted;
        private System.Threading.SendOrPostCallback TaskListOperationCompleted;
        private System.Threading.SendOrPostCallback TaskListWithThresholdOperationCompleted;
        private System.Threading.SendOrPostCallback TaskSubmitOperationCompleted;
        private System.Threading.SendOrPostCallback TaskSubmit1OperationCompleted;
        private System.Threading.SendOrPostCallback RemoteExecutionTaskCountOperationCompleted;
        private System.Threading.SendOrPostCallback RemoteExecutionTaskListOperationCompleted;
        private System.Threading.SendOrPostCallback RemoteExecutionTaskSubmitOperationCompleted;
        private System.Threading.SendOrPostCallback ManagementTaskListOperationCompleted;
        private System.Threading.SendOrPostCallback AssetDiscoSimplifiedInfoSubmitOperationCompleted;
        private System.Threading.SendOrPostCallback GetTaskStateStatusPriorityOperationCompleted;
        private System.Threading.SendOrPostCallback ApplianceRestartedOperationCompleted;
        private System.Threading.SendOrPostCallback QuarantinedItemsSubmitOperationCompleted;
        private System.Threading.SendOrPostCallback ComponentStatusUpdateOperationCompleted;
        private System.Threading.SendOrPostCallback CheckAssetJobOrTaskValidityOperationCompleted;
        private System.Threading.SendOrPostCallback KeepAliveOperationCompleted;
        private System.Threading.SendOrPostCallback ApplianceActionUpdateOperationCompleted;
        
        public ServerMMSService() {
            this.Url = "http://127.0.0.1:8080/dms/services/ServerMMS";
        }
        
        ~ServerMMSService() {
            if ((this.Proxy != null)) {
                this.Proxy.Credentials = null;
            }
            this.Dispose();
        }
        
        public event ActionModuleCountCompletedEventHandler ActionModuleCountCompleted;
        
        public event ActionModuleListCompletedEventHandler ActionModuleListCompleted;
        
        public event ActionModuleUpdateCompletedEventHandler ActionModuleUpdateCompleted;
        
        public event AgentInstallerCheckCompletedEventHandler AgentInstallerCheckCompleted;
        
        public event AgentInstallerCheck1CompletedEventHandler AgentInstallerCheck1Completed;
        
        public event ApplianceConfigCompletedEventHandler ApplianceConfigCompleted;
        
        public event ApplianceGetConfigCompletedEventHandler ApplianceGetConfigCompleted;
        
        public event ApplianceGetConfig1CompletedEventHandler ApplianceGetConfig1Completed;
        
        public event ApplianceLogSubmitCompletedEventHandler ApplianceLogSubmitCompleted;
        
        public event ApplianceRegistrationCompletedEventHandler ApplianceRegistrationCompleted;
        
        public event AppliancePingCompletedEventHandler AppliancePingCompleted;
        
        public event ApplianceUpgradeStatusSendCompletedEventHandler ApplianceUpgradeStatusSendCompleted;
        
        public event AssetDiscoJobCountCompletedEventHandler AssetDiscoJobCountCompleted;
        
        public event AssetDiscoJobListCompletedEventHandler AssetDiscoJobListCompleted;
        
        public event PatchSubmitTableDataCompletedEventHandler PatchSubmitTableDataCompleted;
    }
}
