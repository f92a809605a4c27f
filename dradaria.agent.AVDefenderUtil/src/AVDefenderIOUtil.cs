/*
 * Stores antivirus events as records in an XML file with the layout shown in the sample below, and
 * locates the agent's events and policy folders. CreateFileIfRequiredAndAddRecord appends one
 * record, GetRecords reads all records back as AVDefenderEvent objects, and DeleteRecords removes
 * records whose TimeInTicks text matches given IDs. These three share the static lockXMLFileIO
 * with singleton creation, so within the process their file work never overlaps. The record
 * methods, the profile lookup and ReadFileIntoString log errors through the caller's ILog and
 * return empty or false. GetFileStream rethrows once its retries run out, and the folder methods
 * catch nothing.
 */
using System;
using System.Collections;
using dradaria.agent.AVDefenderUtil;
using Newtonsoft.Json;
using System.IO;
using System.Xml;
using log4net;

namespace dradaria.agent.AVDefenderUtil
{
	/*
	 * 
	 * Sample XML Response File:
	 * 
	 * <?xml version="1.0" encoding="UTF-8"?>
		<BitDefenderEvents>
			<BitDefenderEventInfo>
				<TimeInTicks>634999305894100640</TimeInTicks>
				<EventType>syssched</EventType>
				<Name>AutoUpdate</Name>
				<EventMessage>Automatic update</EventMessage>
			</BitDefenderEventInfo>
		</BitDefenderEvents>
	 * */

	public class AVDefenderIOUtil
	{
		/// <summary>
		/// Element names of one record, used both when writing in AddCommonNodes and when reading
		/// in ProcessNodeForString; renaming one changes the file format, and fields stored under
		/// the old name are then skipped on read.
		/// </summary>
		private const string TIME_IN_TICKES = "TimeInTicks";
		private const string EVENT_TYPE = "EventType";
		private const string NAME = "Name";
		private const string EVENT_MESSAGE = "EventMessage";

        /// <summary>
        /// One static lock for singleton creation and for every record read, write and delete,
        /// whatever the file name, so a GetRecords call waiting on retries also holds up adds and
        /// deletes.
        /// </summary>
        private static object lockXMLFileIO = new Object();

		/// <summary>
		/// volatile so the unlocked null check in Instance sees a fully constructed object
		/// published by another thread.
		/// </summary>
		private static volatile AVDefenderIOUtil instance;                       //Thread Safe singleton
		private AVDefenderIOUtil() {}
		public static AVDefenderIOUtil Instance
		{
			get 
			{
				if (instance == null)
				{
					lock(lockXMLFileIO)
					{
						// The second check stops a thread that waited on the lock from creating
						// another instance after the first thread already did.
						if(instance == null)
						{
                            instance = new AVDefenderIOUtil();
						}
					}
				}
				return instance; 
			}
		}

        /// <summary>
        /// Builds the Tools\AVDefenderEvents folder under the grandparent of the app base directory
        /// and creates it if missing. Example: base C:\App\Tools\Bin\ gives grandparent C:\App and
        /// the result C:\App\Tools\AVDefenderEvents, with no trailing separator. A base directory
        /// fewer than two levels below the root makes Parent null and the call throw.
        /// </summary>
        public string AVDefenderEventsDirectory()
        {
            DirectoryInfo BinDirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            DirectoryInfo ToolsDirectory = BinDirectory.Parent;
            DirectoryInfo DravoVikDirectory = ToolsDirectory.Parent;
            string InstallPath = Path.Combine(DravoVikDirectory.FullName, "Tools\\AVDefenderEvents");
            bool CreateDir = Directory.Exists(InstallPath);

            if (!CreateDir)
            {
                Directory.CreateDirectory(InstallPath);
            }

            return Path.GetFullPath(InstallPath);

        }

        /// <summary>
        /// Same grandparent rule as AVDefenderEventsDirectory, but the suffix ends in a separator,
        /// so the returned path ends with a backslash, unlike the events folder.
        /// </summary>
        public string AVDefenderPoliciesDirectory()
        {
            DirectoryInfo BinDirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            DirectoryInfo ToolsDirectory = BinDirectory.Parent;
            DirectoryInfo DravoVikDirectory = ToolsDirectory.Parent;
            string InstallPath = Path.Combine(DravoVikDirectory.FullName, "Tools\\AVDefenderPolicies\\");
            bool CreateDir = Directory.Exists(InstallPath);

            if (!CreateDir)
            {
                Directory.CreateDirectory(InstallPath);
            }

            return Path.GetFullPath(InstallPath);
        }

