/*
 * Runs one script per device address and waits for all of them to finish. The constructor checks
 * that the script file exists. Add builds one process per IP, run through cscript for .vbs/.vb
 * scripts or cmd /C for .bat scripts, with the IP and any extra arguments, and keys it by IP.
 * RunAllProcesses subscribes to each process's completion event and starts it, then polls once a
 * second until the completion count reaches the process count or the timeout passes, at which
 * point it terminates all of them. GetProcessStatus reports on each IP, and Clear disposes the
 * processes once all have completed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using log4net;

using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.RemoteExecutionModule.ScriptableAMTPowerControl
{
   public class ScriptingProcessManager
   {
      #region members
      private AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(ScriptingProcessManager)));

      /// <summary>
      /// In milliseconds, from the constructor's runtime in seconds; 300 s gives 300000.
      /// </summary>
      private int timeout_ms;
      private int reportInterval = 60; // in seconds
      String scriptPath; 
      String arguments; 
      /// <summary>
      /// Starts as the constructor's size; RunAllProcesses resets it to the dictionary count, and
      /// IsCompleted compares completedCount against it.
      /// </summary>
      int numProcess; 
      /// <summary>
      /// Incremented under the lock in ProcessCompletedHandler; reset to zero by Clear.
      /// </summary>
      int completedCount;
      Dictionary<String, ScriptingProcess> processes;

      object synchHandle;
      const String CMD_BATCHEXEC = "cmd.exe";
      const String CMD_SCRIPTEXEC = "cscript.exe";

      /// <summary>
      /// Creates the lock object lazily. CompareExchange stores a new object only while the field
      /// is null, so every caller gets the same instance.
      /// </summary>
      object GetSynchHandle()
      {
         Interlocked.CompareExchange(ref this.synchHandle, new object(), null);
         return this.synchHandle;
      }
      #endregion


      public ScriptingProcessManager(int size, String script, String args, int runtime_s, int report)
      {
         timeout_ms = runtime_s * 1000;
         reportInterval = report;
         numProcess = size;
         
         processes = new Dictionary<string, ScriptingProcess>(numProcess);
         if (processes == null)
         {
            throw new Exception(NLocalMsg.Get_Exception_String("AG_REMO_AMTSCRIPT_EXC_MEM") + this.ToString());
         }

         this.scriptPath = script;
         this.arguments = args;

         // A missing script file fails construction with an IOException naming the path.
         if (!File.Exists(scriptPath))
         {
            throw new IOException(String.Format("{0}: {1}", NLocalMsg.Get_Exception_String("AG_ERR_GLFM_002"), scriptPath));
         }
      }

      public int Length
      {
         get { return numProcess; }
      }

      /// <summary>
      /// Returns false for an empty IP, an IP containing a listed shell character, or no script
      /// path; otherwise it returns true.
      /// </summary>
      public Boolean Add(String ip)
      {
         if (String.IsNullOrEmpty(ip))
         {
            if (Logger.IsDebugEnabled)
            {
               Logger.Debug("Invalid IP address for creating process.");
            }
            return false;
         }

         // The IP is appended to the command line without quotes, so characters that cmd.exe
         // treats specially, and line breaks, are rejected.
         if (ip.IndexOfAny(new char[] { '&', '|', '<', '>', '^', '"', '%', '(', ')', '\r', '\n' }) >= 0)
         {
            if (Logger.IsDebugEnabled)
            {
               Logger.Debug("Invalid IP address for creating process.");
            }
            return false;
         }

         if (String.IsNullOrEmpty(scriptPath))
         {
            if (Logger.IsDebugEnabled)
            {
               Logger.Debug("Process was not initialized - script file.");
            }
            return false;
         }

         Process process = new Process();
         if (process == null)
         {
            throw new Exception(NLocalMsg.Get_Exception_String("AG_REMO_AMTSCRIPT_EXC_MEM") + ip);
         }

         if ((scriptPath.Trim().ToLower()).EndsWith(".vbs") || (scriptPath.Trim().ToLower().EndsWith(".vb")))
         {
            process.StartInfo.FileName = CMD_SCRIPTEXEC;
            process.StartInfo.Arguments = " -B" + " \"" + scriptPath.Trim() + "\"" + /*script args*/ " " + ip.Trim();
         }
         else if ((scriptPath.Trim().ToLower()).EndsWith(".bat"))
         {
            process.StartInfo.FileName = CMD_BATCHEXEC;
            process.StartInfo.Arguments = " /C" + " \"" + scriptPath.Trim() + "\"" + /*script args*/ " " + ip.Trim();
         }

         // Extra arguments always follow the IP.
         if (arguments != null)
         {
            process.StartInfo.Arguments += " " + arguments.Trim();
         }

         ScriptingProcess scriptProc = new ScriptingProcess(process, scriptPath);
         if (scriptProc == null)
         {
            throw new Exception(NLocalMsg.Get_Exception_String("AG_REMO_AMTSCRIPT_EXC_MEM") + ip);
         }

         // For a duplicate IP the first process is kept and the new one is dropped, yet Add still
         // returns true.
         if (false == processes.ContainsKey(ip))
         {
            processes.Add(ip, scriptProc);
         }

         return true;
      }

      /// <summary>
      /// Returns false while fewer than numProcess completions have been counted, and throws if any
      /// process's LastStatus is below Completed. Otherwise it unsubscribes and disposes each
      /// process and resets both counters.
      /// </summary>
      public Boolean Clear()
      {
         if (processes == null)
         {
            return true;
         }

         if (completedCount < numProcess)
         {
            if (Logger.IsDebugEnabled)
            {
               Logger.Debug("Cannot clear with process running: " + (Length - completedCount));
            }
            return false;
         }

         ScriptingProcess proc;
         foreach (KeyValuePair<string, ScriptingProcess> pair in processes)
         {
            proc = pair.Value;
            if (proc.LastStatus < ScriptingProcessStatus.Completed)
            {
               throw new Exception(String.Format(NLocalMsg.Get_Exception_String("AG_REMO_AMTSCRIPT_EXC_DWAIT"), pair.Key));
            }

            proc.ProcessCompleted -= new ScriptingProcess.ProcessCompletedEventHandler(this.ProcessCompletedHandler);
            proc.Dispose();
         }

         processes.Clear();
         completedCount = 0;
         numProcess = 0;

         return true;
      }

      public Boolean RunAllProcesses()
      {
         // Matches the count to the processes actually added; for example, a size of 10 with 8
         // adds becomes 8, so IsCompleted can be reached.
         if (numProcess != processes.Count)
         {
            numProcess = processes.Count;
         }

         foreach (KeyValuePair<string, ScriptingProcess> pair in processes)
         {
            pair.Value.ProcessCompleted += new ScriptingProcess.ProcessCompletedEventHandler(this.ProcessCompletedHandler);
            // A failed start is only logged; completedCount is not adjusted, so the wait below
            // relies on completion events alone.
            if (false == pair.Value.Run())
            {
               if (Logger.IsDebugEnabled)
               {
                  Logger.Debug("Cannot start process on device " + pair.Key);
               }
            }
         }
         // Time is counted in 1000 ms steps rather than by clock. With a 5000 ms timeout, the
         // sixth check reaches 6000 > 5000 and stops the processes. It returns true even then.
         int totalRunTime = 0;
         while (false == IsCompleted())
         {
            totalRunTime += 1000;
            if (totalRunTime > timeout_ms)//, may be the task has been timeout or cancelled, stop the scripting.
            {
                //stop all  processes and return
                StopAllProcesses();
                break;
            }
            System.Threading.Thread.Sleep(1000);
         }
         return true;
      }

      /// <summary>
      /// Calls Terminate on every process, including those that already completed.
      /// </summary>
      private void StopAllProcesses()
      {
          foreach (KeyValuePair<string, ScriptingProcess> pair in processes)
          {
              pair.Value.Terminate();
          }
      }

      /// <summary>
      /// The handler removes itself from the process so that process's event is counted once; the
      /// lock keeps concurrent completions from losing increments.
      /// </summary>
      public void ProcessCompletedHandler(Object sender, EventArgs e)
      {
         lock (this.GetSynchHandle())
         {
            ScriptingProcess proc = (sender as ScriptingProcess);
            if (proc != null)
            {
               proc.ProcessCompleted -= new ScriptingProcess.ProcessCompletedEventHandler(this.ProcessCompletedHandler);
            }

            this.completedCount++;
         }
      }

      /// <summary>
      /// Uses &gt;=, so it stays true if more completions than processes are counted.
      /// </summary>
      public bool IsCompleted()
      {
         return (completedCount >= numProcess);
      }

      /// <summary>
      /// An IP that was never added reports Expired with zero duration. Duration and ExitCode are
      /// filled in only for Completed or later statuses.
      /// </summary>
      public ScriptingProcessStatusInfo GetProcessStatus(String ip)
      {
         ScriptingProcessStatusInfo statusInfo = new ScriptingProcessStatusInfo();
         statusInfo.Duration = TimeSpan.Zero;
         ScriptingProcess proc;
         processes.TryGetValue(ip, out proc);
         if (proc != null)
         {
            int exitcode_scr = -1;
            statusInfo.ScriptingProcessStatus = proc.Status(out exitcode_scr);
            if (statusInfo.ScriptingProcessStatus >= ScriptingProcessStatus.Completed)
            {
               statusInfo.Duration = proc.Duration();
               statusInfo.ExitCode = exitcode_scr;
            }
         }
         else
         {
            statusInfo.ScriptingProcessStatus = ScriptingProcessStatus.Expired;
         }
         return statusInfo;
      }

   }
}
