/*
 * Manual test that runs the generic SNMP module from SNMPModule.dll against one host. It names
 * four storage-table columns as variables and four derived disk figures as scan details; the
 * response is not logged.
 */
using System;
using System.Collections;

using dradaria.agent.factory;
using dradaria.agent.framework;
using dradaria.agent.framework.util;


namespace dradaria.agent.test.snmp
{
    public class DiskSnmp
    {
        public static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(DiskSnmp)));

        public void start()
        {
            Hashtable taskParams = new Hashtable();
            taskParams.Add(Keys.TASK_ID, "123123");
            taskParams.Add(Keys.TARGET_URI, "192.168.40.111");
            taskParams.Add(Keys.PORT, "161"); // port value as a string
            taskParams.Add(Keys.SNMP_TIMEOUT, "10000");
            taskParams.Add(Keys.SNMP_RETRY, "3");
            taskParams.Add(Keys.SNMP_VERSION, "2"); // version value as that of SNMP CONSTANTS
            taskParams.Add("Community", "public");
            taskParams.Add("Group.0.TargetIndex.0", null);
            taskParams.Add("Group.0.TargetValue.0", "Virtual Memory");
            taskParams.Add("Group.0.Var.0.VarName.0", "hrStorageDescr");
            // Each OID is the HOST-RESOURCES-MIB hrStorageTable column named by its VarName.
            taskParams.Add("Group.0.Var.0.OID.0", "1.3.6.1.2.1.25.2.3.1.3");
            taskParams.Add("Group.0.Var.1.VarName.0", "hrStorageUsed");
            taskParams.Add("Group.0.Var.1.OID.0", "1.3.6.1.2.1.25.2.3.1.6");
            taskParams.Add("Group.0.Var.2.VarName.0", "hrStorageSize");
            taskParams.Add("Group.0.Var.2.OID.0", "1.3.6.1.2.1.25.2.3.1.5");
            taskParams.Add("Group.0.Var.3.VarName.0", "hrStorageAllocationUnit");
            taskParams.Add("Group.0.Var.3.OID.0", "1.3.6.1.2.1.25.2.3.1.4");
            taskParams.Add("Scandetail.0.ScandetailName.0", "DISK_TOTAL");
            // Recipes are written in postfix order: this one is size times allocation unit divided
            // by 1024, so 1,000,000 units of 4096 bytes give 4,000,000.
            taskParams.Add("Scandetail.0.Recipe.0", "$hrStorageSize $hrStorageAllocationUnit * 1024 /");
            taskParams.Add("Scandetail.0.Type.0", "UINT64");
            taskParams.Add("Scandetail.1.ScandetailName.0", "DISK_FREE");
            // Free space is size minus used, times unit, over 1024: size 1000, used 250 and unit
            // 4096 give 3000.
            taskParams.Add("Scandetail.1.Recipe.0", "$hrStorageSize $hrStorageUsed - $hrStorageAllocationUnit * 1024 /");
            taskParams.Add("Scandetail.1.Type.0", "UINT64");
            taskParams.Add("Scandetail.2.ScandetailName.0", "DISK_USED");
            taskParams.Add("Scandetail.2.Recipe.0", "$hrStorageUsed $hrStorageAllocationUnit * 1024 /");
            taskParams.Add("Scandetail.2.Type.0", "UINT64");
            taskParams.Add("Scandetail.3.ScandetailName.0", "DISK_USAGE");
            // Usage is used over size, times 100: 250 of 1000 gives 25, typed as a percentage.
            taskParams.Add("Scandetail.3.Recipe.0", "$hrStorageUsed $hrStorageSize / 100 *");
            taskParams.Add("Scandetail.3.Type.0", "PERCENT");
            DTORequest request = new DTORequest(taskParams);
            NBaseModule diskSnmpModule = InstanceFactory.GetInstanceOfClass("SNMPModule.dll", "dradaria.agent.module.snmp.GenericSnmp");
            // The returned response is discarded.
            diskSnmpModule.Execute(request);
        }
    }
}
