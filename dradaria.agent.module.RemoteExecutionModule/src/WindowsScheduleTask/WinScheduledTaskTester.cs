/*
 * A console harness for manually trying out the Windows scheduled-task wrapper. Most test methods
 * build their own AgentLog from a log4net logger named after this class's runtime type. The
 * scheduling tests fill a WinScheduledTaskArguments with a script path and a TimeOut of 3000,
 * optionally adding an account, password and working directory, then hand it to
 * AddTaskToWindowsScheduler. Two other methods act on a task named "RunCleanup": one queries it
 * through the WinScheduledTaskQueryUtil singleton and one removes it. Main runs only the
 * VBS-with-credentials case.
 */
using System;

using dradaria.agent.framework;

using dradaria.agent.module.RemoteExecutionModule.WindowsScheduleTask;

namespace dradaria.agent.module.RemoteExecutionModule.WindowsScheduleTask
{   public class WinScheduledTaskTester
    {


        public void TestCMD() {

            Type currentType = this.GetType();
            // GetType returns the runtime type, so a subclass of this tester would log under its
            // own name rather than this one.
            AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(currentType), null, null);

            WinScheduledTask myTask = new WinScheduledTask();
            WinScheduledTaskArguments scriptTaskArguments = new WinScheduledTaskArguments();
            scriptTaskArguments.FilePath = @"C:\CCleaner3.cmd";
            scriptTaskArguments.Logger = logger;
            scriptTaskArguments.TimeOut = 3000;

            myTask.AddTaskToWindowsScheduler(scriptTaskArguments);
        }

        /// <summary>
        /// This uses the same setup as TestCMD but targets a .bat file and adds an account name,
        /// password and working directory to the arguments.
        /// </summary>
        public void TestCMDWithUserNameAndPassword() {

            Type currentType = this.GetType();
            AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(currentType), null, null);

            WinScheduledTask myTask = new WinScheduledTask();
            WinScheduledTaskArguments scriptTaskArguments = new WinScheduledTaskArguments();
            scriptTaskArguments.FilePath = @"C:\CCleaner.bat";
            scriptTaskArguments.Logger = logger;
            scriptTaskArguments.TimeOut = 3000;

            scriptTaskArguments.UserName = @"agent\agent";
            scriptTaskArguments.Password = @"<PASSWORD>";

            scriptTaskArguments.UserWorkingDirectory = @"C:\Documents and Settings\agent\Application Data";
            

            myTask.AddTaskToWindowsScheduler(scriptTaskArguments);
        }

        /// <summary>
        /// This matches the .bat credential test field for field except that the file is a .vbs
        /// script, so only the script type differs between the two.
        /// </summary>
        public void TestVBSWithUserNameAndPassword() {

            Type currentType = this.GetType();
            AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(currentType), null, null);

            WinScheduledTask myTask = new WinScheduledTask();
            WinScheduledTaskArguments scriptTaskArguments = new WinScheduledTaskArguments();
            scriptTaskArguments.FilePath = @"C:\CCleaner.vbs";
            scriptTaskArguments.Logger = logger;
            scriptTaskArguments.TimeOut = 3000;

            scriptTaskArguments.UserName = @"agent\agent";
            scriptTaskArguments.Password = @"<PASSWORD>";

            scriptTaskArguments.UserWorkingDirectory = @"C:\Documents and Settings\agent\Application Data";


            myTask.AddTaskToWindowsScheduler(scriptTaskArguments);
        }

        public void TestScheduledTaskResult() {

            Type currentType = this.GetType();
            AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(currentType), null, null);

            WinScheduledTask myTask = new WinScheduledTask();

            string taskName = "RunCleanup";
            // Empty strings go in the second and third parameters. The name queried is the same
            // "RunCleanup" that the removal test targets.
            WinScheduledTaskQueryUtil.Instance.runQuery(taskName, "", "", logger);
        }

        public void TestRemoveScheduledTaskFromTheList()
        {
            WinScheduledTask newScheduledTask = new WinScheduledTask();
            WinScheduledTaskArguments newArguments = new WinScheduledTaskArguments();

            // The attached arguments object is left empty, so TaskName is the only value this
            // caller supplies before asking for removal.
            newScheduledTask.Arguments = newArguments;

            newScheduledTask.TaskName = "RunCleanup";

            newScheduledTask.RemoveScheduledTaskFromTheList();

        }

        public static void Main(string[] args)
        {
            // Each test method creates its own task, arguments and logger, so the tester instance
            // carries no state between calls. Exceptions are reduced to their message on standard
            // output, and Main returns normally even when scheduling fails.
            try
            {
                WinScheduledTaskTester test = new WinScheduledTaskTester();

                /* 
                 TEST RUNNING AS ADMIN
                 */

                test.TestVBSWithUserNameAndPassword();

            }
            catch (Exception error)
            {
                Console.WriteLine(@" *** ERROR: Scheduled Task Tester ERROR: " + error.Message);
            }
        }

    }
}
