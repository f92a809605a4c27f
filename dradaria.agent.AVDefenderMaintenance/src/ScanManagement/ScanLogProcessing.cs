/*
 * Reads an XML scan log and reduces it to totals returned as a ShortSummary, optionally rendering
 * the same data as an HTML report written to the temp folder. GetScanResults does all the work. It
 * loads the XML with DTD processing off, walks fixed element paths to collect settings, summary
 * counters and issue items, and sums the per-type counters. Only when HTML is requested does it
 * assemble a page from the small Build helpers, which just wrap strings in tags. TypeSummary and
 * BDIssue hold parsed elements in between, and ShortSummary is what callers get back.
 */
using dradaria.agent.framework.util;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace dradaria.agent.AVDefenderMaintenance.ScanManagement
{
	public class ScanLogProcessor : IDisposable
	{
		/// <summary>
		/// Holds no resources in the shown code; Dispose only suppresses finalization so the type
		/// can be used in a using block.
		/// </summary>
		public void Dispose()
		{
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Treats duration as milliseconds and truncates it to whole seconds: 3723500 becomes 3723
		/// s, giving "1:2:3". Parts are not zero-padded. Because only Hours, Minutes and Seconds
		/// are read, whole days drop out, so 90000 s shows as "1:0:0".
		/// </summary>
		private string FormatDuration(long duration)
		{
			/* HH:MM:SS */
			TimeSpan dSpan = new TimeSpan(0, 0, (int)(duration / 1000L));
			return string.Format("{0}:{1}:{2}", dSpan.Hours.ToString(), dSpan.Minutes.ToString(), dSpan.Seconds.ToString());
		}

		/// <summary>
		/// Wraps the text in &lt;br&gt;...&lt;/br&gt; and, when insertParag is set, appends an
		/// empty paragraph as spacing.
		/// </summary>
		private string BuildLine(string Input, bool insertParag)
		{
			return string.Format("<br>{0}</br>{1}", Input, (insertParag ? "<p></p>" : string.Empty));
		}

		/// <summary>
		/// Same as BuildLine, but with the text indented by CountIndentSpace non-breaking spaces.
		/// </summary>
		private string BuildLineTabed(string Input, bool insertParag, int CountIndentSpace)
		{
			StringBuilder sB = new StringBuilder();
			sB.Append("<br>");
			// Produces CountIndentSpace non-breaking spaces; 5 gives five "&nbsp;" so the indent
			// is kept in HTML.
			sB.Append(" ".PadLeft(CountIndentSpace).Replace(" ", "&nbsp;"));
			sB.Append(Input);
			sB.Append("</br>");
			sB.Append(insertParag ? "<p></p>" : string.Empty);
			return sB.ToString();
		}

		/// <summary>
		/// Puts the label in strong and the value right after it on the same line.
		/// </summary>
		private string BuildLineWithBold(string InputToBeBold, string input, bool insertParag)
		{
			return string.Format("<br><strong>{0}</strong>{1}</br>{2}", InputToBeBold, input, (insertParag ? "<p></p>" : string.Empty));
		}

		private string BuildH1(string Input, bool insertParag)
		{
			return string.Format("<h1>{0}</h1>{1}", Input, (insertParag ? "<p></p>" : string.Empty));
		}

		private string BuildH2(string Input, bool insertParag)
		{
			return string.Format("<h2>{0}</h2>{1}", Input, (insertParag ? "<p></p>" : string.Empty));
		}

		private string Buildtable(string Input)
		{
			return string.Format("<table>{0}</table>", Input);
		}

		private string BuildTd(string[] values)
		{
			return BuildTd(values, false);
		}

		/// <summary>
		/// Builds one table row: each value goes in its own td and the cells are wrapped in one tr,
		/// so {"a","b"} yields &lt;tr&gt;&lt;td&gt;a&lt;/td&gt;&lt;td&gt;b&lt;/td&gt;&lt;/tr&gt;.
		/// With IsBold set, each value is first wrapped in an inner tr; the shown callers all pass
		/// false through the one-argument overload. Values are inserted as given, so callers encode
		/// them first.
		/// </summary>
		private string BuildTd(string[] values, bool IsBold)
		{
			string Result = string.Empty;
			foreach (string a in values)
			{
				if (IsBold)
				{
					Result += BuildTag("td", BuildTag("tr", a));
				}
				else
				{
					Result += BuildTag("td", a);
				}
			}
			Result = BuildTag("tr", Result);
			return Result;
		}

		private string BuildTr(string Input)
		{
			return string.Format("<tr>{0}</tr>", Input);
		}

		private string BuildTitle(string Input, bool insertParag)
		{
			return string.Format("<title>{0}</title>{1}", Input, (insertParag ? "<p></p>" : string.Empty));
		}

		/// <summary>
		/// Every tag is built as open, content, close; only body gets the extra line-height:1; text
		/// inside its opening tag.
		/// </summary>
		private string BuildTag(string TagName, string Input)
		{
			if (TagName.Equals("body"))
			{
				return string.Format("<{0} line-height:1;>{1}</{0}>", TagName, Input);
			}
			return string.Format("<{0}>{1}</{0}>", TagName, Input);
		}

		/// <summary>
		/// This method process the xml log files and generates an HTML equivalent for the same
		/// </summary>
		/// <param name="filePath">the log file full path</param>
		/// <param name="HTMLOutPut">The output string containing the full path of the HTML</param>
		/// <param name="ReturnHTML">Do we need to return the HTML file?</param>
		/// <returns>The ShortSummary class containing details of the scan.</returns>
		public ShortSummary GetScanResults(string filePath, out string HTMLOutPut, bool ReturnHTML)
		{
			// Stays null until all parsing succeeds; any parse failure throws out of the method
			// before it is set.
			ShortSummary ResultSummary = null;
			HTMLOutPut = string.Empty;
			string strAttrScannedArchives = "scannedArchives";
			string strAttrScannedPacked = "scannedPacked";
			string strAttrDuration = "duration";
			string strAttrType = "type";
			string strAttrScanned = "scanned";
			string strAttrInfected = "infected";
			string strAttrSuspicious = "suspicious";
			string strAttrDisinfected = "disinfected";
			string strAttrDeleted = "deleted";
			string strAttrMoved = "moved";
			string strAttrMoved_reboot = "moved_reboot";
			string strAttrDelete_reboot = "delete_reboot";
			string strAttrRenamed = "renamed";
			string strAttrHidden = "hidden";
			string strAttrskipped = "skipped";
			string strAttrIOerrors = "ioerrors";
			string strAttrArchiveBombs = "archiveBombs";
			string strAttrPasswordProtected = "passwordProtected";
			string strAttrPath = "path";
			string strAttrThreatName = "threatName";
			string strAttrfinalStatus = "finalStatus";
			string strAttrname = "name";
			string strAttroriginalPath = "originalPath";
			string strAttrcreationDate = "creationDate";
			List<string> ScanPathsList = new List<string>();
			List<string> lstExlcudedPath = new List<string>();
			List<string> lstExlcudedExtension = new List<string>();
			List<TypeSummary> lstTypeSummary = new List<TypeSummary>();
			List<BDIssue> lstRemainingIssues = new List<BDIssue>();
			List<BDIssue> lstResolvedIssues = new List<BDIssue>();
			long scannedArchives = 0L;
			long scannedPackages = 0L;
			long Duration = 0L;
			string BDScanName = string.Empty;
			string BDScanLogPath = string.Empty;
			string BDScanLogCreationtime = string.Empty;
			long InfectedScannedItems = 0L;
			long DisInfectedScannedItems = 0L;
			long TotalTimeInSecs = 0L;
			long TotalScannedItems = 0L;
			long Totalinfected = 0L;
			long SuspiciousCuttedOff = 0L;
			long DeletedItems = 0L;
			long BootSectorsScanned = 0L;
			long BootSectorsInfected = 0L;
			long ScannedProcess = 0L;
			long InfectedProcess = 0L;
			long InfectedRegEntries = 0L;
			long ScannedRegEntries = 0L;
			long ScannedSkips = 0L;
			long ScannedIOErrors = 0L;
			long ScannedArchiveBombs = 0L;
			long ScannedPasswordProtected = 0L;
			XElement xE;
			// DTDs are ignored and no resolver is set, so the reader fetches no external entities;
			// whitespace-only nodes are skipped.
			XmlReaderSettings readerSettings = new XmlReaderSettings();
			readerSettings.DtdProcessing = DtdProcessing.Ignore;
			readerSettings.XmlResolver = null;
			readerSettings.IgnoreWhitespace = true;
			// Opening and loading the file are not caught here, so a missing file or malformed XML
			// throws to the caller.
			using (XmlReader reader = XmlReader.Create(filePath, readerSettings))
			{
				xE = XElement.Load(reader);
			}
			// Only name, originalPath and creationDate are taken from the root. Absent ones leave
			// their values empty, which also makes the HTML file name just ".html" when name is
			// missing.
			foreach (XAttribute attrib in xE.Attributes())
			{
				if (attrib.Name.LocalName.Equals(strAttrname))
					BDScanName = attrib.Value;
				else if (attrib.Name.LocalName.Equals(strAttroriginalPath))
					BDScanLogPath = attrib.Value;
				else if (attrib.Name.LocalName.Equals(strAttrcreationDate))
					BDScanLogCreationtime = attrib.Value;
			}
			// The log must contain ScanSettings with ScanPaths, ExcludedPaths and
			// ExcludedExtensions, plus ScanSummary, and ScanDetails with NotScannedDetails,
			// UnresolvedDetails and ResolvedDetails. Element returns null for a missing child, and
			// the next call on it throws NullReferenceException.
			foreach (XElement scanPath in xE.Element("ScanSettings").Element("ScanPaths").Elements())
			{
				ScanPathsList.Add(scanPath.Value);
			}
			foreach (XElement excludedPath in xE.Element("ScanSettings").Element("ExcludedPaths").Elements())
			{
				lstExlcudedPath.Add(excludedPath.Value);
			}
			foreach (XElement excludedExtension in xE.Element("ScanSettings").Element("ExcludedExtensions").Elements())
			{
				lstExlcudedExtension.Add(excludedExtension.Value);
			}
			// long.Parse throws on empty or non-numeric text, and the exception is not caught.
			// Attributes not listed are ignored, and their counters stay 0.
			foreach (XAttribute attrib in xE.Element("ScanSummary").Attributes())
			{
				if (attrib.Name.LocalName.Equals(strAttrScannedArchives))
					scannedArchives = long.Parse(attrib.Value);
				else if (attrib.Name.LocalName.Equals(strAttrScannedPacked))
					scannedPackages = long.Parse(attrib.Value);
				else if (attrib.Name.LocalName.Equals(strAttrDuration))
					Duration = long.Parse(attrib.Value);
			}
			foreach (XAttribute attrib in xE.Element("ScanDetails").Element("NotScannedDetails").Attributes())
			{
				if (attrib.Name.LocalName.Equals(strAttrskipped))
					ScannedSkips = long.Parse(attrib.Value);
				else if (attrib.Name.LocalName.Equals(strAttrIOerrors))
					ScannedIOErrors = long.Parse(attrib.Value);
				else if (attrib.Name.LocalName.Equals(strAttrArchiveBombs))
					ScannedArchiveBombs = long.Parse(attrib.Value);
				else if (attrib.Name.LocalName.Equals(strAttrPasswordProtected))
					ScannedPasswordProtected = long.Parse(attrib.Value);
			}
			// One TypeSummary per element; attributes that do not match a known name are ignored,
			// and absent ones leave the counter at 0.
			foreach (XElement elmt in xE.Element("ScanSummary").Elements("TypeSummary"))
			{
				TypeSummary TS = new TypeSummary();
				foreach (XAttribute attrib in elmt.Attributes())
				{
					if (attrib.Name.LocalName.Equals(strAttrType))
						TS.summaryType = int.Parse(attrib.Value);
					else if (attrib.Name.LocalName.Equals(strAttrScanned))
						TS.scanned = long.Parse(attrib.Value);
					else if (attrib.Name.LocalName.Equals(strAttrInfected))
						TS.infected = long.Parse(attrib.Value);
					else if (attrib.Name.LocalName.Equals(strAttrSuspicious))
						TS.suspicious = long.Parse(attrib.Value);
					else if (attrib.Name.LocalName.Equals(strAttrDisinfected))
						TS.disinfected = long.Parse(attrib.Value);
					else if (attrib.Name.LocalName.Equals(strAttrDeleted))
						TS.deleted = long.Parse(attrib.Value);
					else if (attrib.Name.LocalName.Equals(strAttrMoved))
						TS.moved = long.Parse(attrib.Value);
					else if (attrib.Name.LocalName.Equals(strAttrMoved_reboot))
						TS.moved_reboot = long.Parse(attrib.Value);
					else if (attrib.Name.LocalName.Equals(strAttrDeleted))
						TS.deleted = long.Parse(attrib.Value);
					else if (attrib.Name.LocalName.Equals(strAttrDelete_reboot))
						TS.delete_reboot = long.Parse(attrib.Value);
					else if (attrib.Name.LocalName.Equals(strAttrRenamed))
						TS.renamed = long.Parse(attrib.Value);
					else if (attrib.Name.LocalName.Equals(strAttrHidden))
						TS.hidden = long.Parse(attrib.Value);
				}
				lstTypeSummary.Add(TS);
			}
			// Each item keeps empty strings for path, threatName or finalStatus when that
			// attribute is missing, so the table still gets a cell for it.
			foreach (XElement elmt in xE.Element("ScanDetails").Element("UnresolvedDetails").Elements("Item"))
			{
				BDIssue issue = new BDIssue();
				foreach (XAttribute attrib in elmt.Attributes())
				{
					if (attrib.Name.LocalName.Equals(strAttrPath))
					{
						issue.path = attrib.Value;
					}
					if (attrib.Name.LocalName.Equals(strAttrThreatName))
					{
						issue.threatName = attrib.Value;

					}
					if (attrib.Name.LocalName.Equals(strAttrfinalStatus))
					{
						issue.finalStatus = attrib.Value;
					}

				}
				lstRemainingIssues.Add(issue);
			}
			foreach (XElement elmt in xE.Element("ScanDetails").Element("ResolvedDetails").Elements("Item"))
			{
				BDIssue issue = new BDIssue();
				foreach (XAttribute attrib in elmt.Attributes())
				{
					if (attrib.Name.LocalName.Equals(strAttrPath))
					{
						issue.path = attrib.Value;
					}
					if (attrib.Name.LocalName.Equals(strAttrThreatName))
					{
						issue.threatName = attrib.Value;
					}
					if (attrib.Name.LocalName.Equals(strAttrfinalStatus))
					{
						issue.finalStatus = attrib.Value;
					}

				}
				lstResolvedIssues.Add(issue);
			}
			// Scanned total = archives + packed + each type's scanned count; for 2 archives, 3
			// packed and types scanning 100 and 50, that is 155.
			TotalScannedItems = scannedArchives + scannedPackages;
			foreach (TypeSummary TS in lstTypeSummary)
			{
				TotalScannedItems += TS.scanned;
				Totalinfected += TS.infected;
				DisInfectedScannedItems += TS.disinfected;
				SuspiciousCuttedOff += TS.suspicious;
				DeletedItems += TS.deleted;
				// Types 1, 2 and 3 also fill the boot-sector, process and registry lines. These
				// assign rather than add, so if a type appears twice the last one wins. Other
				// types count only in the totals.
				switch (TS.summaryType)
				{
					case 1:
						BootSectorsScanned = TS.scanned;
						break;
					case 2:
						ScannedProcess = TS.scanned;
						InfectedProcess = TS.infected;
						break;
					case 3:
						ScannedRegEntries = TS.scanned;
						InfectedRegEntries = TS.infected;
						break;
				}
			}
			// The summary is built whether or not HTML is requested; TimeTaken is the raw duration
			// value from the log.
			ResultSummary = new ShortSummary();
			ResultSummary.scanned = TotalScannedItems;
			ResultSummary.infected = Totalinfected;
			ResultSummary.disinfected = DisInfectedScannedItems;
			ResultSummary.suspicious = SuspiciousCuttedOff;
			// DeletedItems sums the TypeSummary deleted counts and also feeds "Unresolved Items".
			ResultSummary.deleted = DeletedItems;
			ResultSummary.TimeTaken = Duration;
			if (ReturnHTML)
			{
				long FilesPerseconds = 0;
				// Integer rate: for 155 items and 4500 ms, 4500/1000 = 4 and 155/4 = 38. At 1000
				// ms or less the total itself is used, which also keeps the divisor from being
				// zero.
				if (Duration > 1000)
				{
					FilesPerseconds = TotalScannedItems / (Duration / 1000);
				}
				else
				{
					FilesPerseconds = TotalScannedItems;
				}

				string Result = BuildH1("Scan Summary", true);
				// Values read from the log are HTML-encoded before insertion; the fixed labels are
				// not.
				Result += BuildLineWithBold("Scanning Task : ", WebUtility.HtmlEncode(BDScanName), false);
				Result += BuildLineWithBold("Log Path: : ", WebUtility.HtmlEncode(BDScanLogPath), false);
				Result += BuildLineWithBold("Log file Created at: ", WebUtility.HtmlEncode(BDScanLogCreationtime), false);
				Result += BuildLineWithBold("Scan Paths : ", "", false);
				foreach (string strScannedPath in ScanPathsList)
				{
					Result += BuildLineTabed(WebUtility.HtmlEncode(strScannedPath), false, 5);
				}
				Result += BuildLineWithBold("Excluded Paths : ", "", false);
				foreach (string strExcludedPath in lstExlcudedPath)
				{
					Result += BuildLineTabed(WebUtility.HtmlEncode(strExcludedPath), false, 5);
				}
				Result += BuildLineWithBold("Excluded Extensions : ", "", false);
				foreach (string strExcludedExtension in lstExlcudedExtension)
				{
					Result += BuildLineTabed(WebUtility.HtmlEncode(strExcludedExtension), false, 5);
				}
				Result += BuildLine(string.Empty, true); //Paragraph
				Result += BuildH2("Scan Results", false);

				// Each issue list gets a heading and a table only when it has items, with a header
				// row first.
				if ((lstRemainingIssues.Count > 0) || (lstResolvedIssues.Count > 0))
				{
					if (lstRemainingIssues.Count > 0)
					{
						Result += BuildLineWithBold("Remaining Issues:", "", false);
						string strTableRemaining = BuildTd(new string[] { "Object Path", "Threat Name", "final Status" });
						foreach (BDIssue TD in lstRemainingIssues)
						{ strTableRemaining += BuildTd(new string[] { WebUtility.HtmlEncode(TD.path), WebUtility.HtmlEncode(TD.threatName), WebUtility.HtmlEncode(TD.finalStatus) }); }
						Result += Buildtable(strTableRemaining);
					}
					if (lstResolvedIssues.Count > 0)
					{
						Result += BuildLineWithBold("Resolved Issues:", "", false);
						string strResolvedRemaining = BuildTd(new string[] { "Object Path", "Threat Name", "final Status" });
						foreach (BDIssue TD in lstResolvedIssues)
						{ strResolvedRemaining += BuildTd(new string[] { WebUtility.HtmlEncode(TD.path), WebUtility.HtmlEncode(TD.threatName), WebUtility.HtmlEncode(TD.finalStatus) }); }
						Result += Buildtable(strResolvedRemaining);
					}
				}

				Result += BuildLine(string.Empty, true); //Paragraph
				Result += BuildH2("Detailed Scan summary", false);
				Result += BuildLineWithBold("Basic", "", false);
				Result += BuildLineTabed("Scanned Items: " + TotalScannedItems.ToString(), false, 5);
				Result += BuildLineTabed("Infected Items: " + Totalinfected.ToString(), false, 5);
				Result += BuildLineTabed("Suspected Items: " + SuspiciousCuttedOff.ToString(), false, 5);
				Result += BuildLineTabed("Resolved Items: " + DisInfectedScannedItems.ToString(), false, 5);
				Result += BuildLineTabed("Unresolved Items: " + DeletedItems.ToString(), false, 5);
				Result += BuildLineWithBold("Advanced", "", false);
				Result += BuildLineTabed("Elapsed time: " + FormatDuration(Duration), false, 5);
				Result += BuildLineTabed("Files per second: " + FilesPerseconds.ToString(), false, 5);
				Result += BuildLineTabed("Skipped items: " + ScannedSkips.ToString(), false, 5);
				Result += BuildLineTabed("Password-protected items: " + ScannedPasswordProtected.ToString(), false, 5);
				Result += BuildLineTabed("Over-protected items: " + ScannedArchiveBombs.ToString(), false, 5);
				Result += BuildLineTabed("Scanned archives: " + scannedArchives.ToString(), false, 5);
				Result += BuildLineTabed("Input-output errors: " + ScannedIOErrors.ToString(), false, 5);
				Result += BuildLineTabed("Scanned Boot Sectors: " + BootSectorsScanned.ToString(), false, 5);
				Result += BuildLineTabed("Scanned Processes: " + ScannedProcess.ToString(), false, 5);
				Result += BuildLineTabed("Infected Processes: " + InfectedProcess.ToString(), false, 5);
				Result += BuildLineTabed("Scanned Registry Keys: " + ScannedRegEntries.ToString(), false, 5);
				Result += BuildLineTabed("Infected Registry Keys: " + InfectedRegEntries.ToString(), false, 5);
				// The page is an html element holding a head, whose title is the encoded scan
				// name, and a body with everything built above.
				string finalResult = BuildTag("head", BuildTag("title", WebUtility.HtmlEncode(BDScanName)));
				finalResult = BuildTag("html", finalResult + BuildTag("body", Result));
				// The whole page is also echoed to the console.
				Console.WriteLine(finalResult);
				// The report is named after the scan name in the temp folder; WriteAllText
				// overwrites any existing file of that name.
				HTMLOutPut = Path.Combine(Utility.GetTempFolder(), BDScanName + ".html");
				try
				{
					System.IO.File.WriteAllText((HTMLOutPut), finalResult);
				}
				catch(Exception E)
				{
					// If writing fails, the out value falls back to the XML log path, so the
					// caller receives the log's own path instead of the report's.
					HTMLOutPut = filePath;
				}
				
			}
			return ResultSummary;
		}
	}
	/// <summary>
	/// Counters from one TypeSummary element; summaryType selects the boot-sector, process or
	/// registry line for 1, 2 and 3.
	/// </summary>
	class TypeSummary
	{
		public int summaryType = 0;
		public long scanned = 0;
		public long infected = 0;
		public long suspicious = 0;
		public long disinfected = 0;
		public long deleted = 0;
		public long moved = 0;
		public long moved_reboot = 0;
		public long delete_reboot = 0;
		public long renamed = 0;
		public long hidden = 0;
	}

	/// <summary>
	/// Totals handed back to callers; TimeTaken is the log's duration value, which FormatDuration
	/// treats as milliseconds.
	/// </summary>
	public class ShortSummary
	{
		public long TimeTaken = 0;
		public long scanned = 0;
		public long infected = 0;
		public long suspicious = 0;
		public long disinfected = 0;
		public long deleted = 0;
	}
	/// <summary>
	/// One resolved or unresolved item from ScanDetails; its fields default to empty strings.
	/// </summary>
	class BDIssue
	{
		public string path = string.Empty;
		public string threatName = string.Empty;
		public string finalStatus = string.Empty;
	}

	public class TestScanLogProcessing
	{
		public static void Main(String[] args)
		{
			// Runs the processor once on a fixed local log file with HTML output requested, then
			// writes the returned out value to a second fixed file.
			using (ScanLogProcessor SLG = new ScanLogProcessor())
            {
                string HTML;
                SLG.GetScanResults(@"C:\Users\jdoe\Desktop\scan logs with lots of data\1362427738_1_03.xml", out HTML, true);
                File.WriteAllText(@"C:\testnew1234.html", HTML);
            }
		}
	}
}
