/*
 * Manual test that runs the Veritas module from VeritasModule.dll once against a fixed host. It
 * passes the log directory, file-name prefix and suffix, search string, offset and job-status
 * lists as string parameters.
 */
using System.Collections;

using dradaria.agent.factory;
using dradaria.agent.framework;
using dradaria.agent.framework.util;


namespace dradaria.agent.test
{
	public class VeritasTest
	{
		private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(VeritasTest)));

		public void start()
		{
			Hashtable configs = new Hashtable();
			configs.Add(Keys.TASK_ID, "176");
			configs.Add(Keys.VERITAS_ODBC_TargetURI, "192.168.20.133");
			configs.Add(Keys.VERITAS_DIRECTORY, "C:\\Documents and Settings\\Administrator\\Desktop");
            configs.Add(Keys.VERITAS_SUFFIX, ".txt");
            configs.Add(Keys.VERITAS_PREFIX, "*bex");
            configs.Add(Keys.VERITAS_SEARCH_STRING, "Fail");
            configs.Add(Keys.VERITAS_OFFSET, "2400");
            configs.Add(Keys.VERITAS_JobStatusListFailed, ">1,5,6");
            configs.Add(Keys.VERITAS_JobStatusListWarning, "BEDB");
            configs.Add(Keys.VERITAS_STATUS_SPEC, "3,4");
            DTORequest request = new DTORequest(configs);
            // The scheduler is set on the request before the request is handed to the module.
            request.setScheduler("OnceNow");
            NBaseModule veritasModule = InstanceFactory.GetInstanceOfClass("VeritasModule.dll", "dradaria.agent.module.veritas.Veritas");
            DTOResponse response = veritasModule.Execute(request);
            // The response is logged only at debug level, so at other levels the run leaves no
            // trace here.
            if (Logger.IsDebugEnabled)
                Logger.Debug(response.dumpToString());
        }
    }
}
