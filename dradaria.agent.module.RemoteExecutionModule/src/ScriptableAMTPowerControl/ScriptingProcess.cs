using System;
using System.Diagnostics;
using log4net;

using dradaria.agent.framework;

namespace dradaria.agent.module.RemoteExecutionModule.ScriptableAMTPowerControl
{
   /// <summary>
   /// One script process (cmd or cscript running the script for a device): starts it, raises
   /// ProcessCompleted once when it ends or is terminated, and tells its state, exit code and
   /// run time.
   /// </summary>
   public class ScriptingProcess : IDisposable
   {
      public delegate void ProcessCompletedEventHandler(Object sender, EventArgs e);

      public event ProcessCompletedEventHandler ProcessCompleted;

      private AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(ScriptingProcess)));

      private readonly Process process;
      private readonly String scriptPath;
      private readonly object stateLock = new object();
      private ScriptingProcessStatus status = ScriptingProcessStatus.NotStarted;
      private int exitCode = -1;
      private DateTime startTime;
      private DateTime endTime;

      public ScriptingProcess(Process process, String scriptPath)
      {
         this.process = process;
         this.scriptPath = scriptPath;
      }

      public ScriptingProcessStatus LastStatus
      {
         get { lock (stateLock) { return status; } }
      }

      /// <summary>
      /// Starts the process; false (and the state Failed, reported as completed) when it cannot
      /// start.
      /// </summary>
      public Boolean Run()
      {
         try
         {
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.EnableRaisingEvents = true;
            process.Exited += new EventHandler(this.ProcessExited);
            lock (stateLock)
            {
               startTime = DateTime.Now;
               status = ScriptingProcessStatus.Running;
            }
            process.Start();
            if (Logger.IsDebugEnabled)
            {
               Logger.DebugFormat("Started {0} {1} for {2}", process.StartInfo.FileName, process.StartInfo.Arguments, scriptPath);
            }
            return true;
         }
         catch (Exception e)
         {
            if (Logger.IsErrorEnabled)
            {
               Logger.ErrorFormat("Cannot start {0} for {1}: {2}", process.StartInfo.FileName, scriptPath, e.Message);
            }
            End(ScriptingProcessStatus.Failed, -1);
            return false;
         }
      }

      /// <summary>
      /// Ends a process that still runs; its state becomes Terminated.
      /// </summary>
      public void Terminate()
      {
         if (LastStatus != ScriptingProcessStatus.Running)
         {
            return;
         }
         try
         {
            process.Kill();
         }
         catch (InvalidOperationException)
         {
            // The process ended between the state check and the kill; Exited reports it.
            return;
         }
         End(ScriptingProcessStatus.Terminated, -1);
      }

      public ScriptingProcessStatus Status(out int exitcode)
      {
         lock (stateLock)
         {
            exitcode = exitCode;
            return status;
         }
      }

      /// <summary>
      /// Run time: up to now while running, start to end once ended.
      /// </summary>
      public TimeSpan Duration()
      {
         lock (stateLock)
         {
            if (status == ScriptingProcessStatus.NotStarted)
            {
               return TimeSpan.Zero;
            }
            return (status == ScriptingProcessStatus.Running ? DateTime.Now : endTime) - startTime;
         }
      }

      private void ProcessExited(object sender, EventArgs e)
      {
         End(ScriptingProcessStatus.Completed, process.ExitCode);
      }

      private void End(ScriptingProcessStatus finalStatus, int code)
      {
         lock (stateLock)
         {
            if (status >= ScriptingProcessStatus.Completed)
            {
               return;
            }
            status = finalStatus;
            exitCode = code;
            endTime = DateTime.Now;
         }
         ProcessCompletedEventHandler handler = ProcessCompleted;
         if (handler != null)
         {
            handler(this, EventArgs.Empty);
         }
      }

      public void Dispose()
      {
         process.Dispose();
      }
   }
}
