/*
 * Holds one update request read from a deserialized hashtable. It carries the source and
 * destination folders, the files to copy between them and the services to restart around the copy.
 * The constructor reads each entry by the names in Keys, and Validate decides whether Worker acts
 * on it.
 */
using System;
using System.Collections;
using log4net;

namespace dradaria.agent.UpdateClient
{
	public class UpdateInfo
	{
		private String sourceDirectory;
		private String destDirectory;
		private String[] fileArray;
		private String[] restartServiceArray;
		private String xmlFile = "";

		//define variable for service logging
		private static readonly ILog Logger = LogManager.GetLogger(typeof(UpdateInfo));

		/// <summary>
		/// A missing key leaves the property null. A value of the wrong type throws
		/// InvalidCastException, which Worker.update catches.
		/// </summary>
		public UpdateInfo(Hashtable info, string XmlFile)
		{
			this.xmlFile = XmlFile;

			this.SourceDirectory = (string) info[Keys.UPGRADE_SOURCEDIRECTORY];
			this.DestDirectory = (string) info[Keys.UPGRADE_DESTDIRECTORY];

			if (info[Keys.UPGRADE_FILELIST] != null)
			{
				this.FileArray = (string[]) info[Keys.UPGRADE_FILELIST];
			} 
			else
			{
				this.FileArray = null;
			}

			if (info[Keys.UPGRADE_RESTARTSERVICELIST] != null)
			{
				this.RestartServiceArray = (string[]) info[Keys.UPGRADE_RESTARTSERVICELIST];
			} 
			else
			{
				this.RestartServiceArray = null;
			}
		}

		public string SourceDirectory
		{
			get { return sourceDirectory; }
			set { sourceDirectory = value; }
		}

		public string DestDirectory
		{
			get { return destDirectory; }
			set { destDirectory = value; }
		}

		public string[] FileArray
		{
			get { return fileArray; }
			set { fileArray = value; }
		}

		public string[] RestartServiceArray
		{
			get { return restartServiceArray; }
			set { restartServiceArray = value; }
		}

		/// <summary>
		/// Requires both directories and a non-empty file list. The restart list may be null, in
		/// which case the stop and start steps do nothing. The XML path appears only in the error
		/// logs.
		/// </summary>
		public bool Validate()
		{
			if (this.SourceDirectory == null)
			{
				if (Logger.IsErrorEnabled) Logger.Error("Invalid source directory in xml file: "+ this.xmlFile);
				return false;
			}

			if (this.DestDirectory == null)
			{
				if (Logger.IsErrorEnabled) Logger.Error("Invalid destination directory in xml file: "+ this.xmlFile);
				return false;
			}

			if (this.FileArray == null || this.FileArray.Length == 0)
			{
				if (Logger.IsErrorEnabled) Logger.Error("Invalid file list in xml file: "+ this.xmlFile);
				return false;
			}

			return true;
		}
	}
}
