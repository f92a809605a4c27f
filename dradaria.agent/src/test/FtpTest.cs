/*
 * Manual test driver that loads the FTP module from TCPModule.dll by type name, feeds it requests
 * built from hand-made parameter tables, and logs each response dump. start runs four cases in
 * sequence, and each case builds its own request, so the cases share no state apart from the
 * static logger.
 */
using System;
using System.Collections;
using dradaria.agent.factory;
using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.test
{
    class FtpTest
    {
        public static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(FtpTest)));

        public void start()
        {
            if (Logger.IsInfoEnabled)
                Logger.Info("1. Simulating a sucessful scan with all parameters");
            simulateCall("ftp.pucpr.br", "21", "200000", "LIST");

            if (Logger.IsInfoEnabled)
                Logger.Info("2a. Simulating a sucessful scan with all parameters");
            simulateCall("152.143.1", "21", "200000", "LIST");

            if (Logger.IsInfoEnabled)
                Logger.Info("2b. Simulating a scan with a wrong ip adress");
            simulateCall("ftp.pucpr.br", "x", "200000", "LIST");

            if (Logger.IsInfoEnabled)
                Logger.Info("3. Simulating a msiconfigred by NOT specifying mandatory INPUT param: Target URI");
            // A null target URI is stored as a null value, which Hashtable allows for values but
            // not for keys.
            simulateCall(null, "21", "200000", "LIST");

        }

        private void simulateCall(String targetUri, String port, String timeout, String validating_string)
        {
            Hashtable taskParams = new Hashtable();

            // Every case uses the same task ID.
            taskParams.Add(Keys.TASK_ID, "123123");
            taskParams.Add(Keys.TARGET_URI, targetUri);
            taskParams.Add(Keys.PORT, port);
            taskParams.Add(Keys.TIMEOUT_VAL, timeout);
            taskParams.Add(Keys.VALIDATING_STRING, validating_string);

            DTORequest request = new DTORequest(taskParams);
            // A module instance is requested for every call; Execute returns the response that is
            // logged below.
            NBaseModule no = InstanceFactory.GetInstanceOfClass("TCPModule.dll", "dradaria.agent.module.tcp.FTP");
            DTOResponse response = no.Execute(request);
            if (Logger.IsInfoEnabled)
                Logger.Info(response.dumpToString());
        }

        /// <summary>
        /// Like simulateCall, but leaves PORT out of the table and adds a send-command string.
        /// </summary>
        private void simulateCall_MissingParam(String targetUri, String port, String timeout, String prefix, String validating_string, String cmdString)
        {
            Hashtable taskParams = new Hashtable();

            taskParams.Add(Keys.TASK_ID, "123123");
            taskParams.Add(Keys.TARGET_URI, targetUri);
            taskParams.Add(Keys.TIMEOUT_VAL, timeout);
            taskParams.Add(Keys.VALIDATING_STRING, validating_string);
            taskParams.Add(Keys.SEND_CMD_STRING, cmdString);

            DTORequest request = new DTORequest(taskParams);
            NBaseModule no = InstanceFactory.GetInstanceOfClass("TCPModule.dll", "dradaria.agent.module.tcp.FTP");
            DTOResponse response = no.Execute(request);
            if (Logger.IsInfoEnabled)
                Logger.Info(response.dumpToString());
        }
    }
}
