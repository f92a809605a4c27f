/*
 * Base class for task modules: a caller passes a DTORequest to Execute and gets a DTOResponse
 * back, and may also call DumpTaskParameter and CleanUp with the same request. Subclasses must
 * override Execute, while the other two default to returning null and doing nothing.
 */
using System;
using System.Collections;
using log4net;
using dradaria.agent.framework;

namespace dradaria.agent.framework
{
    public class NBaseModule
    {
        protected AgentLog Logger;
        protected String moduleName = "Framework.dll";
        private static string VAR_VERSION = "";

        public NBaseModule()
        {
            // GetType returns the runtime subclass, so log output is attributed to the derived
            // module rather than to this base class.
            Type type = GetType();
            Logger = new AgentLog(LogManager.GetLogger(type), null, null);
        }

        public static String Version
        {
            get
            {
                return VAR_VERSION;
            }
        }

        public String ModuleName
        {
            get
            {
                return moduleName;
            }
        }

        public virtual DTOResponse Execute(DTORequest taskParameter)
        {
            throw new Exception("Derived Classes must override");
        }

        public virtual ArrayList DumpTaskParameter(DTORequest taskParameter)
        {
            return null;
        }

        public virtual void CleanUp(DTORequest taskParameter)
        {

        }
    }
}
