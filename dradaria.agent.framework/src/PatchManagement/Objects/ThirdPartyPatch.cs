/*
 * Builds one patch record from the attributes of an XML element plus a vendor name, and exposes it
 * as PatchMetadata and ProductMetadata. The constructor reads every field and parses the booleans,
 * versions and dates. From those values it derives a display name with an architecture suffix,
 * works out whether the patch is installed by comparing versions, and precomputes a delimited
 * summary string. Installer URLs, filenames and sizes arrive as comma-separated lists, which
 * GetPatchMetadata pairs by position into numbered file entries and a summed size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace dradaria.agent.framework.PatchManagement.Objects
{
    public class ThirdPartyPatch
    {
        private readonly string _name;
        private readonly string _displayName;
        private readonly string _vendorGuid;
        private readonly string _vendorName;
        private readonly string _productName;
        private readonly string _productGuid;
        private string _title;
        private readonly string _installerGuid;
        private readonly string _installerPlatform;
        private readonly string _installerUrl;
        private readonly string _installerFilename;
        private readonly string _installerSize;
        private readonly string _installedVersion;
        private readonly string _latestVersion;
        private string _mergedStringsForDto;

        private readonly string _description;
        private readonly string _infoUrl;
        private readonly string _eula;
        private readonly string _superseding;
        private readonly bool _rebootRequired;
        private readonly bool _removeable;
        private readonly bool _exclusiveInstall;
        private readonly bool _isInstalled;
        private readonly DateTime? _installedDate;
        private DateTime _releaseDate;

        /// <summary>
        /// Every attribute read here must exist: the indexer returns null for a missing name, so
        /// reading InnerText then throws NullReferenceException. The three flags must be "true" or
        /// "false" in any letter case, or Convert.ToBoolean throws FormatException.
        /// </summary>
        public ThirdPartyPatch(XmlAttributeCollection col, string vendorName)
        {
            _vendorName = vendorName;
            _vendorGuid = col["Vendor"].InnerText;
            _productName = col["Product_Name"].InnerText;
            _productGuid = col["Product_GUID"].InnerText;
            _name = col["Name"].InnerText;
            _title = col["Title"].InnerText;
            _description = col["Description"].InnerText;
            _installedVersion = col["InstalledVersion"].InnerText;
            _latestVersion = col["LatestVersion"].InnerText;
            _eula = col["EULA"].InnerText;
            _infoUrl = col["InfoURL"].InnerText;
            _rebootRequired = Convert.ToBoolean(col["RestartBehaviour"].InnerText);
            _removeable = Convert.ToBoolean(col["Removeable"].InnerText);
            _exclusiveInstall = Convert.ToBoolean(col["MustBeInstalledExclusively"].InnerText);
            _installerGuid = col["installer"].InnerText;
            _installerUrl = col["installer_url"].InnerText;
            _installerFilename = col["installer_filename"].InnerText;
            _installerSize = col["installer_size"].InnerText;
            _installerPlatform = col["installer_platform"].InnerText;
            // An unparsable install date stays null, while a release date that cannot be parsed
            // falls back to the current time.
            _installedDate= ConvertToInstalledDate(col["DateInstalled"].InnerText);
            _releaseDate = ConvertToReleasedDate(col["DateReleased"].InnerText);
            _superseding = col["superseding"].InnerText;

            // Example: Name "Tool" with platform "64" gives "Tool (x64)", "32" gives "Tool (x86)",
            // and any other value, including empty, leaves "Tool".
            switch (_installerPlatform)
            {
                case "32":
                    _displayName = _name + " (x86)";
                    break;
                case "64":
                    _displayName = _name + " (x64)";
                    break;
                default:
                    _displayName = _name;
                    break;
            }


            
            // Version.Parse throws unless the text has two to four numeric parts. The comparison
            // is numeric by component, so installed "1.2.3" is below latest "1.2.10" and the patch
            // counts as not installed. An unset component counts as lower, so "1.2" is below
            // "1.2.0".
            Version installed = Version.Parse(_installedVersion);
            Version latest = Version.Parse(_latestVersion);
            _isInstalled = installed >= latest;

            // Must run last, because the summary reads _displayName and _isInstalled.
            MergeStrings();
        }

        public PatchMetadata GetPatchMetadata()
        {
            // Title uses the same format as the Title property. InstalledDate is passed only when
            // the versions show the patch as installed. CreationDate renders the release date with
            // a literal " +0000" appended, e.g. "2013-10-30 00:44:00.000 +0000".
            PatchMetadata pd = new PatchMetadata
            {
                Title = string.Format("{0} {1}", _displayName, _latestVersion),
                IsInstalled = _isInstalled,
                Guid = _installerGuid,
                Product = _productName,
                ProductGuid = _productGuid,
                ThirdPartyName = _name,
                Description = _description,
                InfoUrls = _infoUrl,
                UninstallSupported = _removeable,
                Eula = _eula,
                ExclusiveInstall = _exclusiveInstall,
                RestartBehaviour = _rebootRequired ? "Always Requires Reboot" : "Never Reboots",
                Classification = Managers.Mngr.ThirdParty,
                ClassificationGuid = Managers.Mngr.ThirdPartyClassificationUuid,
                Severity = "Unspecified",
                LanguagesSupported = "en",
                IsThirdParty = true,
                Removable = true,
                InstalledDate = _isInstalled ? _installedDate : null,
                CreationDate = _releaseDate.ToString("yyyy-MM-dd HH:mm:ss.fff") + " +0000",
                ReleaseDate = _releaseDate,
                SupersedingUpdates = _superseding
            };

            // URL and filename lists are paired by position. An empty string still splits into one
            // empty entry.
            string [] urlStr = _installerUrl.Split(',');
            string[] fileNameStr = _installerFilename.Split(',');
            if (urlStr.Length > 0)
            {
                pd.IndexedFileInfo = new List<IndexedFileInfo>();
                // Index is 1-based. Example: URLs "a,b" with filenames "f1" give (1, a, f1) and
                // (2, b, no filename).
                for (int i = 0; i < urlStr.Length; i++)
                {
                    IndexedFileInfo fi = new IndexedFileInfo
                                             {
                                                 Index = i + 1,
                                                 DownloadUrl = urlStr[i]
                                             };
                    // URLs beyond the end of the filename list get no Filename.
                    if (i < fileNameStr.Length)
                    {
                        fi.Filename = fileNameStr[i];
                    }

                    pd.IndexedFileInfo.Add(fi);
                }

                // Sizes are summed on their own, whatever the URL count. A piece that is not an
                // integer, or that is too large for Int32, is skipped by the empty catch. Example:
                // "100,abc,250" gives 350.
                string[] sizeStr = _installerSize.Split(',');
                int totalSize = 0;
                foreach (string str in sizeStr)
                {
                    try
                    {
                        int size = Int32.Parse(str);
                        totalSize += size;
                    }
                    catch (Exception)
                    {

                    }
                }
                // Uses the invariant culture, so the number is written as plain digits with no
                // culture-specific formatting.
                pd.SizeNeededInBytes = totalSize.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                pd.SizeNeededInBytes = "0";
            }
            
            return pd;
        }

        public ProductMetadata GetProductMetadata()
        {
            // Builds a two-level chain with the product under its vendor; the vendor's null Parent
            // ends the chain.
            ProductMetadata pd = new ProductMetadata
                                     {
                                         Id = _productGuid,
                                         Name = _productName,
                                         Parent = new ProductMetadata
                                                      {
                                                          Id = _vendorGuid,
                                                          Name = _vendorName,
                                                          Parent = null,
                                                      },
                                     };


            return pd;
        }

        public string PatchGuid
        {
            get { return _installerGuid; }
        }

        public string Title
        {
            get { return string.Format("{0} {1}", _displayName, _latestVersion); }
        }

        public string Name
        {
            get { return _name; }
        }

        public string InstalledVersion
        {
            get { return _installedVersion; }
        }

        public string LatestVersion
        {
            get { return _latestVersion; }
        }

        /// <summary>
        /// Fixed at construction and not rebuilt later.
        /// </summary>
        public string MergedStringsForDto
        {
            get
            {
                return _mergedStringsForDto;
            }
        }
        public DateTime? InstalledDate
        {
            get { return _installedDate; }
        }

        public DateTime ReleaseDate
        {
            get { return _releaseDate; }
        }

        #region Private Methods
        /// <summary>
        /// Example: guid "G", display "Tool (x64)" and latest "2.0" give "G&lt;*&gt;Tool (x64)
        /// 2.0&lt;*&gt;&lt;*&gt;Installed".
        /// </summary>
        private void MergeStrings()
        {
            _mergedStringsForDto = _installerGuid;
            _mergedStringsForDto += string.Format("<*>{0} {1}", _displayName, _latestVersion);
            _mergedStringsForDto += string.Format("<*><*>{0}", _isInstalled ? "Installed" : "Not Installed");
        }

        /// <summary>
        /// Never yields null, so ReleaseDate always has a value even when the text does not parse.
        /// </summary>
        private DateTime ConvertToReleasedDate(string date)
        {
            DateTime? result = StringToDate(date);
            if(!result.HasValue)
            {
                result = DateTime.Now;
            }
            return result.Value;
        }

        private DateTime? ConvertToInstalledDate(string date)
        {
            return StringToDate(date);
        }
        #endregion

        /// <summary>
        /// Accepts only "date time" separated by exactly one space, with a dash-separated date and
        /// a time of hours and minutes only. Seconds are set to zero and the kind is Local.
        /// </summary>
        private DateTime? StringToDate(string str)
        {
            string[] arr = str.Split(' ');
            // Example: "2013-10-30 00:44" passes, but "2013-10-30T00:44" and text with an extra
            // space return null.
            if(arr.Length != 2)
            {
                return null;
            }

            //2013-10-30
            string dateStr = arr[0];
            string[] d = dateStr.Split('-');
            if(d.Length != 3)
            {
                return null;
            }

            //00:44
            string timeStr = arr[1];
            string[] t = timeStr.Split(':');
            // "00:44:12" has three parts and is rejected, so values that include seconds return
            // null.
            if(t.Length != 2)
            {
                return null;
            }

            // Non-numeric parts make Int32.Parse throw, and out-of-range values such as month 13
            // make the DateTime constructor throw. Both are swallowed and give null.
            try
            {
                int year = Int32.Parse(d[0]);
                int month = Int32.Parse(d[1]);
                int day = Int32.Parse(d[2]);
                int hour = Int32.Parse(t[0]);
                int min = Int32.Parse(t[1]);

                return new DateTime(year, month, day, hour, min, 0, DateTimeKind.Local);
            }
            catch (Exception)
            {
                
            }

            return null;
        }
    }

}
