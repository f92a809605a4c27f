using System;
using System.Activities;
using System.Activities.XamlIntegration;
using System.Collections.Generic;
using System.Management.Automation;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using PolicyExecutionEngine;
using PolicyExecutor;

namespace TorreDex
{
    /// <summary>
    /// Runs one policy: reads the workflow from its amp file, invokes it with the policy's ID as
    /// PolicyGUID, and records status, times, exit code and the report in the ResultsStore.
    /// </summary>
    public sealed class AmpReader
    {
        private const string MODULE = "AmpReader";
        private static readonly AmpReader instance = new AmpReader();

        private static XNamespace ns = "http://schemas.microsoft.com/netfx/2009/xaml/activities";

        private readonly object m_RunLock = new object();
        private Thread m_RunningThread;

        private AmpReader()
        {
        }

        public static AmpReader Instance
        {
            get { return instance; }
        }

        public string ScriptDirectory { get; set; }

        public string LogDirectory { get; set; }

        /// <summary>
        /// Where the .txt report of each run is written.
        /// </summary>
        public string ResultsDirectory { get; set; }

        /// <summary>
        /// Four-part version of the engine, written into every task summary.
        /// </summary>
        public static string GetAgentVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString(4);
        }

        public static string DecodeFrom64(string strEncoded)
        {
            return Encoding.ASCII.GetString(Convert.FromBase64String(strEncoded));
        }

        /// <summary>
        /// Aborts the policy that is running, if any; it ends as done with exit code 1.
        /// </summary>
        public void Stop()
        {
            lock (m_RunLock)
            {
                if (m_RunningThread != null)
                {
                    Logger.Info("Stopping the running policy", MODULE);
                    m_RunningThread.Abort();
                }
            }
        }

        /// <summary>
        /// Runs the policy to its end on the calling thread. Status goes Reading, Started, Running
        /// and finally Done, also when the run fails or is stopped; the failure is kept as the
        /// policy's error with exit code 1.
        /// </summary>
        public void Execute(Policy policy)
        {
            string strInstanceID = policy.PolicyInstanceID;
            ResultsHandlerImpl results = new ResultsHandlerImpl();
            results.Policy = policy;
            results.ResultsDirectory = ResultsDirectory;
            results.FileName = StringUtils.ValidFileName(policy.PolicyName);
            results.Results = new List<ICollection<PSObject>>();
            try
            {
                lock (m_RunLock)
                {
                    m_RunningThread = Thread.CurrentThread;
                }
                ResultsStore.UpdateStatus(strInstanceID, PolicyStatus.Reading);
                XDocument doc = XDocument.Parse(policy.Amp);
                Activity workflow = ActivityXamlServices.Load(doc.Root.Element(ns + "Activity").CreateReader());
                Dictionary<string, object> inputs = new Dictionary<string, object>();
                inputs.Add("PolicyGUID", doc.Root.Attribute("ID").Value);

                InteractiveProxy.StartObjParameters = new Parameters();
                InteractiveProxy.AddStartParameters(policy.Amp);
                InteractiveProxy.ResultsHandler = results;
                ScriptWriter.Initialize();

                ResultsStore.SetStartTime(strInstanceID);
                ResultsStore.UpdateStatus(strInstanceID, PolicyStatus.Started);
                results.ResultString = "Results for " + policy.PolicyName + Environment.NewLine;

                Logger.Info("Running PolicyName: " + policy.PolicyName + " Instance: " + strInstanceID, MODULE);
                ResultsStore.UpdateStatus(strInstanceID, PolicyStatus.Running);
                WorkflowInvoker.Invoke(workflow, inputs);
                Logger.Info("Finished Instance: " + strInstanceID + " ExitCode: " + policy.ExitCode, MODULE);
            }
            catch (ThreadAbortException)
            {
                Thread.ResetAbort();
                fail(policy, results, "Policy stopped.");
            }
            catch (Exception e)
            {
                Logger.Error(e, MODULE);
                fail(policy, results, "Policy failed: " + e.Message);
            }
            finally
            {
                lock (m_RunLock)
                {
                    m_RunningThread = null;
                }
                InteractiveProxy.ResultsHandler = null;
                finish(policy, results);
            }
        }

        private void fail(Policy policy, ResultsHandlerImpl results, string strError)
        {
            results.ResultString = results.ResultString + strError + Environment.NewLine;
            ResultsStore.SetExitCode(policy.PolicyInstanceID, 1);
            ResultsStore.SetError(policy.PolicyInstanceID, strError);
        }

        /// <summary>
        /// Saves the report and summary; a failure to save is logged and kept as the error, and the
        /// policy is marked done in every case so callers polling it stop waiting.
        /// </summary>
        private void finish(Policy policy, ResultsHandlerImpl results)
        {
            string strInstanceID = policy.PolicyInstanceID;
            try
            {
                ResultsStore.SetEndTime(strInstanceID);
                results.WriteFile();
                ResultsStore.SetResultsLocation(strInstanceID, results.FileName);
            }
            catch (Exception e)
            {
                Logger.Error(e, MODULE);
                ResultsStore.SetExitCode(strInstanceID, 1);
                ResultsStore.AppendError(strInstanceID, " " + e.Message);
            }
            finally
            {
                ResultsStore.UpdateStatus(strInstanceID, PolicyStatus.Done);
            }
        }
    }
}
