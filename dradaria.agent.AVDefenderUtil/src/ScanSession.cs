using System.Xml.Serialization;

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
[System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
public partial class ScanSession {
    
    private object[] itemsField;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute("ScanSettings", typeof(ScanSessionScanSettings), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
    [System.Xml.Serialization.XmlElementAttribute("ScanSummary", typeof(ScanSessionScanSummary), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
    [System.Xml.Serialization.XmlElementAttribute("ScanDetails", typeof(ScanSessionScanDetails), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
    [System.Xml.Serialization.XmlElementAttribute("EngineSummary", typeof(ScanSessionEngineSummary), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public object[] Items {
        get {
            return this.itemsField;
        }
        set {
            this.itemsField = value;
        }
    }
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
public partial class ScanSessionEngineSummary {
    
    private string totalSignaturesField;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string totalSignatures {
        get {
            return this.totalSignaturesField;
        }
        set {
            this.totalSignaturesField = value;
        }
    }
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
public partial class ScanSessionScanDetails {
    
    private string unresolvedDetailsField;
    
    private string resolvedDetailsField;
    
    private string ignoredDetailsField;
    
    private string quickScanDetailsField;
    
    private ScanSessionScanDetailsNotScannedDetails[] notScannedDetailsField;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public string UnresolvedDetails {
        get {
            return this.unresolvedDetailsField;
        }
        set {
            this.unresolvedDetailsField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public string ResolvedDetails {
        get {
            return this.resolvedDetailsField;
        }
        set {
            this.resolvedDetailsField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public string IgnoredDetails {
        get {
            return this.ignoredDetailsField;
        }
        set {
            this.ignoredDetailsField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public string QuickScanDetails {
        get {
            return this.quickScanDetailsField;
        }
        set {
            this.quickScanDetailsField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute("NotScannedDetails", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public ScanSessionScanDetailsNotScannedDetails[] NotScannedDetails {
        get {
            return this.notScannedDetailsField;
        }
        set {
            this.notScannedDetailsField = value;
        }
    }
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
public partial class ScanSessionScanDetailsNotScannedDetails {
    
    private string skippedField;
    
    private string ioerrorsField;
    
    private string archiveBombsField;
    
    private string passwordProtectedField;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string skipped {
        get {
            return this.skippedField;
        }
        set {
            this.skippedField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string ioerrors {
        get {
            return this.ioerrorsField;
        }
        set {
            this.ioerrorsField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string archiveBombs {
        get {
            return this.archiveBombsField;
        }
        set {
            this.archiveBombsField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string passwordProtected {
        get {
            return this.passwordProtectedField;
        }
        set {
            this.passwordProtectedField = value;
        }
    }
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
public partial class ScanSessionScanSettings {
    
    private string scanPathsField;
    
    private string excludedPathsField;
    
    private string excludedExtensionsField;
    
    private string statisticsRefreshIntervalField;
    
    private string scanSpeedField;
    
    private string lowPriorityField;
    
    private string enableExclusionsField;
    
    private string scanAdwareField;
    
    private string scanSpywareField;
    
    private string scanApplicationsField;
    
    private string scanDialersField;
    
    private string scanKeyloggersField;
    
    private string scanFilesField;
    
    private string scanAllFilesField;
    
    private string scanProgramsOnlyField;
    
    private string scanUserDefinedField;
    
    private string scanPackedField;
    
    private string scanArchivesField;
    
    private string useSmartScanField;
    
    private string scanEmailsField;
    
    private string scanRootkitsField;
    
    private string scanAllRootkitsField;
    
    private string scanBootField;
    
    private string scanMemoryField;
    
    private string scanRegistryField;
    
    private string quickScanField;
    
    private string quickScanMemoryField;
    
    private string quickScanAutorunsField;
    
    private string quickScanPluginsField;
    
    private string scanCookiesField;
    
    private string shutdownAfterField;
    
    private string passwordPromptField;
    
    private string onlyAllowedActionsField;
    
    private string deepArchiveScanField;
    
    private string maxArchiveLevelField;
    
    private string maxArchiveSizeField;
    
    private string infectedAction1Field;
    
    private string infectedAction2Field;
    
    private string suspectAction1Field;
    
    private string suspectAction2Field;
    
    private string rootkitActionField;
    
    private string userDefinedExtensionsField;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public string ScanPaths {
        get {
            return this.scanPathsField;
        }
        set {
            this.scanPathsField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public string ExcludedPaths {
        get {
            return this.excludedPathsField;
        }
        set {
            this.excludedPathsField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public string ExcludedExtensions {
        get {
            return this.excludedExtensionsField;
        }
        set {
            this.excludedExtensionsField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string statisticsRefreshInterval {
        get {
            return this.statisticsRefreshIntervalField;
        }
        set {
            this.statisticsRefreshIntervalField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string scanSpeed {
        get {
            return this.scanSpeedField;
        }
        set {
            this.scanSpeedField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string lowPriority {
        get {
            return this.lowPriorityField;
        }
        set {
            this.lowPriorityField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string enableExclusions {
        get {
            return this.enableExclusionsField;
        }
        set {
            this.enableExclusionsField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string scanAdware {
        get {
            return this.scanAdwareField;
        }
        set {
            this.scanAdwareField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string scanSpyware {
        get {
            return this.scanSpywareField;
        }
        set {
            this.scanSpywareField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string scanApplications {
        get {
            return this.scanApplicationsField;
        }
        set {
            this.scanApplicationsField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string scanDialers {
        get {
            return this.scanDialersField;
        }
        set {
            this.scanDialersField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string scanKeyloggers {
        get {
            return this.scanKeyloggersField;
        }
        set {
            this.scanKeyloggersField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string scanFiles {
        get {
            return this.scanFilesField;
        }
        set {
            this.scanFilesField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string scanAllFiles {
        get {
            return this.scanAllFilesField;
        }
        set {
            this.scanAllFilesField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string scanProgramsOnly {
        get {
            return this.scanProgramsOnlyField;
        }
        set {
            this.scanProgramsOnlyField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string scanUserDefined {
        get {
            return this.scanUserDefinedField;
        }
        set {
            this.scanUserDefinedField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string scanPacked {
        get {
            return this.scanPackedField;
        }
        set {
            this.scanPackedField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string scanArchives {
        get {
            return this.scanArchivesField;
        }
        set {
            this.scanArchivesField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string useSmartScan {
        get {
            return this.useSmartScanField;
        }
        set {
            this.useSmartScanField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string scanEmails {
        get {
            return this.scanEmailsField;
        }
        set {
            this.scanEmailsField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string scanRootkits {
        get {
            return this.scanRootkitsField;
        }
        set {
            this.scanRootkitsField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string scanAllRootkits {
        get {
            return this.scanAllRootkitsField;
        }
        set {
            this.scanAllRootkitsField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string scanBoot {
        get {
            return this.scanBootField;
        }
        set {
            this.scanBootField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string scanMemory {
        get {
            return this.scanMemoryField;
        }
        set {
            this.scanMemoryField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string scanRegistry {
        get {
            return this.scanRegistryField;
        }
        set {
            this.scanRegistryField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string quickScan {
        get {
            return this.quickScanField;
        }
        set {
            this.quickScanField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string quickScanMemory {
        get {
            return this.quickScanMemoryField;
        }
        set {
            this.quickScanMemoryField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string quickScanAutoruns {
        get {
            return this.quickScanAutorunsField;
        }
        set {
            this.quickScanAutorunsField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string quickScanPlugins {
        get {
            return this.quickScanPluginsField;
        }
        set {
            this.quickScanPluginsField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string scanCookies {
        get {
            return this.scanCookiesField;
        }
        set {
            this.scanCookiesField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string shutdownAfter {
        get {
            return this.shutdownAfterField;
        }
        set {
            this.shutdownAfterField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string passwordPrompt {
        get {
            return this.passwordPromptField;
        }
        set {
            this.passwordPromptField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string onlyAllowedActions {
        get {
            return this.onlyAllowedActionsField;
        }
        set {
            this.onlyAllowedActionsField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string deepArchiveScan {
        get {
            return this.deepArchiveScanField;
        }
        set {
            this.deepArchiveScanField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string maxArchiveLevel {
        get {
            return this.maxArchiveLevelField;
        }
        set {
            this.maxArchiveLevelField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string maxArchiveSize {
        get {
            return this.maxArchiveSizeField;
        }
        set {
            this.maxArchiveSizeField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string infectedAction1 {
        get {
            return this.infectedAction1Field;
        }
        set {
            this.infectedAction1Field = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string infectedAction2 {
        get {
            return this.infectedAction2Field;
        }
        set {
            this.infectedAction2Field = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string suspectAction1 {
        get {
            return this.suspectAction1Field;
        }
        set {
            this.suspectAction1Field = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string suspectAction2 {
        get {
            return this.suspectAction2Field;
        }
        set {
            this.suspectAction2Field = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string rootkitAction {
        get {
            return this.rootkitActionField;
        }
        set {
            this.rootkitActionField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string userDefinedExtensions {
        get {
            return this.userDefinedExtensionsField;
        }
        set {
            this.userDefinedExtensionsField = value;
        }
    }
}
