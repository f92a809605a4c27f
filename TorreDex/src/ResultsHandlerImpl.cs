/*
 * Turns the state of one finished policy run into a plain-text report and a short XML summary for
 * ResultsStore. Write runs the whole path: formatOutput walks Policy.Elements and recurses through
 * loops and conditionals down to outputElementResults, which lists each element's input and output
 * arguments and hands output values to typedOutput. typedOutput picks a layout first by the script
 * type name and then by the value's runtime type. All the formatting methods append to the single
 * StringBuilder field, so the report is whatever text has built up since construction, the last
 * Clear or the last ResultString assignment. writeToFile then saves that text under
 * ResultsDirectory with a timestamped name and replaces FileName with the saved path, which
 * writeTaskOutputFile puts into the XML; OutputObjectResults is a public alternative to
 * outputElementResults that prints runtime Results and can set the policy exit code.
 */
using PolicyExecutor;
using PolicyExecutionEngine;
using Microsoft.Win32;
using Microsoft.PowerShell.Commands.GetCounter;
using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Security.Principal;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Diagnostics;
using System.Management;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Management.Instrumentation;
using System.ServiceProcess;
using System.IO.Compression;
using System.ComponentModel;
namespace TorreDex
{
    /// <summary>
    /// Builds a plain-text report for one policy run in a single StringBuilder, saves it under
    /// ResultsDirectory, and hands ResultsStore an XML task summary that points at the saved file.
    /// </summary>
    public class ResultsHandlerImpl: IResultsHandler
    {
        /// <summary>
        /// Tag passed to every Logger call so this class's entries can be picked out of the shared
        /// log.
        /// </summary>
        private const string MODULE = "ResultsHandlerImpl";
        /// <summary>
        /// The one buffer behind the whole report; formatOutput, typedOutput and the property
        /// helpers all append to it.
        /// </summary>
        StringBuilder sb;
        public ResultsHandlerImpl()
        {
            // Each handler creates and owns its own buffer, so two handler instances never share
            // report text; only Clear and the ResultString setter ever empty it.
            sb = new StringBuilder();
        }
        /// <summary>
        /// Source of everything in the report and the XML summary. formatOutput returns without
        /// writing when it is null and setPolicyResult logs and returns, but Write, WriteFile,
        /// header and writeTaskOutputFile read its members directly, so it must be set before any
        /// of those runs.
        /// </summary>
        public Policy Policy { get; set; }
        /// <summary>
        /// Folder that receives the report file. writeToFile creates it when it is missing, and
        /// getFileName joins it to the base name with a single backslash.
        /// </summary>
        public string ResultsDirectory { get; set; }
        /// <summary>
        /// Raw PowerShell output, one collection per entry. Within this class only resultsToString
        /// reads it; the report that Write builds comes from Policy.Elements instead.
        /// </summary>
        public List<ICollection<PSObject>> Results { get; set; }
        /// <summary>
        /// Holds two different things over time: before a write it is the base name the caller
        /// sets, and after writeToFile it is the full path of the saved report. getFileName builds
        /// the new name from this value, so it expects the base name at that point.
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// Gives direct access to the whole report as one string, in both directions.
        /// </summary>
        public string ResultString
        {
            get
            {
                // Returns a snapshot of the buffer; text appended afterwards does not change a
                // string that was already returned.
                return sb.ToString();
            }
            // Replaces the whole report rather than appending, so text written earlier through the
            // formatting methods is lost.
            set
            {
                sb.Clear();
                sb.Append(value);
            }
        }
        /// <summary>
        /// Empties only the report buffer. Policy, FileName, ResultsDirectory and Results keep
        /// their values, so a reused handler still carries the previous FileName into its next
        /// write.
        /// </summary>
        public void Clear()
        {
            sb.Clear();
        }
        /// <summary>
        /// Order matters: formatOutput fills the buffer, writeToFile saves it and sets FileName to
        /// the full path, and only then is the XML built, because its ResultsOutput element reads
        /// FileName.
        /// </summary>
        public void Write()
        {
            // Appends the element tree to whatever the buffer already holds, because nothing
            // clears it first; text set through ResultString before Write therefore stays at the
            // top of the report.
            formatOutput();
            writeToFile();
            // There is no try block here: if formatting or saving throws, SetResults is never
            // reached, and unlike WriteFile no error text is recorded in ResultsStore.
            ResultsStore.SetResults(Policy.PolicyInstanceID, writeTaskOutputFile());
        }
        /// <summary>
        /// Saves whatever the buffer already holds without calling formatOutput, so the caller
        /// fills it first, for example through ResultString.
        /// </summary>
        public void WriteFile()
        {
            try
            {
                writeToFile();
            }
            catch (Exception ex)
            {
                // Records the failure text under the policy instance before the exception leaves
                // the method, so the store holds the message even though the caller also receives
                // the exception.
                ResultsStore.SetError(Policy.PolicyInstanceID, ex.Message);
                throw ex;
            }
            finally
            {
                // Runs on both success and failure, so ResultsStore always receives a task
                // summary. If the write failed before FileName was reassigned, ResultsOutput
                // carries the value FileName had on entry.
                ResultsStore.SetResults(Policy.PolicyInstanceID, writeTaskOutputFile());
            }
        }
        /// <summary>
        /// Saves the whole buffer as one text file. File.WriteAllText creates the file or
        /// overwrites an existing one and writes UTF-8 without a byte-order mark; the buffer is
        /// left intact, so ResultString still returns the same text afterwards.
        /// </summary>
        private void writeToFile()
        {
            // CreateDirectory also creates any missing parent folders.
            if(!Directory.Exists(ResultsDirectory)){
                 Directory.CreateDirectory(ResultsDirectory);
            }
            // On entry FileName holds the base name; getFileName reads it, and after this line
            // FileName holds the full path ending in ".txt".
            FileName = getFileName();
            // The name from getFileName has already been checked against existing files, so
            // normally a new file is created; the write itself can still fail, for example on a
            // path that is too long or a folder without write access, and that exception
            // propagates.
            File.WriteAllText(FileName, sb.ToString());
        }
        /// <summary>
        /// Builds the summary as an XML string in memory; nothing is written to disk here.
        /// </summary>
        private string writeTaskOutputFile()
        {
            //Create XML Output
            using (StringWriter SW = new StringWriter())
            using (XmlTextWriter writer = new XmlTextWriter(SW))
            {
                // WriteStartDocument emits the XML declaration. The target is a StringWriter,
                // whose Encoding is UTF-16, so the declaration names utf-16 even though the result
                // is passed on as an ordinary string.
                writer.WriteStartDocument();
                // The result looks like a declaration, then TaskOutput with a line break, then
                // Version, PolicyName, PolicyID, PolicyVersion, TaskID, ExitCode, StartTime,
                // EndTime, ErrorOutput and ResultsOutput in that fixed order.
                writer.WriteStartElement("TaskOutput");
                // Puts a newline after the opening TaskOutput tag; the child elements that follow
                // are written without indentation.
                writer.WriteWhitespace("\n");

                writer.WriteElementString("Version", AmpReader.GetAgentVersion());
                writer.WriteElementString("PolicyName", Policy.PolicyName);
                writer.WriteElementString("PolicyID", Policy.PolicyID);
                // Version.ToString(4) needs all four parts (major, minor, build, revision) to be
                // defined. It throws ArgumentException if build or revision is missing, for
                // example with a Version built from "1.2".
                writer.WriteElementString("PolicyVersion", Policy.PolicyVersion.ToString(4));
                // TaskID carries the same PolicyInstanceID that is used as the ResultsStore key,
                // which ties the summary to its store entry.
                writer.WriteElementString("TaskID", Policy.PolicyInstanceID);
                // ExitCode is written as a plain integer in the current culture's form, so after
                // setPolicyResult stored 2 this element reads 2, and a negative code would keep
                // its minus sign.
                writer.WriteElementString("ExitCode", Policy.ExitCode.ToString());
                // Both times are converted to UTC and written in 24-hour form with no zone marker,
                // for example "2000-01-02 13:04:05".
                writer.WriteElementString("StartTime", Policy.StartTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                writer.WriteElementString("EndTime", Policy.EndTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                // WriteElementString writes an empty element when Error is null or empty.
                writer.WriteElementString("ErrorOutput", Policy.Error);
                // The XML points at the report by its path only; none of the report text is copied
                // into the summary.
                writer.WriteElementString("ResultsOutput", FileName);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                // The using blocks dispose both writers only after this value has been taken, so
                // the string returned is the complete document.
                return SW.ToString();
            }
        }
        /// <summary>
        /// Flattens Results into the buffer with no indentation, one line per value; a null outer
        /// list, null inner collections and null items are all skipped without output.
        /// </summary>
        private void resultsToString()
        {
            if (Results == null) return;
            foreach (ICollection<PSObject> results in Results)
            {
                if (results != null)
                {
                    foreach (PSObject result in results)
                    {
                        if (result != null)
                        {
                            // Hashtable results become one "key value" line per entry. The foreach
                            // casts each key to string, so a key of any other type throws
                            // InvalidCastException, and entries follow Hashtable enumeration
                            // order, which is not insertion order.
                            if (result.BaseObject is Hashtable)
                            {
                                foreach (string key in ((Hashtable)result.BaseObject).Keys)
                                {
                                    if (((Hashtable)result.BaseObject)[key] != null)
                                    {
                                        sb.AppendLine(key + " " + ((Hashtable)result.BaseObject)[key].ToString());
                                    }
                                    else
                                    {
                                        // A null value still gets its key, followed by a single
                                        // trailing space.
                                        sb.AppendLine(key + " ");
                                    }
                                }
                            }
                            // WMI results get a blank line, then "Name :  value" for every
                            // property that has a value; properties whose value is null are left
                            // out.
                            if (result.BaseObject is ManagementBaseObject)
                            {
                                sb.AppendLine("");
                                foreach (PropertyData pd in ((ManagementBaseObject)result.BaseObject).Properties)
                                {
                                    if (pd.Value != null)
                                    {
                                        sb.AppendLine(pd.Name + " :  " + pd.Value.ToString());
                                    }
                                }
                            }
                            // This if and its else form a pair of their own, separate from the
                            // Hashtable and WMI checks above, so every result whose base object is
                            // not an Array, hashtable and WMI results included, also gets a
                            // closing line from result.ToString().
                            if (result.BaseObject is Array)
                            {
                                foreach (string item in (Array)result.BaseObject)
                                {
                                    if ((Array)result.BaseObject != null)
                                    {
                                        sb.AppendLine(item + " " + ((Array)result.BaseObject).ToString());
                                    }
                                    else
                                    {
                                        sb.AppendLine(item + " ");
                                    }
                                }
                            }
                            else
                                sb.AppendLine(result.ToString());
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Writes the policy title, then each top-level element under its display name. The indents
        /// step through 0, 3, 2, 5, 7 and 9 spaces as the report goes deeper.
        /// </summary>
        private void formatOutput()
        {
            //output overall info
            if (Policy == null) return;
            // Indent(0) is an empty string, so the title starts in column one, for example
            // "Results for Nightly Check" for a policy of that name.
            sb.AppendLine(Indent(0) + "Results for " + Policy.PolicyName);
            // Only top-level elements get the three-space "Name:" heading; elements nested inside
            // loops and conditionals are written by the helpers below without one.
            foreach (ScriptElement se in Policy.Elements)
            {
                sb.AppendLine(Indent(3) + se.DisplayName + ":");
                // The type tests run in this order, so an element that matches more than one test
                // is handled by the first that succeeds; every dispatcher below repeats the same
                // order.
                if (se is ForeachObject)
                {
                    outputForEachResults(se);
                }
                else if (se is IfElseObject)
                {
                    outputIfElseResults(se);
                }
                else if (se is IfObj)
                {
                    outputIfResults(se);
                }
                else
                {
                    // Plain elements print their declared argument values through
                    // outputElementResults, not OutputObjectResults. Such an element's DisplayName
                    // therefore appears twice: once here at indent 3 with a colon, and once at
                    // indent 2 inside outputElementResults.
                    outputElementResults(se);
                }
            }
        }
        /// <summary>
        /// Walks the loop body in order. Nested loops and conditionals recurse, so nesting of any
        /// depth is flattened into the report in document order.
        /// </summary>
        public void outputForEachResults(ScriptElement se)
        {
            // The cast assumes se is a ForeachObject, which every caller has already checked with
            // is. No heading is written for the loop itself, so a nested loop contributes only the
            // lines of its body, and an empty body adds nothing.
            foreach (ScriptElement e in ((ForeachObject)se).ForEachObjects)
            {
                if (e is ForeachObject)
                {
                    outputForEachResults(e);
                }
                else if (e is IfElseObject)
                {
                    outputIfElseResults(e);
                }
                else if (e is IfObj)
                {
                    outputIfResults(e);
                }
                else
                {
                    outputElementResults(e);
                }
            }
        }
        /// <summary>
        /// Same dispatch as outputForEachResults, applied to the body of a plain if.
        /// </summary>
        public void outputIfResults(ScriptElement se)
        {
            // No heading is written for the if itself; an empty IfObjects list adds nothing to the
            // report, and each nested element is routed by the same type tests as in formatOutput.
            foreach (ScriptElement e in ((IfObj)se).IfObjects)
            {
                if (e is ForeachObject)
                {
                    outputForEachResults(e);
                }
                else if (e is IfElseObject)
                {
                    outputIfElseResults(e);
                }
                else if (e is IfObj)
                {
                    outputIfResults(e);
                }
                else
                {
                    outputElementResults(e);
                }
            }
        }
        /// <summary>
        /// The else branch is written before the if branch, so in the report else-results come
        /// first.
        /// </summary>
        public void outputIfElseResults(ScriptElement se)
        {
            foreach (ScriptElement e in ((IfElseObject)se).ElseObjects)
            {
                if (e is ForeachObject)
                {
                    outputForEachResults(e);
                }
                else if (e is IfElseObject)
                {
                    outputIfElseResults(e);
                }
                else if (e is IfObj)
                {
                    outputIfResults(e);
                }
                else
                {
                    outputElementResults(e);
                }
            }
            // Both lists are read here without looking at any condition, so the report shows both
            // branches whatever the condition evaluated to.
            foreach (ScriptElement e in ((IfElseObject)se).IfObjects)
            {
                if (e is ForeachObject)
                {
                    outputForEachResults(e);
                }
                else if (e is IfElseObject)
                {
                    outputIfElseResults(e);
                }
                else if (e is IfObj)
                {
                    outputIfResults(e);
                }
                else
                {
                    outputElementResults(e);
                }
            }
        }

        /// <summary>
        /// Writes an element's declared argument Values, not the runtime Results. Compare
        /// OutputObjectResults, which prefers Result.
        /// </summary>
        public void outputElementResults(ScriptElement se)
        {
            // A null element is skipped silently. The dispatchers send null entries here because
            // null fails every is test, so a null inside a loop body or branch leaves no trace in
            // the report.
            if (se == null) return;
            // Example layout for an element named Copy with input Source and output Count: "
            // Copy", "     Input parameters:", "       Source: C:\a", "     Output parameters:", "
            // Count:", then the value lines from typedOutput at indent 9.
            sb.AppendLine(Indent(2) + se.DisplayName);
            //Input parameters
            sb.AppendLine(Indent(5) + "Input parameters:");
            foreach (ScriptArgument infileParameter in se.Arguments)
            {
                // Direction is matched ignoring case, so "in", "IN" and "In" all count as input.
                if (string.Compare("In", infileParameter.Direction, true) == 0)
                {
                    // Input arguments with a null Value are left out entirely, label included.
                    if (infileParameter.Value != null)
                    {
                        // Masking applies only when the value is a string and the argument is
                        // named "password" in any case. A non-string value under that name is
                        // printed as is.
                        if (infileParameter.Value is string && string.Compare(infileParameter.Name, "password", StringComparison.CurrentCultureIgnoreCase) == 0)
                        {
                            sb.AppendLine(Indent(7) + infileParameter.Name + ": " + outputPassword(infileParameter.Value.ToString()));
                        }
                        else
                        {
                            // Value is joined by string concatenation, so its own ToString decides
                            // the text; an object array, for example, shows as its type name
                            // System.Object[].
                            sb.AppendLine(Indent(7) + infileParameter.Name + ": " + infileParameter.Value);
                        }
                    }
                }

            }
            //output parameters
            sb.AppendLine(Indent(5) + "Output parameters:");
            // The arguments are scanned a second time so that every input line comes before every
            // output line, whatever their order in se.Arguments. Arguments whose Direction is
            // neither "In" nor "Out" appear in neither section.
            foreach (ScriptArgument scriptParameter in se.Arguments)
            {
                // Direction is matched ignoring case; only arguments marked "Out" are listed.
                if (string.Compare("Out", scriptParameter.Direction, true) == 0)
                {
                    // Each output argument is logged by script type and argument name before any
                    // of the filters below, so the log also lists outputs that the report leaves
                    // out.
                    Logger.Info(se.TypeName,MODULE);
                    Logger.Info(scriptParameter.Name,MODULE);
                    // "OutPut_64" is matched exactly and case-sensitively and is never written to
                    // the report.
                    if (string.Compare("OutPut_64", scriptParameter.Name) != 0)
                    {
                        if (scriptParameter.Value != null)
                        {
                            // Outputs with an empty name, or a null Value, get no label and no
                            // body.
                            if (string.Compare(scriptParameter.Name, string.Empty) != 0)
                            {
                                sb.AppendLine(Indent(7) + scriptParameter.Name + ":");
                                // The layout is chosen by se.TypeName, the script type, not by the
                                // display name or the argument name; two outputs of the same
                                // element therefore share one layout branch.
                                typedOutput(se.TypeName, scriptParameter.Value);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Only the first nonzero result code is kept. Once ExitCode is nonzero, later calls change
        /// nothing.
        /// </summary>
        private void setPolicyResult(int iResultCode)
        {
            // Without a policy, nothing reaches ResultsStore either, so neither the error text nor
            // the exit code changes.
            if (Policy == null)
            {
                Logger.Error("Policy is null, result maybe incorrect",MODULE);
                return;
            }
            // Example: a first call with 2 stores 2 with "Success"; a later call with 1 is then
            // ignored because ExitCode is already 2. A first call with 0 keeps ExitCode at 0, so
            // the next call still takes effect.
            if (Policy.ExitCode == 0)
            {
                Policy.ExitCode = iResultCode;
                // Only code 1 is stored with the text "Failed"; every other code, including 0 and
                // values such as 2, is stored with "Success".
                ResultsStore.SetError(Policy.PolicyInstanceID, (iResultCode == 1) ? "Failed" : "Success");
                ResultsStore.SetExitCode(Policy.PolicyInstanceID, iResultCode);
            }
        }
        private string outputPassword(string strPassword)
        {
            // IsNullOrWhiteSpace already covers null and empty. Such values come back unchanged,
            // so a blank password prints as blank.
            if ((!string.IsNullOrEmpty(strPassword)) && (!string.IsNullOrWhiteSpace(strPassword)))
            {
                // This local shadows the report buffer field. The mask has one asterisk per
                // character, so "secret" becomes "******" and the length stays visible.
                StringBuilder sb = new StringBuilder();
                // The loop runs over UTF-16 chars, so a character outside the Basic Multilingual
                // Plane counts as two and gets two asterisks.
                foreach (char c in strPassword)
                {
                    sb.Append("*");
                }
                return sb.ToString();
            }
            return strPassword;
        }
        /// <summary>
        /// Writes an element using its runtime Results. It also feeds any output named "Result"
        /// into the policy exit code through setPolicyResult.
        /// </summary>
        public void OutputObjectResults(ScriptElement se)
        {
            // A null element writes nothing, as in outputElementResults.
            if (se == null) return;
            sb.AppendLine(Indent(2) + se.DisplayName);
            //Input parameters
            sb.AppendLine(Indent(5) + "Input parameters:");

            foreach (ScriptArgument infileParameter in se.Arguments)
            {
                // As in outputElementResults, "In" is matched ignoring case, and arguments with
                // any other Direction are ignored in this loop.
                if (string.Compare("In", infileParameter.Direction, true) == 0)
                {
                    // Inputs with ShowValue false are left out of the report completely.
                    if (infileParameter.ShowValue)
                    {
                        // The runtime Result takes precedence over the declared Value; Value is
                        // consulted only when Result is null.
                        if (infileParameter.Result != null)
                        {
                            // A LinkedPropertyName means the input came from one property of an
                            // earlier object, so that property is printed instead of the whole
                            // Result.
                            if (!string.IsNullOrEmpty(infileParameter.LinkedPropertyName))
                            {
                                // When Result is not a PSObject, or wraps something other than a
                                // DictionaryEntry or a WMI object, a linked input prints nothing
                                // at all, not even its label.
                                if (infileParameter.Result is PSObject)
                                {
                                    if (((PSObject)infileParameter.Result).BaseObject is DictionaryEntry)
                                    {
                                        // For a dictionary entry, "Name" selects its Key and
                                        // "Value" selects its Value, both matched
                                        // case-sensitively. The (string) casts throw
                                        // InvalidCastException if the key or value is not a
                                        // string.
                                        if (string.Compare("Name", infileParameter.LinkedPropertyName) == 0)
                                        {
                                            PropertyInfo piKey = ((PSObject)infileParameter.Result).BaseObject.GetType().GetProperty("Key");
                                            string strKeyValue = (string)piKey.GetValue(((PSObject)infileParameter.Result).BaseObject, null);
                                            // Example: an input named Folder, linked as "Name" to
                                            // an entry with Key "Path" and Value "C:\Temp", prints
                                            // "       Folder: Path"; linked as "Value", it prints
                                            // "       Folder: C:\Temp".
                                            sb.AppendLine(Indent(7) + infileParameter.Name + ": " + strKeyValue);
                                        }
                                        // This is a separate if rather than an else, but a link
                                        // name can equal only one of the two words, so at most one
                                        // line is written per input.
                                        if (string.Compare("Value", infileParameter.LinkedPropertyName) == 0)
                                        {
                                            PropertyInfo piValue = ((PSObject)infileParameter.Result).BaseObject.GetType().GetProperty("Value");
                                            string strValueValue = (string)piValue.GetValue(((PSObject)infileParameter.Result).BaseObject, null);
                                            sb.AppendLine(Indent(7) + infileParameter.Name + ": " + strValueValue);
                                        }
                                    }

                                    else if (((PSObject)infileParameter.Result).BaseObject is ManagementBaseObject)
                                    {
                                        // For a WMI object, the link "Path" prints the object's
                                        // ToString; any other link name is looked up as a WMI
                                        // property.
                                        if (string.Compare("Path", infileParameter.LinkedPropertyName) == 0)
                                        {
                                            sb.AppendLine(Indent(7) + infileParameter.Name + ": " + ((ManagementBaseObject)((PSObject)infileParameter.Result).BaseObject).ToString());
                                        }
                                        else
                                        {
                                            // The link name is used as the WMI property name
                                            // exactly as given, so a LinkedPropertyName of
                                            // "DeviceID" prints that property's value after the
                                            // input's name.
                                            PropertyData pd = ((ManagementBaseObject)((PSObject)infileParameter.Result).BaseObject).Properties[infileParameter.LinkedPropertyName];
                                            sb.AppendLine(Indent(7) + infileParameter.Name + ": " + pd.Value.ToString());
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Result is used here without a linked property; password masking
                                // follows the same rule as in outputElementResults.
                                if (infileParameter.Result is string && string.Compare(infileParameter.Name, "password", StringComparison.CurrentCultureIgnoreCase) == 0)
                                {
                                    sb.AppendLine(Indent(7) + infileParameter.Name + ": " + outputPassword(infileParameter.Result.ToString()));
                                }
                                else
                                {
                                    sb.AppendLine(Indent(7) + infileParameter.Name + ": " + infileParameter.Result);
                                }
                            }
                        }
                        else if (infileParameter.Value != null && !string.IsNullOrEmpty(infileParameter.Value.ToString()))
                        {
                            if (infileParameter.Result is string && string.Compare(infileParameter.Name, "password", StringComparison.CurrentCultureIgnoreCase) == 0)
                            {
                                sb.AppendLine(Indent(7) + infileParameter.Name + ": " + outputPassword(infileParameter.Result.ToString()));
                            }
                            else
                            {
                                // With no Result, a password is masked from the literal
                                // "password", so it always shows eight asterisks whatever the real
                                // value is.
                                if (infileParameter.Result == null && string.Compare(infileParameter.Name, "password", StringComparison.CurrentCultureIgnoreCase) == 0)
                                {
                                    sb.AppendLine(Indent(7) + infileParameter.Name + ": " + outputPassword("password"));
                                }
                                else if (infileParameter.Result == null && infileParameter.Value != null)
                                {
                                    // With no runtime Result, the declared Value is printed
                                    // instead, through its own ToString.
                                    sb.AppendLine(Indent(7) + infileParameter.Name + ": " + infileParameter.Value);
                                }
                                else
                                {
                                    sb.AppendLine(Indent(7) + infileParameter.Name + ": " + infileParameter.Result);
                                }
                            }
                        }
                        else if (infileParameter.Value == null)
                        {
                            // When both Value and Result are null the label is still written with
                            // nothing after it, for example "       Target: ".
                            sb.AppendLine(Indent(7) + infileParameter.Name + ": ");
                        }
                    }
                }
            }
            //output parameters
            sb.AppendLine(Indent(5) + "Output parameters:");
            // Outputs are again listed only after all inputs, in a second pass over the same
            // argument list.
            foreach (ScriptArgument scriptParameter in se.Arguments)
            {
                if (string.Compare("Out", scriptParameter.Direction, true) == 0)
                {
                    Logger.Info(se.TypeName,MODULE);
                    Logger.Info(scriptParameter.Name,MODULE);
                    if (string.Compare("OutPut_64", scriptParameter.Name) != 0)
                    {
                        // Unlike outputElementResults, the label is written even when Result is
                        // null, leaving an empty entry.
                        sb.AppendLine(Indent(7) + scriptParameter.Name + ":");
                        // Output values are formatted from the runtime Result rather than Value,
                        // so an output that has a Value but no Result shows only its label.
                        if (scriptParameter.Result != null)
                        {
                            typedOutput(se.TypeName, scriptParameter.Result);
                        }
                    }
                    // Matched exactly and case-sensitively. Only an output named "Result" affects
                    // the policy exit code.
                    if (string.Compare(scriptParameter.Name, "Result", false) == 0)
                    {
                        // This check is independent of the OutPut_64 test above, so an output
                        // named Result is both printed in the report and applied to the exit code.
                        if (scriptParameter.Result != null)
                        {
                            // Example: a Result of "0" leaves the exit code at 0; a Result of
                            // "abc" converts to 1 and, if ExitCode is still 0, marks the run as
                            // Failed in ResultsStore.
                            setPolicyResult(getResultValue(scriptParameter.Result));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Turns a result into an int exit code. Anything that cannot be converted becomes 1. For
        /// example, 0 or "0" gives 0, "3" gives 3, and "abc" gives 1. A PSObject gets a second try
        /// through its ToString text.
        /// </summary>
        private int getResultValue(object res){
            // The starting 0 is overwritten by every path: the converted value on success, 1 on
            // failure.
            int iResult = 0;
            try
            {
                // Convert.ToInt32 parses strings with the current culture and rounds numbers to
                // the nearest integer with halves going to even, so 2.6 gives 3, 2.5 gives 2 and
                // true gives 1. Text outside the Int32 range, such as "99999999999", throws
                // OverflowException and therefore ends up as 1.
                iResult = Convert.ToInt32(res);
            }
            catch (Exception fe){
                // When the direct conversion fails for a PSObject, its ToString text gets one more
                // attempt, so a PSObject whose text is "4" returns 4 here.
                if (res is PSObject)
                {
                    try
                    {
                        iResult = Convert.ToInt32(res.ToString());
                        return iResult;
                    }
                    catch (Exception se)
                    {
                        // A failed second attempt is logged and execution continues below, which
                        // sets the result to 1 and logs the first failure as well, giving two
                        // error entries for one value.
                        Logger.Error(String.Format("Failed to convert res.ToString() :  {0}, setting result to 1, {1}", res, se.Message), MODULE);
                    }
                }
                iResult = 1;
                Logger.Error(String.Format("Failed to convert result:  {0}, setting result to 1, {1}", res, fe.Message), MODULE);
            }
            return iResult;
        }
        /// <summary>
        /// Returns count spaces; for example, Indent(5) gives "     ". Zero gives an empty string.
        /// </summary>
        public static string Indent(int count)
        {
            // A negative count makes PadLeft throw ArgumentOutOfRangeException; every call in this
            // class passes a constant between 0 and 15.
            return "".PadLeft(count);
        }
         /// <summary>
         /// Writes a banner of the policy name, ID and instance ID plus both times in UTC, all at
         /// indent 5, framed above and below by a rule of equals signs; it reads Policy members
         /// directly, so Policy must be set.
         /// </summary>
         void header()
        {
            sb.AppendLine("=====================================================================");
            sb.AppendLine(Indent(5) + "Policy Name : " + Policy.PolicyName);
            sb.AppendLine(Indent(5) + "Policy ID : " + Policy.PolicyID);
            sb.AppendLine(Indent(5) + "Policy Instance ID : " + Policy.PolicyInstanceID);
            sb.AppendLine(Indent(5) + "Start Time: " + Policy.StartTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine(Indent(5) + "End Time: " + Policy.EndTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("=====================================================================");
        }
        /// <summary>
        /// Returns true when no file named strFileName + ".txt" exists yet.
        /// </summary>
        bool checkFileName(string strFileName)
        {
            if (File.Exists(strFileName + ".txt"))
                return false;
            return true;
        }
        /// <summary>
        /// Builds ResultsDirectory, a backslash, the base name, an underscore, a 12-digit stamp and
        /// ".txt". Example: folder "Reports" and base name "Run" give "Reports\Run_" plus the stamp
        /// plus ".txt"; at 15:04:05 the stamp ends in 030405, the same as at 03:04:05.
        /// </summary>
        string getFileName()
        {
            // The stamp uses MMddyyhhmmss, which is 12 digits in 12-hour time with no AM/PM. Runs
            // at the same clock reading in the morning and in the afternoon produce the same name.
            string strFileNameTxt = ResultsDirectory + "\\" + FileName + '_' + DateTime.Now.ToString("MMddyyhhmmss");
            int i = 1;
            // On a name clash, "_1" is appended and ".txt" is added after it.
            if (!checkFileName(strFileNameTxt))
            {
                strFileNameTxt = strFileNameTxt + "_" + i.ToString();
                i++;
            }
            return strFileNameTxt + ".txt";
        }
        /// <summary>
        /// Appends the label and the property's value to the report buffer at the given indent. A
        /// null value leaves the label alone, for example "         Size: " with the trailing space
        /// that comes from the label.
        /// </summary>
        private void addPropertyDataLine(StringBuilder strBldr, string strLabel, PropertyData prop, int iIndent)
        {
            if (prop.Value != null)
            {
                sb.AppendLine(Indent(iIndent) + strLabel + prop.Value.ToString());
            }
            else
            {
                sb.AppendLine(Indent(iIndent) + strLabel);
            }
        }
        /// <summary>
        /// Chooses the layout by script type name, ignoring case, and the first matching branch
        /// wins. The checks on the object's own type near the end run only when no name matched.
        /// Each name branch usually handles an Array of PSObjects and falls back to ToString for
        /// anything else.
        /// </summary>
        private void typedOutput(string strScriptName, object o)
        {
            // o must be non-null, because GetType is called on it before any branch; both callers
            // in this class check for null before calling.
            string type = o.GetType().ToString();
            // Each script name below is compared ignoring case, so "filesearch" and "FileSearch"
            // select the same layout, and only the first matching branch runs.
            if (string.Compare("FileSearch", strScriptName, true) == 0)
            {
                // Example: an item with FullFileName "a.log" prints nine spaces, "a.log", four
                // spaces and then the CreationTime text on one line.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        // Each item is assumed to be a PSObject carrying FullFileName and
                        // CreationTime.
                        if (item != null) sb.AppendLine(Indent(9) + ((PSObject)item).Properties["FullFileName"].Value + "    " + ((PSObject)item).Properties["CreationTime"].Value);
                    }
                }
                else if(o is PSObject)
                {
                    sb.AppendLine(Indent(9) + ((PSObject)o).Properties["FullFileName"].Value + "    " + ((PSObject)o).Properties["CreationTime"].Value);
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("GetADGroupMembersxxxx", strScriptName, true) == 0)
            {
                if (o is Hashtable)
                {
                    foreach (string key in ((Hashtable)o).Keys)
                    {
                        if (((Hashtable)o)[key] != null)
                        {
                            DirectoryEntry d = (DirectoryEntry)((Hashtable)o)[key];
                            sb.AppendLine(Indent(9) + d.Properties["distinguishedName"].Value);
                        }
                        else
                        {
                            sb.AppendLine(Indent(9) + key + " ");
                        }
                    }
                }
                else if(o is DirectoryEntries)
                {
                    sb.AppendLine(Indent(9) + ((DirectoryEntry)o).Properties["mail"]);
                }
                else if(o is PropertyValueCollection)
                {
                    sb.AppendLine(Indent(9) + "PropertyValueCollection  " + ((PropertyValueCollection)((PropertyValueCollection)o)[3]).PropertyName);
                }
                else if(o is PSObject)
                {
                    sb.AppendLine(Indent(9) + "PSObject 5: "+ ((PropertyValueCollection)((PSObject)o).Properties["mail"].Value)[0]);
                }
                 else
                {
                   sb.AppendLine(Indent(9) + "Here I Am"  + o.ToString());
                }
            }
            else if (string.Compare("GetRegistryValues", strScriptName, true) == 0)
            {
                // Each item becomes one line: nine spaces, the name, four spaces and the value,
                // for example "         Path    C:\Tools".
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            if (item is PSObject)
                            {
                                // Array items are either PSObjects with Name and Value members or
                                // DictionaryEntry values; any other item type makes the cast
                                // throw.
                                sb.AppendLine(Indent(9) + ((PSObject)item).Members["Name"].Value + Indent(4) + ((PSObject)item).Members["Value"].Value);
                            }
                            else
                            {
                                sb.AppendLine(Indent(9) + ((DictionaryEntry)item).Key + Indent(4) + ((DictionaryEntry)item).Value);
                            }
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("SoftwareInventory", strScriptName, true) == 0)
            {
                // Three fields per line, separated by four spaces: the name, the version and the
                // SilentUninstallAvailable value, which prints as True or False when it holds a
                // bool.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            if (item is PSObject)
                            {
                                sb.AppendLine(Indent(9) + ((PSObject)item).Members["Name"].Value + Indent(4) + ((PSObject)item).Members["Version"].Value+ Indent(4) + ((PSObject)item).Members["SilentUninstallAvailable"].Value);
                            }
                            else
                            {
                                sb.AppendLine(Indent(9) + ((DictionaryEntry)item).Key + Indent(4) + ((DictionaryEntry)item).Value);
                            }
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("TestNetworkConnectivity", strScriptName, true) == 0)
            {
                // Four labelled lines per item, all at indent 9, followed by a blank line so each
                // target reads as its own block.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + "Address: "+((PSObject)item).Members["Address"].Value);
                            sb.AppendLine(Indent(9) + "StatusCode: "+((PSObject)item).Members["StatusCode"].Value);
                            sb.AppendLine(Indent(9) + "ResponseTime: "+((PSObject)item).Members["ResponseTime"].Value);
                            sb.AppendLine(Indent(9) + "Timeout: "+((PSObject)item).Members["Timeout"].Value);
                            sb.AppendLine();
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("DisconnectedMailboxes", strScriptName, true) == 0)
            {
                // The runtime type of the output is logged first, which shows in the log which of
                // the shapes below this output took.
                Logger.Info("In DisconnectedMailboxes",MODULE);
                Logger.Info("In DisconnectedMailboxes type:" + o.GetType().ToString(),MODULE);
                // A failure on any item is logged, and the remaining items of this output are
                // skipped.
                try
                {
                    // Arrays print five lines per mailbox: the display name at indent 9 and the
                    // rest at indent 11, so each mailbox reads as a block headed by its name. A
                    // value that is neither an array nor a PSObject wrapping a Hashtable writes
                    // nothing for this script type.
                    if (o is Array)
                    {
                        Logger.Info("In DisconnectedMailboxes Array",MODULE);
                        Logger.Info("In DisconnectedMailboxes Array length: " + ((Array) o).GetLength(0),MODULE);
                        foreach (object item in (Array) o)
                        {
                            if (item != null)
                            {
                                Logger.Info("element type: " + item.GetType().ToString(),MODULE);
                                sb.AppendLine(Indent(9) + "Display Name: " + Indent(4) +
                                              ((PSObject) item).Properties["DisplayName"].Value);
                                sb.AppendLine(Indent(11) + "DisconnectDate: " + Indent(4) +
                                              ((PSObject) item).Properties["DisconnectDate"].Value);
                                sb.AppendLine(Indent(11) + "Mailbox Guid: " + Indent(4) +
                                              ((PSObject) item).Properties["MailboxGuid"].Value);
                                sb.AppendLine(Indent(11) + "Database Name: " + Indent(4) +
                                              ((PSObject) item).Properties["DatabaseName"].Value);
                                sb.AppendLine(Indent(11) + "Total Item Size: " + Indent(4) +
                                              ((PSObject) item).Properties["TotalItemSize"].Value);
                            }
                        }
                    }
                    else if (o is PSObject && ((PSObject) o).BaseObject is Hashtable)
                    {
                        // A PSObject wrapping a Hashtable is expected to hold one PSObject per
                        // key, each printed with the same five lines as an array item; a null
                        // entry prints only its key and a space.
                        Logger.Info("In DisconnectedMailboxes PSObject BASE Hash",MODULE);
                        foreach (string key in ((Hashtable) ((PSObject) o).BaseObject).Keys)
                        {
                            if (((Hashtable) ((PSObject) o).BaseObject) [key] != null)
                            {
                                sb.AppendLine(Indent(9) + "Display Name: " + Indent(4) +
                                              ((PSObject) ((Hashtable) ((PSObject) o).BaseObject) [key])
                                              .Properties[
                                                  "DisplayName"].Value);
                                sb.AppendLine(Indent(11) + "DisconnectDate: " + Indent(4) +
                                              ((PSObject) ((Hashtable) ((PSObject) o).BaseObject) [key])
                                              .Properties[
                                                  "DisconnectDate"].Value);
                                sb.AppendLine(Indent(11) + "Mailbox Guid: " + Indent(4) +
                                              ((PSObject) ((Hashtable) ((PSObject) o).BaseObject) [key])
                                              .Properties[
                                                  "MailboxGuid"].Value);
                                sb.AppendLine(Indent(11) + "Database Name: " + Indent(4) +
                                              ((PSObject) ((Hashtable) ((PSObject) o).BaseObject) [key])
                                              .Properties[
                                                  "DatabaseName"].Value);
                                sb.AppendLine(Indent(11) + "Total Item Size: " + Indent(4) +
                                              ((PSObject) ((Hashtable) ((PSObject) o).BaseObject) [key])
                                              .Properties[
                                                  "TotalItemSize"].Value);
                            }
                            else
                            {
                                sb.AppendLine(Indent(9) + key + " ");
                            }
                        }
                    }
                }
                catch (Exception exp)
                {
                    Logger.Error(exp.Message,MODULE);
                }
            }
            else if (string.Compare("MailboxesLargerThanX", strScriptName, true) == 0)
            {
                // Three lines per mailbox, with the display name at indent 9 and size and storage
                // limit status at indent 11; the element type of each item is logged as it is
                // printed.
                if (o is Array)
                {
                    Logger.Info("In MailboxesLargerThanX Array",MODULE);
                    Logger.Info("In MailboxesLargerThanX Array length: " + ((Array) o).GetLength(0),MODULE);
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            Logger.Info("element type: " + item.GetType().ToString(),MODULE);
                            sb.AppendLine(Indent(9) + "Display Name         : " + Indent(4) + ((PSObject)item).Properties["DisplayName"].Value);
                            sb.AppendLine(Indent(11) + "Size                : " + Indent(4) + ((PSObject)item).Properties["Size"].Value);
                            sb.AppendLine(Indent(11) + "Storage Limit Status: " + Indent(4) + ((PSObject)item).Properties["StorageLimitStatus"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("MailboxFolderStatistics", strScriptName, true) == 0)
            {
                Logger.Info("In MailboxFolderStatistics found it",MODULE);
                // Ten labelled lines per folder item, with the name at indent 9 and the rest at
                // indent 11; there is no blank line between folders.
                if (o is Array)
                {
                    Logger.Info("In MailboxFolderStatistics Array",MODULE);
                    foreach (object item in (Array)o)
                    {
                        Logger.Info("In MailboxFolderStatistics Array length: " + ((Array) o).GetLength(0),MODULE);
                        if (item != null)
                        {
                            Logger.Info("element type: " + item.GetType().ToString(),MODULE);
                            // Every listed property must exist on the item, because a missing
                            // property gives a null member and the .Value access then throws.
                            sb.AppendLine(Indent(9) + "Name: "+Indent(4)+((PSObject) item).Properties["Name"].Value);
                            sb.AppendLine(Indent(11) + "Path: " + Indent(4) + ((PSObject) item).Properties["Path"].Value);
                            sb.AppendLine(Indent(11) + "ItemsInFolder: " + Indent(4) + ((PSObject) item).Properties["ItemsInFolder"].Value);
                            sb.AppendLine(Indent(11) + "Size: " + Indent(4) + ((PSObject) item).Properties["Size"].Value);
                            sb.AppendLine(Indent(11) + "Items In Folder And Subfolder: " + Indent(4) + ((PSObject) item).Properties["ItemsInFolderAndSubfolder"].Value);
                            sb.AppendLine(Indent(11) + "Folder And Subfolder Size: "+Indent(4)+((PSObject) item).Properties["FolderAndSubfolderSize"].Value);
                            sb.AppendLine(Indent(11) + "Oldest Item Received Date: " + Indent(4) + ((PSObject) item).Properties["OldestItemReceivedDate"].Value);
                            sb.AppendLine(Indent(11) + "Newest Item Received Date: " + Indent(4) + ((PSObject) item).Properties["NewestItemReceivedDate"].Value);
                            sb.AppendLine(Indent(11) + "Identitiy: " + Indent(4) + ((PSObject) item).Properties["Identitiy"].Value);
                            sb.AppendLine(Indent(11) + "IsValid: " + Indent(4) + ((PSObject) item).Properties["IsValid"].Value);
                            }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("MailboxPermissions", strScriptName, true) == 0)
            {
                Logger.Info("In MailboxPermissions found it",MODULE);
                // Five lines per permission entry; Deny and IsInherited print as True or False
                // when they hold bools.
                if (o is Array)
                {
                    Logger.Info("In MailboxPermissions Array",MODULE);
                    foreach (object item in (Array)o)
                    {
                        Logger.Info("In MailboxPermissions Array length: " + ((Array) o).GetLength(0),MODULE);
                        if (item != null)
                        {
                            Logger.Info("element type: " + item.GetType().ToString(),MODULE);
                            sb.AppendLine(Indent(9) + "User: "+Indent(4)+((PSObject) item).Properties["User"].Value);
                            sb.AppendLine(Indent(11) + "Identity: " + Indent(4) + ((PSObject) item).Properties["Identity"].Value);
                            sb.AppendLine(Indent(11) + "AccessRights: " + Indent(4) + ((PSObject) item).Properties["AccessRights"].Value);
                            sb.AppendLine(Indent(11) + "Deny: " + Indent(4) + ((PSObject) item).Properties["Deny"].Value);
                            sb.AppendLine(Indent(11) + "IsInherited: " + Indent(4) + ((PSObject) item).Properties["IsInherited"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("MailboxesWithMultipleAddresses",strScriptName,true) == 0)
            {
                Logger.Info("In MailboxesWithMultipleAddresses type ?",MODULE);

                // EmailAddresses is joined as a single value, so a collection prints through its
                // own ToString rather than one address per line.
                if (o is Array)
                {
                    Logger.Info("In MailboxesWithMultipleAddresses Array",MODULE);
                    Logger.Info("In MailboxesWithMultipleAddresses Array length: " + ((Array) o).GetLength(0),MODULE);
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + "Display Name: " + Indent(4) +
                                          ((PSObject) item).Properties["DisplayName"].Value);
                            sb.AppendLine(Indent(11) + "Email Addresses: " + Indent(4) +
                                          ((PSObject) item).Properties["EmailAddresses"].Value);
                            sb.AppendLine(Indent(11) + "Count: " + Indent(4) +
                                          ((PSObject) item).Properties["Count"].Value);
                            sb.AppendLine(Indent(11) + "Database Name: " + Indent(4) +
                                          ((PSObject) item).Properties["DatabaseName"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("GetEvents",strScriptName,true) == 0 || string.Compare("GetEventsById",strScriptName,true) == 0 || string.Compare("SearchEvents",strScriptName,true) == 0 )
            {
                // Arrays get a blank line before each event so that entries are separated; a
                // single PSObject uses the same five lines without that blank line.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        // Only items whose base object is an EventLogEntry are printed; other
                        // items are silently skipped.
                        if (item is PSObject)
                        {
                            Object obj = ((PSObject)item).BaseObject;
                            if (obj is EventLogEntry)
                            {
                                sb.AppendLine();
                                EventLogEntry evt = (EventLogEntry)obj;
                                // ToShortDateString follows the current culture, so the order of
                                // day and month varies by machine; TimeOfDay prints as hh:mm:ss,
                                // with any fraction of a second appended.
                                sb.AppendLine(Indent(9) + "Date: " + evt.TimeGenerated.ToShortDateString() + "       Source: " + evt.Source);
                                sb.AppendLine(Indent(9) + "Time: " + evt.TimeGenerated.TimeOfDay + "       Category: " + evt.Category);
                                sb.AppendLine(Indent(9) + "Type: " + evt.EntryType + "             EventID: " + evt.InstanceId);
                                sb.AppendLine(Indent(9) + "User: " + evt.UserName + "                    Computer: " + evt.MachineName);
                                sb.AppendLine(Indent(9) + "Description: " + evt.Message);

                            }
                        }
                    }
                }
                else if (o is PSObject)
                {
                    // A single PSObject that wraps something other than an EventLogEntry writes
                    // nothing.
                    Object obj = ((PSObject)o).BaseObject;
                    if (obj is EventLogEntry)
                    {
                        EventLogEntry evt = (EventLogEntry)obj;
                        sb.AppendLine(Indent(9) + "Date: " + evt.TimeGenerated.ToShortDateString() + "       Source: " + evt.Source);
                        sb.AppendLine(Indent(9) + "Time: " + evt.TimeGenerated.TimeOfDay + "       Category: " + evt.Category);
                        sb.AppendLine(Indent(9) + "Type: " + evt.EntryType + "             EventID: " + evt.InstanceId);
                        sb.AppendLine(Indent(9) + "User: " + evt.UserName + "                    Computer: " + evt.MachineName);
                        sb.AppendLine(Indent(9) + "Description: " + evt.Message);
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("GetPerformanceCounter",strScriptName,true) == 0)
            {
                // Each PSObject item becomes a block of Path, InstanceName, the three counter
                // values and Time, followed by a blank line; items that are not PSObjects are
                // skipped.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            if (item is PSObject)
                            {
                                sb.AppendLine(Indent(9) + "Path: " + ((PSObject)item).Members["Path"].Value);
                                sb.AppendLine(Indent(9) + "InstanceName: " + ((PSObject)item).Members["InstanceName"].Value);
                                // Null counter values print as an empty field rather than being
                                // left out, which keeps each block the same shape.
                                if (((PSObject)item).Members["CookedValue"].Value != null)
                                {
                                    sb.AppendLine(Indent(9) + "CookedValue: " + ((PSObject)item).Members["CookedValue"].Value);
                                }
                                else
                                {
                                    sb.AppendLine(Indent(9) + "CookedValue: ");
                                }
                                if (((PSObject)item).Members["RawValue"].Value != null)
                                {
                                    sb.AppendLine(Indent(9) + "RawValue: " + ((PSObject)item).Members["RawValue"].Value);
                                }
                                else
                                {
                                    sb.AppendLine(Indent(9) + "RawValue: ");
                                }
                                if (((PSObject)item).Members["CounterType"].Value != null)
                                {
                                    sb.AppendLine(Indent(9) + "CounterType: " + ((PSObject)item).Members["CounterType"].Value);
                                }
                                else
                                {
                                    sb.AppendLine(Indent(9) + "CounterType: ");
                                }
                               // TimeStamp is printed in full here, unlike the sample fallbacks at
                               // the end, which show only the time of day.
                               sb.AppendLine(Indent(9) + "Time: " + ((PSObject)item).Members["TimeStamp"].Value);
                                sb.AppendLine();
                            }
                        }
                    }
                }
                else
                {
                    // A single PSObject for this script type produces no report text at all.
                    if (o is PSObject)
                        return;
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("GetServices",strScriptName,true) == 0)
            {
                // Six unlabelled lines per service: the name at indent 9, then start mode, state,
                // status, path and process id at indent 11, with no blank line between services.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + ((PSObject)item).Members["Name"].Value);
                            sb.AppendLine(Indent(11) + ((PSObject)item).Members["StartMode"].Value);
                            sb.AppendLine(Indent(11) + ((PSObject)item).Members["State"].Value);
                            sb.AppendLine(Indent(11) + ((PSObject)item).Members["Status"].Value);
                            sb.AppendLine(Indent(11) + ((PSObject)item).Members["Path"].Value);
                            sb.AppendLine(Indent(11) + ((PSObject)item).Members["ProcessId"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("GetServiceDependencies", strScriptName, true) == 0 || string.Compare("GetServicesDependedOn", strScriptName, true) == 0)
            {
                // Status is an enum and prints by its name, such as Running or Stopped.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            // Items here are ServiceController instances directly, not PSObject
                            // wrappers.
                            sb.AppendLine(Indent(9) + ((ServiceController)item).ServiceName);
                            sb.AppendLine(Indent(11) + ((ServiceController)item).DisplayName);
                            sb.AppendLine(Indent(11) + ((ServiceController)item).Status);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("GetVolumeList", strScriptName,true) == 0)
            {
                // Three lines per volume, the name at indent 9 and the two others at indent 11; a
                // null member value leaves only the label and spacing, since concatenation turns
                // null into empty text.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + "Name: " + Indent(4) + ((PSObject)item).Members["Name"].Value);
                            sb.AppendLine(Indent(11) + "Device ID: " + Indent(4) + ((PSObject)item).Members["DeviceID"].Value);
                            sb.AppendLine(Indent(11) + "VolumeName: " + Indent(4) + ((PSObject)item).Members["VolumeName"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("TopNProcessCPUPercent", strScriptName, true) == 0)
            {
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            // {1,4} right-aligns the percentage in four characters; for example, 7
                            // prints as "   7" and 85 as "  85".
                            sb.AppendLine(Indent(9) + string.Format("{0} : {1,4}", ((PSObject)item).Members["InstanceName"].Value, ((PSObject)item).Members["CPUPercent"].Value));
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("TopNProcessMemory", strScriptName, true) == 0)
            {
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            // Indent(15) puts 15 spaces between the name and the value.
                            sb.AppendLine(Indent(9) + ((PSObject)item).Members["InstanceName"].Value + ":" + Indent(15) + ((PSObject)item).Members["CookedValue"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("GetLoggedOnUsers", strScriptName, true) == 0 || string.Compare("GetLocalUsers", strScriptName, true) == 0)
            {
                if (o is PSObject)
                {
                    // Member names are compared exactly and case-sensitively; only the member
                    // named "UserName" is printed.
                    foreach (PSMemberInfo psm in ((PSObject)o).Members)
                    {
                        if (string.Compare(psm.Name, "UserName") == 0)
                        {
                            sb.AppendLine(Indent(9) + psm.Value);
                        }
                    }
                }

                else if (o is Array)
                {
                    // In arrays, items that are not PSObjects are skipped, and UserName must hold
                    // a value because ToString is called on it.
                    foreach (object item in (Array)o)
                    {
                        if (item is PSObject)
                        {
                            sb.AppendLine(Indent(9) + ((PSMemberInfo)((PSObject)item).Members["UserName"]).Value.ToString());
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
           }
            else if (string.Compare("SQLIntegrityCheckDBTables", strScriptName, true) == 0 || string.Compare("SQLIntegrityCheckCatalog", strScriptName, true) == 0 || string.Compare("SQLIntegrityCheckDB", strScriptName, true) == 0 || string.Compare("SQLIntegrityCheckDBAllocations", strScriptName, true) == 0
                || string.Compare("SQLRebuildTableIndexes", strScriptName, true) == 0 || string.Compare("SQLReorgTableIndexes", strScriptName, true) == 0)
            {
                // Each PSObject item prints its ResultString member; any other item prints
                // o.ToString(), the text of the whole array, once for each such item.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item is PSObject)
                        {
                            sb.AppendLine(Indent(9) + ((PSObject)item).Members["ResultString"].Value);
                        }
                        else
                        {
                            sb.AppendLine(Indent(9) + o.ToString());
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("GetADGroup", strScriptName, true) == 0)
            {
                // Each PSObject item gets a block of labelled lines, all at indent 9 with no blank
                // line between groups; other items are skipped.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item is PSObject)
                        {
                            sb.AppendLine(Indent(9) + "Name: " + Indent(4) + ((PSObject)item).Members["Name"].Value);
                            sb.AppendLine(Indent(9) + "SAMAccountName: " + Indent(4) + ((PSObject)item).Members["SAMAccountName"].Value);
                            sb.AppendLine(Indent(9) + "ADSPath: " + Indent(4) + ((PSObject)item).Members["ADSPath"].Value);
                            sb.AppendLine(Indent(9) + "DistinguishedName: " + Indent(4) + ((PSObject)item).Members["DistinguishedName"].Value);
                            sb.AppendLine(Indent(9) + "InstanceType: " + Indent(4) + ((PSObject)item).Members["ObjectCategory"].Value);
                            sb.AppendLine(Indent(9) + "ObjectCategory: " + Indent(4) + ((PSObject)item).Members["ObjectCategory"].Value);
                            sb.AppendLine(Indent(9) + "CN: " + Indent(4) + ((PSObject)item).Members["CN"].Value);
                            sb.AppendLine(Indent(9) + "ObjectSID: " + Indent(4) + ((PSObject)item).Members["ObjectSID"].Value);
                            sb.AppendLine(Indent(9) + "ObjectGUID: " + Indent(4) + ((PSObject)item).Members["ObjectGUID"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("ListSQLInstances", strScriptName, true) == 0)
            {
                // One "Instance:" line per item, with four spaces between label and value.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + "Instance: " + Indent(4) + ((PSObject)item).Members["Instance"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("ListSQLDatabases", strScriptName, true) == 0)
            {
                // One "Database:" line per item, with four spaces between label and value.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + "Database: " + Indent(4) + ((PSObject)item).Members["Database"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("ListSQLPorts", strScriptName, true) == 0)
            {
                // Two lines per PSObject item, instance then port, both at indent 9, so pairs are
                // told apart only by their order.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item is PSObject)
                        {

                            sb.AppendLine(Indent(9) + "Instance: " + Indent(4) + ((PSObject)item).Members["Instance"].Value);

                            sb.AppendLine(Indent(9) + "Port: " + Indent(4) + ((PSObject)item).Members["Port"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("ListDomainControllers", strScriptName, true) == 0 || string.Compare("ListServersInDomainByOS", strScriptName, true) == 0 || string.Compare("GetADGroupMembers", strScriptName, true) == 0 || string.Compare("ListADServers", strScriptName, true) == 0
                 || string.Compare("GetADAccountAuthorizationGroup", strScriptName, true) == 0 || string.Compare("GetADAccountGroupMembership", strScriptName, true) == 0 || string.Compare("SearchADAccount", strScriptName, true) == 0)
            {
                // Seven script types share this layout: one DistinguishedName line per item at
                // indent 9, with no other fields.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + "DistinguishedName: " + Indent(4) + ((PSObject)item).Members["DistinguishedName"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("ListNetworkShares", strScriptName, true) == 0)
            {
                // A blank line opens each share block, followed by the name, description and path
                // at indent 9.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine();
                            sb.AppendLine(Indent(9) + "Name" + Indent(4) + ((PSObject)item).Members["Name"].Value);
                            sb.AppendLine(Indent(9) + "Description: " + Indent(4) + ((PSObject)item).Members["Description"].Value);
                            sb.AppendLine(Indent(9) + "Path: " + Indent(4) + ((PSObject)item).Members["Path"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }

            else if (string.Compare("TrustList", strScriptName, true) == 0)
            {
                // Same block shape as the share listing: a blank line, then source, target, type
                // and direction.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine();
                            sb.AppendLine(Indent(9) + "Source: " + Indent(4) + ((PSObject)item).Members["Source"].Value);
                            sb.AppendLine(Indent(9) + "Target" + Indent(4) + ((PSObject)item).Members["Target"].Value);
                            sb.AppendLine(Indent(9) + "Type: " + Indent(4) + ((PSObject)item).Members["Type"].Value);
                            sb.AppendLine(Indent(9) + "Direction: " + Indent(4) + ((PSObject)item).Members["Direction"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("HotFix", strScriptName, true) == 0)
            {
                // A blank line, then four lines per update: its id, description, install date and
                // installer.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine();
                            sb.AppendLine(Indent(9) + "Hot Fix ID: " + Indent(4) + ((PSObject)item).Members["HotFixID"].Value);
                            sb.AppendLine(Indent(9) + "Description" + Indent(4) + ((PSObject)item).Members["Description"].Value);
                            sb.AppendLine(Indent(9) + "Install Date: " + Indent(4) + ((PSObject)item).Members["InstallDate"].Value);
                            sb.AppendLine(Indent(9) + "Installed By: " + Indent(4) + ((PSObject)item).Members["InstalledBy"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("NetworkAdapterInformation", strScriptName, true) == 0)
            {
                // Eighteen lines per adapter and then a blank line. The labels are padded to
                // twenty characters before the colon so the values line up, except the last one,
                // which is longer; a member that holds an array prints as its type name, such as
                // System.String[].
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + "Device Id           :" + Indent(4) + ((PSObject)item).Members["DeviceId"].Value);
                            sb.AppendLine(Indent(9) + "Adapter Type        :" + Indent(4) + ((PSObject)item).Members["AdapterType"].Value);
                            sb.AppendLine(Indent(9) + "Description         :" + Indent(4) + ((PSObject)item).Members["Description"].Value);
                            sb.AppendLine(Indent(9) + "NetConnection Id    :" + Indent(4) + ((PSObject)item).Members["NetConnectionId"].Value);
                            sb.AppendLine(Indent(9) + "Service Name        :" + Indent(4) + ((PSObject)item).Members["ServiceName"].Value);
                            sb.AppendLine(Indent(9) + "Product Name        :" + Indent(4) + ((PSObject)item).Members["ProductName"].Value);
                            sb.AppendLine(Indent(9) + "Index               :" + Indent(4) + ((PSObject)item).Members["Index"].Value);
                            sb.AppendLine(Indent(9) + "DNS Host Name       :" + Indent(4) + ((PSObject)item).Members["DNSHostName"].Value);
                            sb.AppendLine(Indent(9) + "Caption             :" + Indent(4) + ((PSObject)item).Members["Caption"].Value);
                            sb.AppendLine(Indent(9) + "Description         :" + Indent(4) + ((PSObject)item).Members["ConfigurationDescription"].Value);
                            sb.AppendLine(Indent(9) + "IPAddress           :" + Indent(4) + ((PSObject)item).Members["IPAddress"].Value);
                            sb.AppendLine(Indent(9) + "DHCP Enabled        :" + Indent(4) + ((PSObject)item).Members["DHCPEnabled"].Value);
                            sb.AppendLine(Indent(9) + "Default IP Gateway  :" + Indent(4) + ((PSObject)item).Members["DefaultIPGateway"].Value);
                            sb.AppendLine(Indent(9) + "DNSServerSearchOrder:" + Indent(4) + ((PSObject)item).Members["DNSServerSearchOrder"].Value);
                            sb.AppendLine(Indent(9) + "WINS Primary Server :" + Indent(4) + ((PSObject)item).Members["WINSPrimaryServer"].Value);
                            sb.AppendLine(Indent(9) + "WINSSecondary Server:" + Indent(4) + ((PSObject)item).Members["WINSSecondaryServer"].Value);
                            sb.AppendLine(Indent(9) + "macaddress          :" + Indent(4) + ((PSObject)item).Members["macaddress"].Value);
                            sb.AppendLine(Indent(9) + "DNSDomainSuffixSearchOrder: " + Indent(4) + ((PSObject)item).Members["DNSDomainSuffixSearchOrder"].Value);
                            sb.AppendLine();
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }

            else if (string.Compare("DNSServerIPs", strScriptName, true) == 0)
            {
                // Two lines and a blank line per adapter, with the address at indent 9 and the DNS
                // search order at indent 11.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + "Adapter IPAddress           :" + Indent(4) + ((PSObject)item).Members["IPAddress"].Value);
                            sb.AppendLine(Indent(11) + "DNSServerSearchOrder:" + Indent(4) + ((PSObject)item).Members["DNSServerSearchOrder"].Value);
                            sb.AppendLine();
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("ZonesList", strScriptName, true) == 0)
            {
                Logger.Info("ZonesList: " , MODULE);
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        Logger.Info(("ZonesList: " + (item != null ? item.GetType().ToString() : "null")), MODULE);
                        // The try is per item, so one malformed zone is logged and the other zones
                        // are still written.
                        try
                        {
                            if (item != null)
                            {
                                Logger.Info(("ZonesList writing object"), MODULE);
                                // The blank line is written before the cast, so it stays in the
                                // report even if the cast below throws.
                                sb.AppendLine();
                                PSObject uncastedPSObject = (PSObject)item;
                                if (uncastedPSObject != null)
                                {
                                    // Each zone field is printed only when it has a value, so
                                    // zones can show different sets of lines.
                                    if (uncastedPSObject.Members["Name"].Value != null)
                                        sb.AppendLine(Indent(5) + "Name\t\t\t\t:" + Indent(4) + uncastedPSObject.Members["Name"].Value);

                                    // Only the Name line uses indent 5 and every other field uses
                                    // 9, so each zone's name stands out to the left of its
                                    // details; the labels contain tab characters, so their
                                    // alignment depends on the viewer's tab width.
                                    if (uncastedPSObject.Members["Aging"].Value != null)
                                        sb.AppendLine(Indent(9) + "Aging\t\t\t\t:" + Indent(4) + uncastedPSObject.Members["Aging"].Value);

                                    if (uncastedPSObject.Members["AllowUpdate"].Value != null)
                                        sb.AppendLine(Indent(9) + "Allow Update\t\t\t:" + Indent(4) + uncastedPSObject.Members["AllowUpdate"].Value);

                                    if (uncastedPSObject.Members["AutoCreated"].Value != null)
                                        sb.AppendLine(Indent(9) + "Auto Created\t\t\t:" + Indent(4) + uncastedPSObject.Members["AutoCreated"].Value);

                                    if (uncastedPSObject.Members["DataFile"].Value != null)
                                        sb.AppendLine(Indent(9) + "Data File\t\t\t\t:" + Indent(4) + uncastedPSObject.Members["DataFile"].Value);

                                    if (uncastedPSObject.Members["DisableWINS"].Value != null)
                                        sb.AppendLine(Indent(9) + "Disable WINS\t\t\t\t:" + Indent(4) + uncastedPSObject.Members["DisableWINS"].Value);

                                    if (uncastedPSObject.Members["DnsServerName"].Value != null)
                                        sb.AppendLine(Indent(9) + "Dns Server Name\t\t\t:" + Indent(4) + uncastedPSObject.Members["DnsServerName"].Value);

                                    if (uncastedPSObject.Members["DsIntegrated"].Value != null)
                                        sb.AppendLine(Indent(9) + "DsIntegrated\t\t\t:" + Indent(4) + uncastedPSObject.Members["DsIntegrated"].Value);

                                    if (uncastedPSObject.Members["Notify"].Value != null)
                                        sb.AppendLine(Indent(9) + "Notify\t\t\t\t:" + Indent(4) + uncastedPSObject.Members["Notify"].Value);

                                    if (uncastedPSObject.Members["Paused"].Value != null)
                                        sb.AppendLine(Indent(9) + "Paused\t\t\t\t:" + Indent(4) + uncastedPSObject.Members["Paused"].Value);

                                    if (uncastedPSObject.Members["Reverse"].Value != null)
                                        sb.AppendLine(Indent(9) + "Reverse\t\t\t\t:" + Indent(4) + uncastedPSObject.Members["Reverse"].Value);

                                    if (uncastedPSObject.Members["SecureSecondaries"].Value != null)
                                        sb.AppendLine(Indent(9) + "Secure Secondaries\t\t\t\t:" + Indent(4) + uncastedPSObject.Members["SecureSecondaries"].Value);

                                    if (uncastedPSObject.Members["UseWins"].Value != null)
                                        sb.AppendLine(Indent(9) + "Use Wins\t\t\t\t:" + Indent(4) + uncastedPSObject.Members["UseWins"].Value);

                                    if (uncastedPSObject.Members["ZoneType"].Value != null)
                                        sb.AppendLine(Indent(9) + "Zone Type\t\t\t\t:" + Indent(4) + uncastedPSObject.Members["ZoneType"].Value);

                                    if (uncastedPSObject.Members["Shutdown"].Value != null)
                                        sb.AppendLine(Indent(9) + "Shutdown\t\t\t\t:" + Indent(4) + uncastedPSObject.Members["Shutdown"].Value);

                                }
                            }
                        }
                        catch (Exception exp)
                        {
                            Logger.Error(exp,MODULE);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }

            }
            else if (string.Compare("GetMappedDrives", strScriptName, true) == 0)
            {
                // A single PSObject prints only its member named exactly "Name"; array items print
                // name, provider and user on one line, separated by a fixed run of spaces.
                if (o is PSObject)
                {
                    foreach (PSMemberInfo psm in ((PSObject)o).Members)
                    {
                        if (string.Compare(psm.Name, "Name") == 0)
                        {
                            sb.AppendLine(Indent(9) + psm.Value);
                        }
                    }
                }

                else if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item is PSObject)
                        {
                            // Each of the three members must be non-null, because ToString is
                            // called on each.
                            sb.AppendLine(Indent(9) + ((PSMemberInfo)((PSObject)item).Members["Name"]).Value.ToString() + "               " + ((PSMemberInfo)((PSObject)item).Members["ProviderName"]).Value.ToString() + "               " + ((PSMemberInfo)((PSObject)item).Members["UserName"]).Value.ToString());
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("SplitString", strScriptName, true) == 0)
            {
                // A single PSObject prints each member named exactly "Value"; array items print
                // their Value member one per line, and items that are not PSObjects are skipped.
                if (o is PSObject)
                {
                    foreach (PSMemberInfo psm in ((PSObject)o).Members)
                    {
                        if (string.Compare(psm.Name, "Value") == 0)
                        {
                            sb.AppendLine(Indent(9) + psm.Value);
                        }
                    }
                }

                else if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item is PSObject)
                        {
                            sb.AppendLine(Indent(9) + ((PSMemberInfo)((PSObject)item).Members["Value"]).Value.ToString());

                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("ListFTPFiles", strScriptName, true) == 0)
            {
                // Same pattern as SplitString, using the RemoteObject member: one line per remote
                // entry.
                if (o is PSObject)
                {
                    foreach (PSMemberInfo psm in ((PSObject)o).Members)
                    {
                        if (string.Compare(psm.Name, "RemoteObject") == 0)
                        {
                            sb.AppendLine(Indent(9) + psm.Value);
                        }
                    }
                }
                else if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item is PSObject)
                        {
                            sb.AppendLine(Indent(9) + ((PSMemberInfo)((PSObject)item).Members["RemoteObject"]).Value.ToString());

                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("GetDefaultBrowser", strScriptName, true) == 0)
            {
                // A single object and an array of objects are printed the same way, one "Account:
                // Browser" line each.
                if (o is PSObject)
                {
                    sb.AppendLine(Indent(9) + ((PSObject)o).Members["Account"].Value.ToString() + ": " + ((PSObject)o).Members["Browser"].Value.ToString());
                }
                else if (o is Array)
                {
                    // Array items are neither null-checked nor type-checked here, so each must be
                    // a PSObject whose Account and Browser members hold values.
                    foreach (object item in (Array)o)
                    {
                        sb.AppendLine(Indent(9) + ((PSObject)item).Members["Account"].Value.ToString() + ": " + ((PSObject)item).Members["Browser"].Value.ToString());
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("GetAvailableWindowsUpdates", strScriptName, true) == 0)
            {
                // Same pattern again with the Title member: one line per available update, whether
                // the output is a single object or an array.
                if (o is PSObject)
                {
                    foreach (PSMemberInfo psm in ((PSObject)o).Members)
                    {
                        if (string.Compare(psm.Name, "Title") == 0)
                        {
                            sb.AppendLine(Indent(9) + psm.Value);
                        }
                    }
                }
                else if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item is PSObject)
                        {
                            sb.AppendLine(Indent(9) + ((PSMemberInfo)((PSObject)item).Members["Title"]).Value.ToString());

                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("GetFilePermissions", strScriptName, true) == 0 || string.Compare("GetFolderPermissions", strScriptName, true) == 0)
            {
                // Three lines and a blank line per access rule: identity, rights and allow or deny
                // type; each member must hold a value, because ToString is called on it.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + "Identity: " + ((PSObject)item).Members["IdentityReference"].Value.ToString());
                            sb.AppendLine(Indent(9) + "FileSystemAccessRight: " + ((PSObject)item).Members["FileSystemAccessRight"].Value.ToString());
                            sb.AppendLine(Indent(9) + "AccessControlType: " + ((PSObject)item).Members["AccessControlType"].Value.ToString());
                            sb.AppendLine();
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("SQLDatabaseDefragmentationLevel", strScriptName, true) == 0)
            {
                // Three lines and a blank line per index: the table, the index name and its
                // fragmentation value.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + "TableName: " + ((PSObject)item).Members["TableName"].Value.ToString());
                            sb.AppendLine(Indent(9) + "Index_Name: " + ((PSObject)item).Members["Index_Name"].Value.ToString());
                            sb.AppendLine(Indent(9) + "Fragmentation: " + ((PSObject)item).Members["Fragmentation"].Value.ToString());
                            sb.AppendLine();
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("FindTopNFilesBySize", strScriptName, true) == 0)
            {
                // A blank line, then the file name and its size, each label followed by four
                // spaces.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine();
                            sb.AppendLine(Indent(9) + "File Name  :" + Indent(4) + ((PSObject)item).Members["FullFileName"].Value);
                            sb.AppendLine(Indent(9) + "Size  :" + Indent(4) + ((PSObject)item).Members["Size"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("FindTopNNewestFiles", strScriptName, true) == 0 || string.Compare("FindTopNOldestFiles", strScriptName, true) == 0)
            {
                // Same block as the size listing, with the creation time in place of the size;
                // both script names share it.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine();
                            sb.AppendLine(Indent(9) + "File Name  :" + Indent(4) + ((PSObject)item).Members["FullFileName"].Value);
                            sb.AppendLine(Indent(9) + "Creation Time  :" + Indent(4) + ((PSObject)item).Members["CreationTime"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("SQLIntegrityCheckDBTables", strScriptName, true) == 0)
            {
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + "ResultString: " + Indent(4) + ((PSObject)item).Members["ResultString"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("ReplicationSummary", strScriptName, true) == 0)
            {
                // Each item carries ready-made text in SummaryString, which is printed as one line
                // at indent 9.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + ((PSObject)item).Members["SummaryString"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("InboundQueue", strScriptName, true) == 0)
            {
                // Each item's QueueString is printed as one line, with no labels added.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + ((PSObject)item).Members["QueueString"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("Replicate", strScriptName, true) == 0)
            {
                // Each item's ReplicationString is printed as one line, with no labels added.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + ((PSObject)item).Members["ReplicationString"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("Synchronize", strScriptName, true) == 0)
            {
                // Each item's SyncString is printed as one line, with no labels added.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + ((PSObject)item).Members["SyncString"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("HighestCommittedUSN", strScriptName, true) == 0)
            {
                // Each item's USNString is printed as one line, with no labels added.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + ((PSObject)item).Members["USNString"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("ConnectionObjects", strScriptName, true) == 0)
            {
                // Each item's ConnString is printed as one line, with no labels added.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + ((PSObject)item).Members["ConnString"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("ReplicationPartners", strScriptName, true) == 0)
            {
                Logger.Info("In ReplicationPartners ", MODULE);
                // Ten labelled lines per partner link, all at indent 9, covering both ends, the
                // naming context, the transport and the failure and success history.
                if (o is Array)
                {
                    Logger.Info("In ReplicationPartners ARRAY", MODULE);
                    foreach (object item in (Array)o)
                    {
                        Logger.Info("In ReplicationPartners ELEMENT type: " + item.GetType().ToString(), MODULE);
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + "Destination DC: " + Indent(4) + ((PSObject)item).Members["DestinationDC"].Value);
                            sb.AppendLine(Indent(9) + "Destination DC Site: " + Indent(4) + ((PSObject)item).Members["DestinationDCSite"].Value);
                            sb.AppendLine(Indent(9) + "Naming Context: " + Indent(4) + ((PSObject)item).Members["NamingContext"].Value);
                            sb.AppendLine(Indent(9) + "Transport Type: " + Indent(4) + ((PSObject)item).Members["TransportType"].Value);
                            sb.AppendLine(Indent(9) + "Source DC Site: " + Indent(4) + ((PSObject)item).Members["SourceDCSite"].Value);
                            sb.AppendLine(Indent(9) + "Source DC: " + Indent(4) + ((PSObject)item).Members["SourceDC"].Value);
                            sb.AppendLine(Indent(9) + "Number of Failures: " + Indent(4) + ((PSObject)item).Members["NumberofFailures"].Value);
                            sb.AppendLine(Indent(9) + "Last Failure Time: " + Indent(4) + ((PSObject)item).Members["LastFailureTime"].Value);
                            sb.AppendLine(Indent(9) + "Last Success Time: " + Indent(4) + ((PSObject)item).Members["LastSuccessTime"].Value);
                            sb.AppendLine(Indent(9) + "Last Failure Status: " + Indent(4) + ((PSObject)item).Members["LastFailureStatus"].Value);
                        }
                        // The blank separator is written for every element, including null ones.
                        sb.AppendLine();
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }

            else if (string.Compare("NetworkStatistics", strScriptName, true) == 0)
            {
                Logger.Info("In NetworkStatistics ", MODULE);
                // Eight lines per connection followed by a blank line: protocol, both endpoints
                // with ports, state, process id and process name.
                if (o is Array)
                {
                    Logger.Info("In NetworkStatistics ARRAY", MODULE);
                    foreach (object item in (Array)o)
                    {
                        Logger.Info("In NetworkStatistics ELEMENT type: " + item.GetType().ToString(), MODULE);
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + "Protocol: " + Indent(4) + ((PSObject)item).Members["Protocol"].Value);
                            sb.AppendLine(Indent(9) + "Local Address: " + Indent(4) + ((PSObject)item).Members["LocalAddress"].Value);
                            sb.AppendLine(Indent(9) + "Local Port: " + Indent(4) + ((PSObject)item).Members["LocalPort"].Value);
                            sb.AppendLine(Indent(9) + "Remote Address: " + Indent(4) + ((PSObject)item).Members["RemoteAddress"].Value);
                            sb.AppendLine(Indent(9) + "Remote Port: " + Indent(4) + ((PSObject)item).Members["RemotePort"].Value);
                            sb.AppendLine(Indent(9) + "State: " + Indent(4) + ((PSObject)item).Members["State"].Value);
                            sb.AppendLine(Indent(9) + "PID: " + Indent(4) + ((PSObject)item).Members["PID"].Value);
                            sb.AppendLine(Indent(9) + "Process Name: " + Indent(4) + ((PSObject)item).Members["ProcessName"].Value);

                        }
                        sb.AppendLine();
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }


            else if (string.Compare("ListLocalProfiles", strScriptName, true) == 0)
            {
                // Three lines and a blank line per profile; each member must hold a value, because
                // ToString is called on it.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + "ProfileImagePath: " + ((PSObject)item).Members["ProfileImagePath"].Value.ToString() );
                            sb.AppendLine(Indent(9) + "SID: " + ((PSObject)item).Members["SID"].Value.ToString());
                            sb.AppendLine(Indent(9) + "UserName: " + ((PSObject)item).Members["UserName"].Value.ToString());
                            sb.AppendLine();
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("GetWindowsFeatures", strScriptName, true) == 0)
            {
                // Name and state per feature, then a blank line; both members must hold values.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + "Name: " + ((PSObject)item).Members["Name"].Value.ToString());
                            sb.AppendLine(Indent(9) + "State: " + ((PSObject)item).Members["State"].Value.ToString());
                            sb.AppendLine();
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("GetPrintQueueStatistics", strScriptName, true) == 0)
            {
                // Twenty-two labelled lines per queue in the order listed, then a blank line;
                // every member must hold a value, because ToString is called on each.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + "AddNetworkPrinterCalls: " + ((PSObject)item).Members["AddNetworkPrinterCalls"].Value.ToString());
                            sb.AppendLine(Indent(9) + "BytesPrintedPerSec: " + ((PSObject)item).Members["BytesPrintedPerSec"].Value.ToString());
                            sb.AppendLine(Indent(9) + "Caption: " + ((PSObject)item).Members["Caption"].Value.ToString());
                            sb.AppendLine(Indent(9) + "Description: " + ((PSObject)item).Members["Description"].Value.ToString());
                            sb.AppendLine(Indent(9) + "EnumerateNetworkPrinterCalls: " + ((PSObject)item).Members["EnumerateNetworkPrinterCalls"].Value.ToString());
                            sb.AppendLine(Indent(9) + "Frequency_PerfTime: " + ((PSObject)item).Members["Frequency_PerfTime"].Value.ToString());
                            sb.AppendLine(Indent(9) + "Frequency_Sys100NS: " + ((PSObject)item).Members["Frequency_Sys100NS"].Value.ToString());
                            sb.AppendLine(Indent(9) + "Frequency_Object: " + ((PSObject)item).Members["Frequency_Object"].Value.ToString());
                            sb.AppendLine(Indent(9) + "JobErrors: " + ((PSObject)item).Members["JobErrors"].Value.ToString());
                            sb.AppendLine(Indent(9) + "Jobs: " + ((PSObject)item).Members["Jobs"].Value.ToString());
                            sb.AppendLine(Indent(9) + "JobsSpooling: " + ((PSObject)item).Members["JobsSpooling"].Value.ToString());
                            sb.AppendLine(Indent(9) + "MaxJobsSpooling: " + ((PSObject)item).Members["MaxJobsSpooling"].Value.ToString());
                            sb.AppendLine(Indent(9) + "MaxReferences: " + ((PSObject)item).Members["MaxReferences"].Value.ToString());
                            sb.AppendLine(Indent(9) + "Name: " + ((PSObject)item).Members["Name"].Value.ToString());
                            sb.AppendLine(Indent(9) + "NotReadyErrors: " + ((PSObject)item).Members["NotReadyErrors"].Value.ToString());
                            sb.AppendLine(Indent(9) + "OutOfPaperErrors: " + ((PSObject)item).Members["OutOfPaperErrors"].Value.ToString());
                            sb.AppendLine(Indent(9) + "References: " + ((PSObject)item).Members["References"].Value.ToString());
                            sb.AppendLine(Indent(9) + "Timestamp_Object: " + ((PSObject)item).Members["Timestamp_Object"].Value.ToString());
                            sb.AppendLine(Indent(9) + "Timestamp_PerfTime: " + ((PSObject)item).Members["Timestamp_PerfTime"].Value.ToString());
                            sb.AppendLine(Indent(9) + "Timestamp_Sys100NS: " + ((PSObject)item).Members["Timestamp_Sys100NS"].Value.ToString());
                            sb.AppendLine(Indent(9) + "TotalJobsPrinted: " + ((PSObject)item).Members["TotalJobsPrinted"].Value.ToString());
                            sb.AppendLine(Indent(9) + "TotalPagesPrinted: " + ((PSObject)item).Members["TotalPagesPrinted"].Value.ToString());
                            sb.AppendLine();
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("LogicalDisk",strScriptName,true) == 0)
            {
                // Only arrays get the WMI layout; a single object falls through to the ToString
                // line below. A blank line follows every array element, whether or not it was a
                // PSObject.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item is PSObject)
                        {
                            // The base object must be a WMI object; a PSObject wrapping anything
                            // else makes the cast throw.
                            if(((ManagementBaseObject)((PSObject) item).BaseObject).Properties != null)
                            {
                                // Nine properties per disk are written through
                                // addPropertyDataLine, each at indent 9; a property without a
                                // value shows only its label.
                                PropertyDataCollection properties = ((ManagementBaseObject)((PSObject) item).BaseObject).Properties;
                                addPropertyDataLine(sb,"Device ID: ", properties["DeviceID"],9);
                                addPropertyDataLine(sb,"Drive Type: ", properties["DriveType"],9);
                                addPropertyDataLine(sb,"Description: ", properties["Description"],9);
                                addPropertyDataLine(sb,"Provider Name: ", properties["ProviderName"],9);
                                addPropertyDataLine(sb,"Free Space: ", properties["FreeSpace"],9);
                                addPropertyDataLine(sb,"Size: ", properties["Size"],9);
                                addPropertyDataLine(sb,"Volume Name: ", properties["VolumeName"],9);
                                addPropertyDataLine(sb,"File System: ", properties["FileSystem"],9);
                                addPropertyDataLine(sb,"Status: ", properties["Status"],9);
                            }
                        }
                        sb.AppendLine();
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("PhysicalMemory",strScriptName,true) == 0)
            {
                // Arrays and single objects print the same seven properties; only the array path
                // adds a blank line after each element.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item is PSObject)
                        {
                            if(((ManagementBaseObject)((PSObject) item).BaseObject).Properties != null)
                            {
                                PropertyDataCollection properties = ((ManagementBaseObject)((PSObject) item).BaseObject).Properties;
                                addPropertyDataLine(sb,"Description: ", properties["Description"],9);
                                addPropertyDataLine(sb,"Bank Label: ", properties["BankLabel"],9);
                                addPropertyDataLine(sb,"Capacity: ", properties["Capacity"],9);
                                addPropertyDataLine(sb,"Form Factor: ", properties["FormFactor"],9);
                                addPropertyDataLine(sb,"Type Detail: ", properties["TypeDetail"],9);
                                addPropertyDataLine(sb,"Data Width: ", properties["DataWidth"],9);
                                addPropertyDataLine(sb,"Status: ", properties["Status"],9);
                            }
                        }
                        sb.AppendLine();
                    }
                }
                else if(o is PSObject)
                {
                    if(((ManagementBaseObject)((PSObject) o).BaseObject).Properties != null)
                            {
                        PropertyDataCollection properties = ((ManagementBaseObject)((PSObject) o).BaseObject).Properties;
                        addPropertyDataLine(sb,"Description: ", properties["Description"],9);
                        addPropertyDataLine(sb,"Bank Label: ", properties["BankLabel"],9);
                        addPropertyDataLine(sb,"Capacity: ", properties["Capacity"],9);
                        addPropertyDataLine(sb,"Form Factor: ", properties["FormFactor"],9);
                        addPropertyDataLine(sb,"Type Detail: ", properties["TypeDetail"],9);
                        addPropertyDataLine(sb,"Data Width: ", properties["DataWidth"],9);
                        addPropertyDataLine(sb,"Status: ", properties["Status"],9);
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("Processor",strScriptName,true) == 0)
            {
                // Here the blank line comes once after the whole array, so consecutive processors
                // print as one continuous run of lines.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item is PSObject)
                        {
                            if(((ManagementBaseObject)((PSObject) item).BaseObject).Properties != null)
                            {
                                PropertyDataCollection properties = ((ManagementBaseObject)((PSObject) item).BaseObject).Properties;
                                addPropertyDataLine(sb,"Name: ", properties["Name"],9);
                                addPropertyDataLine(sb,"Manufacturer: ", properties["Manufacturer"],9);
                                addPropertyDataLine(sb,"Device ID: ", properties["DeviceID"],9);
                                addPropertyDataLine(sb,"Description: ", properties["Description"],9);
                                addPropertyDataLine(sb,"Family: ", properties["Family"],9);
                                addPropertyDataLine(sb,"CurrentClockSpeed: ", properties["CurrentClockSpeed"],9);
                                addPropertyDataLine(sb,"MaxClockSpeed: ", properties["MaxClockSpeed"],9);
                                addPropertyDataLine(sb,"L2CacheSize: ", properties["L2CacheSize"],9);
                                addPropertyDataLine(sb,"SocketDesignation: ", properties["SocketDesignation"],9);
                                addPropertyDataLine(sb,"UpgradeMethod: ", properties["UpgradeMethod"],9);
                            }
                        }
                    }
                    sb.AppendLine();
                }
                else if(o is PSObject)
                {
                    if(((ManagementBaseObject)((PSObject) o).BaseObject).Properties != null)
                    {
                        PropertyDataCollection properties = ((ManagementBaseObject)((PSObject) o).BaseObject).Properties;
                        addPropertyDataLine(sb,"Name: ", properties["Name"],9);
                        addPropertyDataLine(sb,"Manufacturer: ", properties["Manufacturer"],9);
                        addPropertyDataLine(sb,"Device ID: ", properties["DeviceID"],9);
                        addPropertyDataLine(sb,"Description: ", properties["Description"],9);
                        addPropertyDataLine(sb,"Family: ", properties["Family"],9);
                        addPropertyDataLine(sb,"CurrentClockSpeed: ", properties["CurrentClockSpeed"],9);
                        addPropertyDataLine(sb,"MaxClockSpeed: ", properties["MaxClockSpeed"],9);
                        addPropertyDataLine(sb,"L2CacheSize: ", properties["L2CacheSize"],9);
                        addPropertyDataLine(sb,"SocketDesignation: ", properties["SocketDesignation"],9);
                        addPropertyDataLine(sb,"UpgradeMethod: ", properties["UpgradeMethod"],9);
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }

            else if (string.Compare("CDRom",strScriptName,true) == 0)
            {
                // As with processors, the blank line is written once after the whole array rather
                // than after each drive.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item is PSObject)
                        {
                            if(((ManagementBaseObject)((PSObject) item).BaseObject).Properties != null)
                            {
                                PropertyDataCollection properties = ((ManagementBaseObject)((PSObject) item).BaseObject).Properties;
                                addPropertyDataLine(sb,"Name: ", properties["Name"],9);
                                addPropertyDataLine(sb,"Drive: ", properties["Drive"],9);
                                addPropertyDataLine(sb,"Manufacturer: ", properties["Manufacturer"],9);
                                addPropertyDataLine(sb,"Media Loaded: ", properties["MediaLoaded"],9);
                                addPropertyDataLine(sb,"Media Type: ", properties["MediaType"],9);
                                addPropertyDataLine(sb,"Mfr Assigned Revision Level: ", properties["MfrAssignedRevisionLevel"],9);
                                addPropertyDataLine(sb,"Status: ", properties["Status"],9);
                            }
                        }
                    }
                    sb.AppendLine();
                }
                else if(o is PSObject)
                {
                    if(((ManagementBaseObject)((PSObject) o).BaseObject).Properties != null)
                    {
                        PropertyDataCollection properties = ((ManagementBaseObject)((PSObject) o).BaseObject).Properties;
                        addPropertyDataLine(sb,"Name: ", properties["Name"],9);
                        addPropertyDataLine(sb,"Drive: ", properties["Drive"],9);
                        addPropertyDataLine(sb,"Manufacturer: ", properties["Manufacturer"],9);
                        addPropertyDataLine(sb,"Media Loaded: ", properties["MediaLoaded"],9);
                        addPropertyDataLine(sb,"Media Type: ", properties["MediaType"],9);
                        addPropertyDataLine(sb,"Mfr Assigned Revision Level: ", properties["MfrAssignedRevisionLevel"],9);
                        addPropertyDataLine(sb,"Status: ", properties["Status"],9);
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("DesktopMonitor",strScriptName,true) == 0)
            {
                // No blank lines are written in this branch, so several monitors print as one
                // continuous list of properties.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item is PSObject)
                        {
                            if(((ManagementBaseObject)((PSObject) item).BaseObject).Properties != null)
                            {
                                PropertyDataCollection properties = ((ManagementBaseObject)((PSObject) item).BaseObject).Properties;
                                addPropertyDataLine(sb,"MonitorManufacturer: ", properties["MonitorManufacturer"],9);
                                addPropertyDataLine(sb,"MonitorType: ", properties["MonitorType"],9);
                                addPropertyDataLine(sb,"PixelsPerXLogicalInch: ", properties["PixelsPerXLogicalInch"],9);
                                addPropertyDataLine(sb,"PixelsPerYLogicalInch: ", properties["PixelsPerYLogicalInch"],9);
                                addPropertyDataLine(sb,"ScreenHeight: ", properties["ScreenHeight"],9);
                                addPropertyDataLine(sb,"ScreenWidth: ", properties["ScreenWidth"],9);
                                addPropertyDataLine(sb,"Status: ", properties["Status"],9);
                            }
                        }
                    }
                }
                else if(o is PSObject)
                {
                    if(((ManagementBaseObject)((PSObject) o).BaseObject).Properties != null)
                    {
                        PropertyDataCollection properties = ((ManagementBaseObject)((PSObject) o).BaseObject).Properties;
                        addPropertyDataLine(sb,"MonitorManufacturer: ", properties["MonitorManufacturer"],9);
                        addPropertyDataLine(sb,"MonitorType: ", properties["MonitorType"],9);
                        addPropertyDataLine(sb,"PixelsPerXLogicalInch: ", properties["PixelsPerXLogicalInch"],9);
                        addPropertyDataLine(sb,"PixelsPerYLogicalInch: ", properties["PixelsPerYLogicalInch"],9);
                        addPropertyDataLine(sb,"ScreenHeight: ", properties["ScreenHeight"],9);
                        addPropertyDataLine(sb,"ScreenWidth: ", properties["ScreenWidth"],9);
                        addPropertyDataLine(sb,"Status: ", properties["Status"],9);
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("USBDevices",strScriptName,true) == 0)
            {
                Logger.Info("In USBDevices O type: " + o.GetType().ToString(), MODULE);
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        Logger.Info("In USBDevices ELEMENT type: " + item.GetType().ToString(), MODULE);
                        // Unlike the other WMI branches, USB items are expected as bare
                        // ManagementObject values. Items of any other type leave only the blank
                        // separator.
                        if (item is ManagementObject)
                        {
                            if(((ManagementObject) item).Properties != null)
                            {
                                // Five properties per device, each through addPropertyDataLine at
                                // indent 9.
                                PropertyDataCollection properties = ((ManagementObject)item).Properties;
                                addPropertyDataLine(sb,"Description: ", properties["Description"],9);
                                addPropertyDataLine(sb,"Device ID: ", properties["DeviceID"],9);
                                addPropertyDataLine(sb,"Manufacturer: ", properties["Manufacturer"],9);
                                addPropertyDataLine(sb,"Service: ", properties["Service"],9);
                                addPropertyDataLine(sb,"Status: ", properties["Status"],9);
                            }
                        }
                        sb.AppendLine();
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("Battery",strScriptName,true) == 0)
            {
                // Only a single wrapped WMI object is printed as battery details; any other
                // PSObject writes nothing.
                if (o is PSObject)
                {
                    // An array is not a PSObject, so it reaches the ToString line below, which
                    // prints its type name.
                    if(((PSObject) o).BaseObject is ManagementBaseObject)
                    {
                        if (((ManagementBaseObject) ((PSObject) o).BaseObject).Properties != null)
                        {
                            PropertyDataCollection properties =
                                ((ManagementBaseObject) ((PSObject) o).BaseObject).Properties;
                            addPropertyDataLine(sb, "Description: ", properties["Description"], 9);
                            addPropertyDataLine(sb, "Device ID: ", properties["DeviceID"], 9);
                            addPropertyDataLine(sb, "Estimated Charge Remaining: ", properties["EstimatedChargeRemaining"],
                                                                                    9);
                            addPropertyDataLine(sb, "Design Voltage: ", properties["DesignVoltage"], 9);
                            addPropertyDataLine(sb, "Estimated Run Time: ", properties["EstimatedRunTime"], 9);
                            addPropertyDataLine(sb, "Status: ", properties["Status"], 9);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("ListSystemPrinters",strScriptName,true) == 0)
            {
                // Eight lines per printer; the blank line is written for every array element, null
                // ones included. Each member must hold a value, because ToString is called on it.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + "Name: " + ((PSObject)item).Members["Name"].Value.ToString());
                            sb.AppendLine(Indent(9) + "Location: " + ((PSObject)item).Members["Location"].Value.ToString());
                            sb.AppendLine(Indent(9) + "Description: " + ((PSObject)item).Members["Description"].Value.ToString());
                            sb.AppendLine(Indent(9) + "PortName: " + ((PSObject)item).Members["PortName"].Value.ToString());
                            sb.AppendLine(Indent(9) + "PrinterState: " + ((PSObject)item).Members["PrinterState"].Value.ToString());
                            sb.AppendLine(Indent(9) + "PrinterStatus: " + ((PSObject)item).Members["PrinterStatus"].Value.ToString());
                            sb.AppendLine(Indent(9) + "Shared: " + ((PSObject)item).Members["Shared"].Value.ToString());
                            sb.AppendLine(Indent(9) + "ShareName: " + ((PSObject)item).Members["ShareName"].Value.ToString());
                        }
                        sb.AppendLine();
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (string.Compare("GetWmiObject",strScriptName,true) == 0)
            {
                // Array items must be PSObjects wrapping WMI objects; each gets its non-null
                // properties as "Name :  value" lines followed by a blank separator.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            // Every non-null WMI property is listed in the order the collection
                            // returns it.
                            foreach (PropertyData pd in ((ManagementBaseObject)((PSObject)item).BaseObject).Properties)
                            {
                                if (pd.Value != null)
                                {
                                    sb.AppendLine(Indent(9) + pd.Name + " :  " + pd.Value.ToString());
                                }
                            }
                        }
                        sb.AppendLine();
                    }
                }
                else
                {
                    // A single PSObject gets the same property list without the blank separator;
                    // any other single value prints through ToString.
                    if (o is PSObject)
                    {
                        foreach (PropertyData pd in ((ManagementBaseObject)((PSObject)o).BaseObject).Properties)
                        {
                            if (pd.Value != null)
                            {
                                sb.AppendLine(Indent(9) + pd.Name + " :  " + pd.Value.ToString());
                            }
                        }
                    }
                    else
                    {
                        sb.AppendLine(Indent(9) + o.ToString());
                    }
                }
            }
            else if (string.Compare("GetSQLDatabaseFiles",strScriptName,true) == 0)
            {
                // Three lines and a blank line per file: its name, size and type.
                if (o is Array)
                {
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            sb.AppendLine(Indent(9) + "FileName: " + ((PSObject)item).Members["FileName"].Value.ToString());
                            sb.AppendLine(Indent(9) + "FileSize: " + ((PSObject)item).Members["FileSize"].Value.ToString());
                            sb.AppendLine(Indent(9) + "FileType: " + ((PSObject)item).Members["FileType"].Value.ToString());
                            sb.AppendLine();
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
                else if( string.Compare("TimeDifferential",strScriptName,true) == 0)
                {
                    // The server at indent 9, then the ICMP result and the offset at indent 11,
                    // then a blank line per server.
                    if (o is Array)
                    {
                        foreach (object item in (Array)o)
                        {
                            if (item != null)
                            {
                                sb.AppendLine(Indent(9) + "Server: " + ((PSObject)item).Members["Server"].Value.ToString());
                                sb.AppendLine(Indent(11) + "ICMP: " + ((PSObject)item).Members["ICMP"].Value.ToString());
                                sb.AppendLine(Indent(11) + "Offset: " + ((PSObject)item).Members["Offset"].Value.ToString());
                                sb.AppendLine();
                            }
                        }
                    }
                    else
                    {
                        sb.AppendLine(Indent(9) + o.ToString());
                    }
                }
            else if( string.Compare("ListStartupApplications",strScriptName,true) == 0)
                {
                    // Four lines and a blank line per entry: name, user, path and location.
                    if (o is Array)
                    {
                        foreach (object item in (Array)o)
                        {
                            if (item != null)
                            {
                                sb.AppendLine(Indent(9) + "Name: " + ((PSObject)item).Members["Name"].Value.ToString());
                                sb.AppendLine(Indent(9) + "User: " + ((PSObject)item).Members["User"].Value.ToString());
                                sb.AppendLine(Indent(9) + "Path: " + ((PSObject)item).Members["Path"].Value.ToString());
                                sb.AppendLine(Indent(9) + "Location: " + ((PSObject)item).Members["Location"].Value.ToString());
                                sb.AppendLine();
                            }
                        }
                    }
                    else
                    {
                        sb.AppendLine(Indent(9) + o.ToString());
                    }
                }
            else if( string.Compare("GetWindowsProductKey",strScriptName,true) == 0)
                {
                    // The whole value is printed through its own ToString, whatever its type;
                    // there is no array or PSObject handling in this branch.
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            else if( string.Compare("Hashtable",type) == 0)
                {
                    type = "jeez";
                }
            else if (string.Compare("GetManagedPaths",strScriptName,true) == 0)
            {
                // Two lines per path, the name and its inclusion type, at indent 9, with each
                // element's type logged as it is printed.
                if (o is Array)
                {
                    Logger.Info("In GetManagedPaths Array",MODULE);
                    Logger.Info("In GetManagedPaths Array length: " + ((Array) o).GetLength(0),MODULE);
                    foreach (object item in (Array)o)
                    {
                        if (item != null)
                        {
                            Logger.Info("element type: " + item.GetType().ToString(),MODULE);
                            sb.AppendLine(Indent(9) + "Name           : " + Indent(4) +
                                          ((PSObject) item).Properties["Name"].Value);
                            sb.AppendLine(Indent(9) + "Inclusion Type: " + Indent(4) +
                                          ((PSObject) item).Properties["InclusionType"].Value);
                        }
                    }
                }
                else
                {
                    sb.AppendLine(Indent(9) + o.ToString());
                }
            }
            else if (o is Hashtable)
            {
                // Reached only when no script name matched. One "key value" line per entry in
                // Hashtable enumeration order, which is not insertion order; keys must be strings,
                // because of the foreach cast.
                foreach (string key in ((Hashtable)o).Keys)
                {
                    if (((Hashtable)o)[key] != null)
                    {
                        sb.AppendLine(Indent(9) + key + ' ' + ((Hashtable)o)[key].ToString());
                    }
                    else
                    {
                        sb.AppendLine(Indent(9) + key + ' ');
                    }
                }
            }
            else if (o is ManagementBaseObject)
            {
                // The leading blank line separates a WMI object's property list from the label
                // above it.
                sb.AppendLine("");
                foreach (PropertyData pd in ((ManagementBaseObject)o).Properties)
                {
                    // Properties whose value is null are omitted, so the number of lines varies
                    // from one object to the next.
                    if (pd.Value != null)
                    {
                        sb.AppendLine(Indent(9) + pd.Name + " :  " + pd.Value.ToString());
                    }
                }
            }
            else if (o is EventLogEntry)
            {
                // EventLogEntry values use the same five lines as the event scripts above,
                // preceded by a blank line.
                sb.AppendLine("");
                EventLogEntry evt = (EventLogEntry)o;
                sb.AppendLine(Indent(9) + "Date: " + evt.TimeGenerated.ToShortDateString() + "       Source: " + evt.Source);
                sb.AppendLine(Indent(9) + "Time: " + evt.TimeGenerated.TimeOfDay + "       Category: " + evt.Category);
                sb.AppendLine(Indent(9) + "Type: " + evt.EntryType + "             EventID: " + evt.InstanceId);
                sb.AppendLine(Indent(9) + "User: " + evt.UserName + "                    Computer: " + evt.MachineName);
                sb.AppendLine(Indent(9) + "Description: " + evt.Message);
            }
            else if (o is PerformanceCounterSampleSet)
            {

                // Prints every sample in the set, four lines each; only the time of day of the
                // timestamp is shown.
                PerformanceCounterSampleSet p = ((PerformanceCounterSampleSet)o);
                PerformanceCounterSample[] samples = p.CounterSamples;
                foreach (PerformanceCounterSample sample in samples)
                {
                    sb.AppendLine(Indent(9) + "Path: " + sample.Path);
                    sb.AppendLine(Indent(9) + "RawData: " + sample.RawValue);
                    sb.AppendLine(Indent(9) + "CookedData: " + sample.CookedValue);
                    sb.AppendLine(Indent(9) + "Time: " + sample.Timestamp.TimeOfDay);
                }
            }
            else if (o is PerformanceCounterSample)
            {
                // A lone sample uses the same four lines as one entry of a sample set.
                PerformanceCounterSample sample = (PerformanceCounterSample)o;
                sb.AppendLine(Indent(9) + "Path: " + sample.Path);
                sb.AppendLine(Indent(9) + "RawData: " + sample.RawValue);
                sb.AppendLine(Indent(9) + "CookedData: " + sample.CookedValue);
                sb.AppendLine(Indent(9) + "Time: " + sample.Timestamp.TimeOfDay);
            }
            else if (o is Array)
            {
                // An empty array writes nothing at all, and the items must be non-null, because
                // the recursive call starts with o.GetType().
                foreach (object item in (Array)o)
                {
                    // Each element is formatted with the same script name. For an unmatched name
                    // the elements fall through to these type checks, and nested arrays are
                    // handled by recursion.
                    typedOutput(strScriptName, item);
                }
            }
            else if (o is FileSystemInfo)
            {
                // FullName gives the full path of the file or directory, one line per entry.
                sb.AppendLine(Indent(9) + ((FileSystemInfo)o).FullName);
            }
            else if (o is DictionaryEntry)
            {
                PropertyInfo pi1 = o.GetType().GetProperty("Key");
                PropertyInfo pi2 = o.GetType().GetProperty("Value");
                string strKeyValue = String.Empty;
                string strValueValue = String.Empty;
                // Both properties exist on DictionaryEntry. The (string) casts throw
                // InvalidCastException when a key or value is not a string.
                if ((null != pi1) && (null != pi2))
                {
                    strKeyValue = (string)pi1.GetValue(o, null);
                    strValueValue = (string)pi2.GetValue(o, null);
                    // Key and value are separated by a tab, for example nine spaces, "Path", a tab
                    // and "C:\Temp".
                    sb.AppendLine(Indent(9) + strKeyValue + "\t" + strValueValue);
                }
            }
            else if (o is PSObject && ((PSObject)o).BaseObject is Hashtable)
            {
                // Keys are printed with nine spaces before the value; a null value prints the key
                // and a single space.
                foreach (string key in ((Hashtable)((PSObject)o).BaseObject).Keys)
                {
                    if (((Hashtable)((PSObject)o).BaseObject)[key] != null)
                    {
                        sb.AppendLine(Indent(9) + key + "         " + ((Hashtable)((PSObject)o).BaseObject)[key].ToString());
                    }
                    else
                    {
                        sb.AppendLine(Indent(9) + key + ' ');
                    }
                }
            }
            else
            {
                // Last resort: the object's own ToString. For objects that do not override
                // ToString this prints the type name.
                sb.AppendLine(Indent(9) + o.ToString());
            }
        }

    }
}
