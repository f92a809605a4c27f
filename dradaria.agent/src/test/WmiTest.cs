/*
 * Manual test that reads task parameters from a key=value config file into a table and runs them
 * through the WMI module from WMIModule.dll, logging the response dump.
 */
using System;
using System.Collections;
using System.IO;

using dradaria.agent.factory;
using dradaria.agent.framework;

namespace dradaria.agent.test
{
    class WmiTest
    {
        public static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(WmiTest)));

        public void start()
        {
            if (Logger.IsInfoEnabled)
                Logger.Info("1. Simulating a scan for wmi cpu service");
            simulateWMICall(@"C:\Work Branches\Agent Rework\Development\n-central\agent_win\agent\test\MatrixSample\WMICPU.conf");
        }


        private void simulateWMICall(String fileName)
        {
            Hashtable taskParams = new Hashtable();
            try
            {
                using (StreamReader sr = new StreamReader(fileName))
                {
                    String line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        line = line.Trim(); // Trim both ends
                        // Trimming first means a '#' after leading spaces still marks a comment
                        // line.
                        if (line.Length == 0 || line[0] == '#') // ignore comments and blank lines
                            continue;

                        // Splitting with RemoveEmptyEntries and then requiring two parts keeps
                        // 'a=b' and 'a==b' as a→b, but skips '=b', 'a=' and 'a=b=c', so a value
                        // containing '=' is dropped.
                        String[] pair = line.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        if (pair.Length != 2)
                            continue;

                        String attrName = pair[0];
                        attrName = attrName.Trim();

                        String attrVal = pair[1];
                        attrVal = attrVal.Trim();
                        if (attrName.Length == 0 || attrVal.Length == 0)
                            continue;
                        // A repeated key makes Hashtable.Add throw, which ends the test through
                        // the rethrow below.
                        taskParams.Add(attrName, attrVal);
                    }
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged, so a missing file or a duplicate key ends the test with the
                // original exception and no request is sent.
                throw;
            }

            {
                DTORequest request = new DTORequest(taskParams);
                NBaseModule wmiCPU = InstanceFactory.GetInstanceOfClass("WMIModule.dll", "dradaria.agent.module.GenericWMIModule.WMI");
                DTOResponse response = wmiCPU.Execute(request);
                if (Logger.IsInfoEnabled)
                    Logger.Info(response.dumpToString());
            }
        }
    }
}
