/*
 * Builds a patch description from a Windows Update API IUpdate, compares two descriptions field by
 * field, and saves or loads them as XML files. The IUpdate constructor copies scalar values, turns
 * category and list data into strings through WindowsUpdate.Utilities, and builds an indexed list
 * of download URLs. One static XmlSerializer is used by both SerializeToFile and
 * DeserializeFromFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Globalization;

namespace dradaria.agent.framework.PatchManagement.Objects
{
    [Serializable]
    public class PatchMetadata : Metadata
    {
        /// <summary>
        /// Built once and shared, because creating an XmlSerializer for a type is costly.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(PatchMetadata));
        
        private string _description;
        private string _severity;
        /// <summary>
        /// Kept as a string made by ConvertDateTimeToString, not as a DateTime, so it is compared
        /// as text in Equals.
        /// </summary>
        private string _creationDate;
        private string _classification;
        private string _classificationGuid;
        private string _infoUrls;
        private string _eula;
        private string _product;
        private string _productGuid;
        private string _restartBehaviour;
        private string _supersedingUpdates;
        private string _languagesSupported;

        /// <summary>
        /// Stays false unless the IUpdate constructor or deserialization sets it.
        /// </summary>
        private bool _uninstallSupported = false;
        private bool _deadlineSupported = false;
        private bool _removable = false;
        private bool _mayRequestUserInput = false;
        private bool _exclusiveInstall = false;

        /// <summary>
        /// Neither InstalledDate nor ReleaseDate is set by the IUpdate constructor, so there they
        /// remain null and default(DateTime).
        /// </summary>
        private DateTime? _installedDate = null;
        private DateTime _releaseDate;

        [XmlElement("Description")]
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        [XmlElement("Severity")]
        public string Severity
        {
            get { return _severity; }
            set { _severity = value; }
        }

        [XmlElement("CreationDate")]
        public string CreationDate
        {
            get { return _creationDate; }
            set { _creationDate = value; }
        }

        [XmlElement("Classification")]
        public string Classification
        {
            get { return _classification; }
            set { _classification = value; }
        }

        [XmlElement("ClassificationGuid")]
        public string ClassificationGuid
        {
            get { return _classificationGuid; }
            set { _classificationGuid = value; }
        }

        [XmlElement("InfoUrls")]
        public string InfoUrls
        {
            get { return _infoUrls; }
            set { _infoUrls = value; }
        }

        [XmlElement("UninstallSupported")]
        public bool UninstallSupported
        {
            get { return _uninstallSupported; }
            set { _uninstallSupported = value; }
        }

        [XmlElement("Eula")]
        public string Eula
        {
            get { return _eula; }
            set { _eula = value; }
        }

        [XmlElement("DeadlineSupported")]
        public bool DeadlineSupported
        {
            get { return _deadlineSupported; }
            set { _deadlineSupported = value; }
        }

        [XmlElement("Product")]
        public string Product
        {
            get { return _product; }
            set { _product = value; }
        }

        [XmlElement("ProductGuid")]
        public string ProductGuid
        {
            get { return _productGuid; }
            set { _productGuid = value; }
        }

        [XmlElement("Removable")]
        public bool Removable
        {
            get { return _removable; }
            set { _removable = value; }
        }

        [XmlElement("RestartBehaviour")]
        public string RestartBehaviour
        {
            get { return _restartBehaviour; }
            set { _restartBehaviour = value; }
        }

        [XmlElement("MayRequestUserInput")]
        public bool MayRequestUserInput
        {
            get { return _mayRequestUserInput; }
            set { _mayRequestUserInput = value; }
        }

        [XmlElement("ExclusiveInstall")]
        public bool ExclusiveInstall
        {
            get { return _exclusiveInstall; }
            set { _exclusiveInstall = value; }
        }

        [XmlElement("SupersedingUpdates")]
        public string SupersedingUpdates
        {
            get { return _supersedingUpdates; }
            set { _supersedingUpdates = value; }
        }

        [XmlElement("LanguagesSupported")]
        public string LanguagesSupported
        {
            get { return _languagesSupported; }
            set { _languagesSupported = value; }
        }

        public DateTime? InstalledDate
        {
            get { return _installedDate; }
            set { _installedDate = value; }
        }

        public DateTime ReleaseDate
        {
            get { return _releaseDate; }
            set { _releaseDate = value; }
        }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create instances when it
        /// deserializes.
        /// </summary>
        public PatchMetadata()
        {
        }

        /// <summary>
        /// Fills the fields inherited from Metadata (_guid, _title, _revision, _kbId,
        /// _sizeNeededInBytes, _isInstalled, _type) as well as this class's own fields.
        /// </summary>
        public PatchMetadata(WUApiLib.IUpdate update)
        {
            this._guid = update.Identity.UpdateID;
            this._title = update.Title;

            // Invariant culture keeps the number free of locale grouping. For example, 1048576 is
            // stored as "1048576" under any culture.
            this._sizeNeededInBytes = update.MaxDownloadSize.ToString(CultureInfo.InvariantCulture);
            
            this._description = update.Description;

            this._classification = WindowsUpdate.Utilities.GetClassification(update.Categories);
            this._classificationGuid = WindowsUpdate.Utilities.GetClassificationGuid(update.Categories);

            this._revision = update.Identity.RevisionNumber.ToString(CultureInfo.InvariantCulture);
            this._infoUrls = WindowsUpdate.Utilities.MakeString(update.MoreInfoUrls);
            this._kbId = WindowsUpdate.Utilities.MakeString(update.KBArticleIDs);
            this._eula = update.EulaText;
            this._deadlineSupported = WindowsUpdate.Utilities.Deadline(update.Deadline);
            this._product = WindowsUpdate.Utilities.GetProduct(update.Categories);
            this._productGuid = WindowsUpdate.Utilities.GetProductGuid(update.Categories);

            this._restartBehaviour = WindowsUpdate.Utilities.GetRebootBehaviour(update.InstallationBehavior);
            this._mayRequestUserInput = update.InstallationBehavior.CanRequestUserInput;
            this._exclusiveInstall = update.InstallationBehavior.Impact == WUApiLib.InstallationImpact.iiRequiresExclusiveHandling;

            this._languagesSupported = WindowsUpdate.Utilities.MakeString(update.Languages);
            this._isInstalled = update.IsInstalled;
            // Converting the enum gives its member name as text, for example "utDriver".
            this._type = Convert.ToString(update.Type);
            this._supersedingUpdates = WindowsUpdate.Utilities.MakeString(update.SupersededUpdateIDs);

            WindowsUpdate.Utilities objHelper = new WindowsUpdate.Utilities(); 
            this._creationDate = objHelper.ConvertDateTimeToString(update.LastDeploymentChangeTime, true);
            
            this._severity = update.MsrcSeverity;
            // A null or empty severity becomes "Unspecified", so the stored value is never empty.
            if (string.IsNullOrEmpty(this._severity))
            {
                this._severity = "Unspecified";
            }

            // Both uninstall flags come from one check: whether the update has any uninstallation
            // notes.
            bool canUninstall = (string.IsNullOrEmpty(update.UninstallationNotes) == false);
            this._uninstallSupported = canUninstall;
            this._removable = canUninstall;

            // setup the download urls: drivers carry their own download contents, other updates use their bundled updates
            if (update.Type == WUApiLib.UpdateType.utDriver)
            {
                int index = 0;
                WUApiLib.IUpdateDownloadContentCollection downloadContentCollection = update.DownloadContents;

                for (int item = 0; item < downloadContentCollection.Count; item++)
                {
                    // The list is created lazily, so if there is no download content it stays null
                    // and is not an empty list.
                    if (this._indexedFileInfo == null)
                    {
                        this._indexedFileInfo = new System.Collections.Generic.List<IndexedFileInfo>();
                    }

                    WUApiLib.IUpdateDownloadContent downloadContent = downloadContentCollection[item];

                    IndexedFileInfo indexedFileInfo = new IndexedFileInfo
                        {
                            Index = (++index),
                            DownloadUrl = downloadContent.DownloadUrl                            
                        };

                    this._indexedFileInfo.Add(indexedFileInfo);
                }
            }
            else
            {
                int index = 0;

                WUApiLib.UpdateCollection bundles = update.BundledUpdates;
                for (int x = 0; x < bundles.Count; ++x)
                {
                    if (this._indexedFileInfo == null)
                    {
                        this._indexedFileInfo = new List<IndexedFileInfo>();
                    }

                    WUApiLib.IUpdateDownloadContentCollection downloadContentCollection = bundles[x].DownloadContents;                    
                    IndexedFileInfo indexedFileInfo = new IndexedFileInfo
                        {
                            Index = (++index),
                            DownloadUrl = (downloadContentCollection.Count > 0 ?  downloadContentCollection[0].DownloadUrl : string.Empty)                            
                        };

                    this._indexedFileInfo.Add(indexedFileInfo);                                            
                }
            }
        }

        /// <summary>
        /// Compares Guid, Title, Kbid and a fixed set of descriptive fields with ordinal,
        /// case-sensitive string comparison. Two null strings count as equal. Classification,
        /// Product, Eula, DeadlineSupported and the dates are not compared. This is an overload,
        /// not an override, so calls through Equals(object) do not reach it.
        /// </summary>
        public bool Equals(PatchMetadata pm)
        {
            if (pm == null)
            {
                return false;
            }

            if (string.CompareOrdinal(Guid, pm.Guid) != 0)
            {
                return false;
            }

            if (string.CompareOrdinal(Title, pm.Title) != 0)
            {
                return false;
            }

            if (string.CompareOrdinal(Kbid, pm.Kbid) != 0)
            {
                return false;
            }

            if (string.CompareOrdinal(Description, pm.Description) != 0)
            {
                return false;
            }

            if (string.CompareOrdinal(Severity, pm.Severity) != 0)
            {
                return false;
            }

            if (string.CompareOrdinal(CreationDate, pm.CreationDate) != 0)
            {
                return false;
            }

            if (string.CompareOrdinal(ClassificationGuid, pm.ClassificationGuid) != 0)
            {
                return false;
            }

            if (string.CompareOrdinal(InfoUrls, pm.InfoUrls) != 0)
            {
                return false;
            }

            if (UninstallSupported != pm.UninstallSupported)
            {
                return false;
            }

            if (string.CompareOrdinal(ProductGuid, pm.ProductGuid) != 0)
            {
                return false;
            }

            if (Removable != pm.Removable)
            {
                return false;
            }

            if (string.CompareOrdinal(RestartBehaviour, pm.RestartBehaviour) != 0)
            {
                return false;
            }

            if (MayRequestUserInput != pm.MayRequestUserInput)
            {
                return false;
            }

            if (ExclusiveInstall != pm.ExclusiveInstall)
            {
                return false;
            }

            if (string.CompareOrdinal(SupersedingUpdates, pm.SupersedingUpdates) != 0)
            {
                return false;
            }

            if (string.CompareOrdinal(LanguagesSupported, pm.LanguagesSupported) != 0)
            {
                return false;
            }

            return true;
        }

        public override string ToString()
        {
            return string.Format("{0} : {1}", _guid, _title);
        }

        /// <summary>
        /// File.CreateText creates the file or truncates an existing one and writes UTF-8. The
        /// using block disposes the writer even if Serialize throws.
        /// </summary>
        public static void SerializeToFile(string file, PatchMetadata data)
        {
            using (TextWriter tw = File.CreateText(file))
            {
                Serializer.Serialize(tw, data);
                tw.Flush();
                tw.Close();
            }
        }

        /// <summary>
        /// Throws if the file is missing or its XML does not match PatchMetadata. When it does not
        /// throw, it returns the deserialized instance.
        /// </summary>
        public static PatchMetadata DeserializeFromFile(string file)
        {
            PatchMetadata objReturn = null; 
            using (TextReader tr = new StreamReader(file))
            {
                objReturn = (PatchMetadata)PatchMetadata.Serializer.Deserialize(tr);
                tr.Close();
            }
            return objReturn;
        }
    }
}