        /// <summary>
        /// The AVDefenderAppliedPolicy folder under the same grandparent, created on demand and
        /// ending with a backslash like the policies folder.
        /// </summary>
        public string AVDefenderAppliedPolicy()
        {
            DirectoryInfo BinDirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            DirectoryInfo ToolsDirectory = BinDirectory.Parent;
            DirectoryInfo DravoVikDirectory = ToolsDirectory.Parent;
            string InstallPath = Path.Combine(DravoVikDirectory.FullName, "Tools\\AVDefenderAppliedPolicy\\");
            bool CreateDir = Directory.Exists(InstallPath);

            if (!CreateDir)
            {
                Directory.CreateDirectory(InstallPath);
            }

            return Path.GetFullPath(InstallPath);
        }

		/// <summary>
		/// Uses profileName as a GetFiles search pattern over the top level of directory only, and
		/// returns the full path just when exactly one file matches. No match, several matches from
		/// a wildcard pattern, or an exception all log an error and give an empty string.
		/// </summary>
		public  string GetDefaultAVDefenderProfile(string profileName, DirectoryInfo directory, ILog logger)
		{
            try
            {
                System.IO.FileInfo[] files = directory.GetFiles(profileName);

                if ( (files != null) && (files.Length == 1) )
                {
                    return files[0].FullName;
                }
                else
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.Error(" *** ERROR *** BitDefenderIOUtil:  Failed to get default AV Defender profile. " + profileName + " file was not found in agent bin folder.");
                    }
                }
            }
            catch ( Exception ex )
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** BitDefenderIOUtil:  Failed to get default AV Defender profile. Error: {0}", ex.Message);
                }
            }

            return string.Empty;

		}

		/// <summary>
		/// Writes a new file holding only an empty BitDefenderEvents root element, and does nothing
		/// if the file already exists; it is called while lockXMLFileIO is held.
		/// </summary>
		private void CreateEventFile(string IN_fileName, ILog logger)
		{
			if (!File.Exists(IN_fileName ))
			{
				try
				{
					// GetRecords and DeleteRecords take the root as doc.FirstChild, so no node may
					// come before this root element in the file.
					string RootElementName = "BitDefenderEvents";                  //RootNode is <BitDefenderEvents>
					System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
					doc.CreateXmlDeclaration("1.0","UTF-8","yes");
					System.Xml.XmlNode root = doc.CreateNode(System.Xml.XmlNodeType.Element,RootElementName,string.Empty);
					doc.AppendChild(root);
					doc.Save(IN_fileName);
				}
				catch(Exception Err)
				{ 
					if (logger.IsErrorEnabled)
					{
						logger.ErrorFormat(" *** ERROR *** BitDefenderIOUtil: create file failed. Error: {0}", Err.Message);
					}
				}
			}
		}

		/// <summary>
		/// For each ID, removes the first record whose TimeInTicks text equals it exactly,
		/// reloading and saving the file per ID so each removal is written before the next. Returns
		/// true only when every ID removed a record. An empty array returns true without touching
		/// the file, and an ID listed twice fails on its second pass unless two records share that
		/// value. Exceptions are logged and give false, but removals saved before the failure stay.
		/// </summary>
		public bool DeleteRecords(string fileName, string [] recordIDs, ILog logger)
		{
            lock (lockXMLFileIO)
            {
                try
                {
                    // The // prefix added below lets the BitDefenderEvents element sit at any
                    // depth in the path match.
                    string nodeToRemove = "BitDefenderEvents/BitDefenderEventInfo/TimeInTicks";
                    int deleteCount = 0;

                    for (int i = 0; i < recordIDs.Length; i++)
                    {
                        string record_to_delete = recordIDs[i].ToString();
                        string xPath = "//" + nodeToRemove;

                        XmlDocument doc = new XmlDocument();
                        doc.Load(fileName);

                        XmlNodeList list = doc.SelectNodes(xPath);
                        XmlNode nodeToRemoveObj = null;

                        if (list.Count != 0)
                        {
                            foreach (XmlNode cn in list)
                            {
                                if (cn.InnerText.Equals(record_to_delete.ToString()))
                                {
                                    nodeToRemoveObj = cn.ParentNode;
                                    break;
                                }
                            }
                        }

                        if (nodeToRemoveObj != null)
                        {
                            // Removal is from the document's first node, so the matched record
                            // must be its direct child; otherwise RemoveChild throws and the
                            // method returns false.
                            doc.FirstChild.RemoveChild(nodeToRemoveObj);
                            doc.Save(fileName);
                            deleteCount++;
                        }
                    }

                    if (deleteCount == recordIDs.Length)
                    {
                        Console.WriteLine("DeleteRecords IO Util: returning TRUE " + deleteCount + " " + recordIDs.Length);
                        return true;
                    }
                    else
                    {
                        Console.WriteLine("DeleteRecords IO Util: returning FALSE" + deleteCount + " " + recordIDs.Length);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat(" *** ERROR *** Failed to delete record. Error: {0}", ex.Message);
                    }
                }
            }
            return false;
		}

		/// <summary>
		/// Appends one BitDefenderEventInfo record at the end of the root, creating the file first
		/// if needed, then saves the whole document. The load, change and save all run under
		/// lockXMLFileIO, so concurrent adds in this process are not lost. Failures are logged, not
		/// thrown.
		/// </summary>
		public void CreateFileIfRequiredAndAddRecord(
			AVDefenderEvent info, string bitDefenderEventsInfoFileName, ILog logger)
		{
            lock (lockXMLFileIO)
            {
                try
                {
                    if (!File.Exists(bitDefenderEventsInfoFileName))
                    {
                        CreateEventFile(bitDefenderEventsInfoFileName, logger);
                    }

                    XmlDocument doc = new XmlDocument();
                    System.Xml.XmlNode root = null;

                    // Checked again because CreateEventFile logs instead of throwing; if the file
                    // is still absent, an in-memory document with its own root is built and saved
                    // in its place.
                    if (File.Exists(bitDefenderEventsInfoFileName))
                    {
                        doc.Load(bitDefenderEventsInfoFileName);
                        root = doc.FirstChild;
                    }
                    else
                    {
                        doc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
                        root = doc.CreateNode(System.Xml.XmlNodeType.Element, "BitDevenderEvent", string.Empty);
                        doc.AppendChild(root);
                    }

                    System.Xml.XmlNode child = doc.CreateNode(System.Xml.XmlNodeType.Element, "BitDefenderEventInfo", string.Empty);

                    root.AppendChild(child);

                    // The record is attached before its fields are added.
                    AddCommonNodes(doc, child, info, logger);

                    doc.Save(bitDefenderEventsInfoFileName);
                }
                catch (Exception Err)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat(" *** ERROR *** BitDefenderIOUtil:AddRecords failed. Error: {0}", Err.Message);
                    }
                }
            }
		}

		/// <summary>
		/// Appends TimeInTicks, EventType, Name and EventMessage elements in that order, each
		/// holding the field's ToString text. A null field throws on ToString; the catch logs it
		/// and returns, and the elements already appended stay in the record that the caller saves.
		/// </summary>
		private void AddCommonNodes(System.Xml.XmlDocument doc, System.Xml.XmlNode root, AVDefenderEvent info, ILog logger)
		{
			try
			{
				System.Xml.XmlElement timeInTicks = doc.CreateElement(TIME_IN_TICKES);
				timeInTicks.InnerText = info.TimeInTicks.ToString();
				root.AppendChild(timeInTicks);

				System.Xml.XmlElement eventType = doc.CreateElement(EVENT_TYPE);
				eventType.InnerText = info.EventType.ToString();
				root.AppendChild(eventType);

				System.Xml.XmlElement name = doc.CreateElement(NAME);
				name.InnerText = info.Name.ToString();
				root.AppendChild(name);

				System.Xml.XmlElement	eventMessage = doc.CreateElement(EVENT_MESSAGE);
				eventMessage.InnerText = info.EventMessage.ToString();
				root.AppendChild(eventMessage);
			}
			catch(Exception Err)
			{ 
				if (logger.IsErrorEnabled)
				{
					logger.ErrorFormat(" *** ERROR: Failed to add common nodes. Error: {0} ", Err.Message);
				}
			}
		}

		/// <summary>
		/// Turns each child node of the root into one AVDefenderEvent; a missing file gives an
		/// empty list. The open retries through GetFileStream. Any later error is logged and
		/// returns the records collected so far, and all of this runs while holding lockXMLFileIO.
		/// </summary>
		public ArrayList GetRecords(string bitDefenderEventsInfoFileName,  ILog logger)
		{
            lock (lockXMLFileIO)
            {   
                ArrayList records = new ArrayList();

                if (!File.Exists(bitDefenderEventsInfoFileName))
                {
                    return records;
                }
                else
                {
                    try
                    {
                        // 50 retries 100 ms apart: up to 51 open attempts and about 5 seconds of
                        // waiting before the open error reaches the catch below.
                        int attempts = 50;
                        int attemptWaitInMilliseconds = 100;
                        FileStream fs = GetFileStream(bitDefenderEventsInfoFileName, FileMode.Open, ref attempts, attemptWaitInMilliseconds, logger);

                        using (StreamReader sr = new StreamReader(fs))
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.Load(sr);

                            XmlNodeList nodeList = doc.FirstChild.ChildNodes;          // <-- gets us to the children of document Root
                            if (nodeList.Count != 0)
                            {
                                foreach (XmlNode cn in nodeList)
                                {
                                    AVDefenderEvent bitDefenderEvent = new AVDefenderEvent();
                                    XmlNodeList subnodeList = cn.ChildNodes;
                                    foreach (XmlNode cn1 in subnodeList)
                                    {
                                        ProcessNodeForString(bitDefenderEvent, cn1, logger);
                                    }

                                    records.Add(bitDefenderEvent);
                                }
                            }

                            fs.Close();
                            sr.Close();
                        }
                    }
                    catch (Exception Err)
                    {
                        if (logger.IsErrorEnabled)
                        {
                            logger.ErrorFormat(" *** ERROR *** GetRecords() Error: {0}", Err.Message);
                        }
                    }

                    return records;
                }
            }
		}

        /// <summary>
        /// Opens filePath. On any exception it sleeps attemptWaitInMilliseconds, decrements
        /// attempts and calls itself again. attempts is passed by ref, so the caller sees how many
        /// retries remain. When attempts is already 0 the exception is rethrown. Each retry adds a
        /// stack frame, so attempts bounds both the total wait and the recursion depth.
        /// </summary>
        public FileStream GetFileStream(string filePath, FileMode fileMode, ref int attempts, int attemptWaitInMilliseconds, ILog logger)
        {
            FileStream stream = null;
            try
            {
                // File.Open with only a mode asks for read/write access and no sharing, so any
                // other open handle on the file makes it fail and retry.
                stream = File.Open(filePath, fileMode);
            }
            catch (Exception ex)
            {
                if (attempts > 0)
                {
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat(" *** NOTE *** File is not accessible. Will wait for some time before reading the file. File: {0}", filePath);
                    }
                    System.Threading.Thread.Sleep(attemptWaitInMilliseconds);
                    attempts = attempts - 1;
                    stream = GetFileStream(filePath, fileMode, ref attempts, attemptWaitInMilliseconds, logger);
                }
                else
                {
                    throw ex;
                }
            }
            return stream;
        }

		/// <summary>
		/// Copies the element's text into the AVDefenderEvent field whose constant name matches,
		/// compared case-sensitively; any other element name is ignored, leaving that field at its
		/// default.
		/// </summary>
		private void ProcessNodeForString(AVDefenderEvent bitDefenderEvent, System.Xml.XmlNode cn, ILog logger)
		{
			try
			{
				if ( cn.Name.Equals(EVENT_MESSAGE) )
				{
					bitDefenderEvent.EventMessage = cn.InnerText;
				}
				else if ( cn.Name.Equals(EVENT_TYPE) )
				{
					bitDefenderEvent.EventType = cn.InnerText;
				}
				else if ( cn.Name.Equals(TIME_IN_TICKES) )
				{
					bitDefenderEvent.TimeInTicks = cn.InnerText;
				}
				else if ( cn.Name.Equals(NAME) )
				{
					bitDefenderEvent.Name = cn.InnerText;
				}
			}
			catch(Exception Err)
			{ 
				if (logger.IsErrorEnabled)
				{
					logger.ErrorFormat(" *** ERROR: Failed to process node for string. Error: {0} ", Err.Message);
				}
			}
		}

		/// <summary>
		/// Returns the whole file as text, or an empty string after logging an error, so a failed
		/// read and an empty file look the same to callers.
		/// </summary>
		public string ReadFileIntoString(string fileName, ILog logger)
		{
			try
			{
				string result = string.Empty;
				using (StreamReader sr = new StreamReader(fileName))
				{
					result = sr.ReadToEnd();
					sr.Close();
				}
				return result;
			}
			catch(Exception Err)
			{
				if (logger.IsErrorEnabled)
				{
					logger.ErrorFormat(" *** ERROR *** Failed to read file into string. Error: {0}", Err.Message);
				}
			}
			return string.Empty;
		}
	}
}
