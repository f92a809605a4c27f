/*
 * Holds downloader settings in one shared object. A private constructor calls Load, and the static
 * initialiser builds the only instance through it. The property setters call Save after changing a
 * value, but writing the public field does not call Save.
 */
using System;
using dradaria.agent.framework.Configuration;

namespace dradaria.agent.framework.Communication
{
    [ConfigurationFileAttribute("DownloaderConfig.xml", "../config")]
    public class DownloaderConfig : ConfigurationFile
    {
        /// <summary>
        /// Built once, when the class is first used. Instance always returns this same object.
        /// </summary>
        private static readonly DownloaderConfig instance = new DownloaderConfig();
        
        [ConfigurationItem]
        private bool deleteAV1Protection = false;

        [ConfigurationItem]
        private bool deleteGenericFiles = false;


        /// <summary>
        /// Writing this public field directly never calls Save.
        /// </summary>
        [ConfigurationItem]
        public bool IsGenericFilesCatalogDownloadFailed = false;



        public static DownloaderConfig Instance
        {
            get
            {
                return instance;
            }
        }

        [ConfigurationItem]
        private DateTime? skipProbesUntil = null;

        [ConfigurationItem]
        private DateTime? endpointPrioritizeDateTime = null;

        /// <summary>
        /// The field initialisers have already set false and null by the time Load runs.
        /// </summary>
        private DownloaderConfig()
        {
            Load();
        }

        public bool DeleteAV1Protection
        {
            get { return deleteAV1Protection; }
            set
            {
                if (value != deleteAV1Protection)
                {
                    deleteAV1Protection = value;
                    Save();
                }
            }
        }

        public bool DeleteGenericFiles
        {
            get { return deleteGenericFiles; }
            set
            {
                if (value != deleteGenericFiles)
                {
                    deleteGenericFiles = value;
                    Save();
                }
            }
        }

        public DateTime? SkipProbesUntil
        {
            get { return skipProbesUntil; }
            set
            {
                // Uses the lifted comparison for DateTime?: assigning null over null, or the same
                // date, skips Save, while null to a date or a date to null saves.
                if (value != skipProbesUntil)
                {
                    skipProbesUntil = value;
                    Save();
                }
            }
        }

        public DateTime? EndpointPrioritizeDateTime
        {
            get { return endpointPrioritizeDateTime; }
            set
            {
                // There is no change check here, so assigning the current value again still saves.
                endpointPrioritizeDateTime = value;
                Save();
            }
        }
    }

}
