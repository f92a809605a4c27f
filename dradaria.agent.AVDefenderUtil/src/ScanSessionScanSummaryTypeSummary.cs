/*
 * XML-serializable row of a scan summary: the type attribute names what the row covers, and
 * scanned, infected, suspicious and disinfected carry its counts as raw attribute text.
 */
using System.Xml.Serialization;

/// <remarks/>
[System.SerializableAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
public partial class ScanSessionScanSummaryTypeSummary {
    
    /// <summary>
    /// Fields start as null, and XmlSerializer leaves an absent attribute that way. Callers parsing
    /// the counts must therefore handle null as well as text that is not a number.
    /// </summary>
    private string typeField;
    
    private string scannedField;
    
    private string infectedField;
    
    private string suspiciousField;
    
    private string disinfectedField;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string type {
        get {
            return this.typeField;
        }
        set {
            this.typeField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string scanned {
        get {
            return this.scannedField;
        }
        set {
            this.scannedField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string infected {
        get {
            return this.infectedField;
        }
        set {
            this.infectedField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string suspicious {
        get {
            return this.suspiciousField;
        }
        set {
            this.suspiciousField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string disinfected {
        get {
            return this.disinfectedField;
        }
        set {
            this.disinfectedField = value;
        }
    }
}
