/*
 * Opens a web search for the SearchFor text in the default browser by running powershell.exe with
 * a Shell.Application command. When the current identity is the SYSTEM account, it starts the
 * process as the logged-on user through ApplicationLoader. Otherwise it starts the process
 * directly. In each branch it writes Result and ResultString itself, and then hands the list to
 * ExecuteAppLoader rather than ExecuteDebug.
 */
using System;
using System.Activities;
using System.Management.Automation;
using System.Activities.Validation;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Principal;

namespace PolicyExecutor
{
  public sealed class SearchGoogle : ScriptActivity
  {
    public SearchGoogle()
    {
      this.DisplayName = "Search Google";
    }

    public InArgument<string> SearchFor { get; set; } 
    public string SearchFor_DisplayArg { get; set; }
    public InArgument<object> SearchFor_Item { get; set; }
    public string SearchFor_ItemProp { get; set; }
    public OutArgument<string> ResultString { get; set; } 
    protected override void CacheMetadata(NativeActivityMetadata metadata)
    {
      base.CacheMetadata(metadata);

      ValidateRequiredString(metadata, "SearchFor", this.SearchFor_DisplayArg);
    }

    protected override void Execute(NativeActivityContext context)
    {
      List<ScriptArgument> dicScriptVariables = new List<ScriptArgument>();
      m_dicRunParameters.Clear();
      // SearchFor also goes into the list, so ExecuteAppLoader receives it with the other entries.
      dicScriptVariables.Add(new ScriptArgument("SearchFor", this.SearchFor_ItemProp, typeof(string), this.SearchFor.Get(context), this.SearchFor.Direction.ToString(), true));
      AddLinkedOjbect("SearchFor", this.SearchFor_Item.Get(context));

      dicScriptVariables.Add(new ScriptArgument("Result", typeof(int), context, Result));

      dicScriptVariables.Add(new ScriptArgument("ResultString", typeof(string), context, ResultString));

      //command line vars
      bool isCurrentprocesselevated = false;
      using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
      {
        // True only for the SYSTEM account; a user with administrator rights still takes the
        // direct-launch branch.
        isCurrentprocesselevated = identity.IsSystem;
      }

      string fileName = "powershell.exe";

      // The whole PowerShell command sits inside one pair of double quotes that ends on the line
      // after next.
      string arguments = "-executionPolicy ByPass -NoLogo -NonInteractive -NoProfile -WindowStyle Hidden -Command \"";
      // Uri.EscapeDataString percent-encodes the text, so "a b&c" becomes "a%20b%26c". The
      // verbatim "" becomes a \" pair that keeps the URL quoted inside the outer -Command quotes.
      arguments += string.Format(@"(New-Object -Com Shell.Application).Open(\""https://www.google.ca/search?q={0}\"")", Uri.EscapeDataString(SearchFor.Get(context)));
      arguments += "\"";
      string workingDir = null;

      // Get the values objects
      ScriptArgument arg_Result = dicScriptVariables.Find(a => a.Name.Equals("Result"));
      // Result and ResultString are found by name so their values can be set directly before
      // ExecuteAppLoader runs.
      ScriptArgument arg_ResultString = dicScriptVariables.Find(a => a.Name.Equals("ResultString"));

      if (isCurrentprocesselevated)
      {
        // Cannot exceute an interactive application as SYSTEM User as it will appear in SESSION 0.This is why I use the user profile of the logged on User.
        // Only way to get the correct user Profile is HERE, because we are running as SYSTEM
        if (PolicyExecutor.ApplicationLoader.NumberOfLoggedInUsers() == 0)
        {
          if (arg_Result != null)
            arg_Result.SetResult(1);
          if (arg_ResultString != null)
            arg_ResultString.SetResult("SearchGoogle could not be launched. There are no users logged in.");
          // This early return still calls ExecuteAppLoader, so it runs once on every path that
          // returns normally.
          ExecuteAppLoader(dicScriptVariables);
          return;
        }

        PolicyExecutor.ApplicationLoader.PROCESS_INFORMATION procResult = new PolicyExecutor.ApplicationLoader.PROCESS_INFORMATION();

        // procResult receives the PROCESS_INFORMATION for the new process.
        bool result = PolicyExecutor.ApplicationLoader.StartProcessAsLoggedOnUser_FromRunProgram(fileName, arguments, workingDir, out procResult);

        if (result)
        {
          if (arg_Result != null)
            arg_Result.SetResult(0);

          if (arg_ResultString != null)
            arg_ResultString.SetResult("Success");
        }
        else
        {
          if (arg_Result != null)
            arg_Result.SetResult(1d);

          if (arg_ResultString != null)
            arg_ResultString.SetResult("SearchGoogle could not be launched. There are no users logged in.");
        }
      }

      else // Not Launching as SYSTEM, just launch
      {
        try
        {
          Process process = new Process
          {
            StartInfo = new ProcessStartInfo
            {
              FileName = fileName,
              Arguments = arguments,
              UseShellExecute = false,
              RedirectStandardOutput = true,
              CreateNoWindow = true
            }
          };

          // wait for exit and get output
          string strOutput = string.Empty;
          process.Start();
          // Standard output is read to its end before WaitForExit, so a full redirect buffer
          // cannot block the child process.
          while (!process.StandardOutput.EndOfStream)
          {
            strOutput += process.StandardOutput.ReadLine() + "\r\n";
          }
          process.WaitForExit();

          if (arg_Result != null)
            arg_Result.SetResult(process.ExitCode);

          if (arg_ResultString != null)
            arg_ResultString.SetResult("Success");
        }
        catch (Exception ex)
        {
          // Only errors thrown inside the try, from starting or reading the process, reach this
          // handler.
          if (arg_Result != null)
            arg_Result.SetResult(1d);
          if (arg_ResultString != null)
            arg_ResultString.SetResult("Error launching browser: " + ex.Message);
        }
      }


      ExecuteAppLoader(dicScriptVariables);
    } // End Sub


  } // End Class

} // End Namespace
