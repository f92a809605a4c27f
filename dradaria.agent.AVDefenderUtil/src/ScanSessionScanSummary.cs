/*
 * XML-serializable summary of one scan session: repeated TypeSummary child elements plus
 * scannedArchives, scannedPacked and duration attributes. Every attribute is kept as a string, so
 * its text passes through unparsed and any conversion to numbers or times is left to whoever reads
 * these properties.
 */
using System.Xml.Serialization;

/// <remarks/>
[System.SerializableAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
public partial class ScanSessionScanSummary {
    
    /// <summary>
    /// Holds the unqualified TypeSummary child elements in document order, one entry for each
    /// element.
    /// </summary>
    private ScanSessionScanSummaryTypeSummary[] typeSummaryField;
    
    private string scannedArchivesField;
    
    private string scannedPackedField;
    
    /// <summary>
    /// Taken verbatim from the duration attribute; no unit or format is applied here.
    /// </summary>
    private string durationField;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute("TypeSummary", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public ScanSessionScanSummaryTypeSummary[] TypeSummary {
        get {
            return this.typeSummaryField;
        }
        set {
            this.typeSummaryField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string scannedArchives {
        get {
            return this.scannedArchivesField;
        }
        set {
            this.scannedArchivesField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string scannedPacked {
        get {
            return this.scannedPackedField;
        }
        set {
            this.scannedPackedField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string duration {
        get {
            return this.durationField;
        }
        set {
            this.durationField = value;
        }
    }
}
