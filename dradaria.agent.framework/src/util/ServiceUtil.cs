using System;
using System.ServiceProcess;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Starts, stops and configures services of the local machine.
    /// </summary>
    public static class ServiceUtil
    {
        private const string LOCAL_MACHINE = ".";

        public static bool ServiceExists(string serviceName)
        {
            foreach (ServiceController service in ServiceController.GetServices())
            {
                if (string.Equals(service.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsRunning(string serviceName)
        {
            return RemoteServiceUtil.IsRunning(serviceName, LOCAL_MACHINE);
        }

        /// <summary>
        /// Starts the service if it is stopped; with waitForStart, waits until it runs (throws
        /// System.ServiceProcess.TimeoutException after timeout).
        /// </summary>
        public static void StartService(string serviceName, bool waitForStart, TimeSpan timeout)
        {
            RemoteServiceUtil.StartService(serviceName, LOCAL_MACHINE, waitForStart, timeout);
        }

        /// <summary>
        /// Stops the service unless it is stopped or stopping; with waitForStop, waits until it has
        /// stopped (throws System.ServiceProcess.TimeoutException after timeout).
        /// </summary>
        public static void StopService(string serviceName, bool waitForStop, TimeSpan timeout)
        {
            using (ServiceController controller = new ServiceController(serviceName))
            {
                ServiceControllerStatus status = controller.Status;
                if (status != ServiceControllerStatus.Stopped && status != ServiceControllerStatus.StopPending)
                {
                    controller.Stop();
                }
                if (waitForStop)
                {
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
            }
        }

        /// <summary>
        /// Makes the service startable first: with setAutomatic its start type becomes Automatic,
        /// otherwise a disabled service becomes Manual. Then starts it as StartService does.
        /// </summary>
        /// <param name="logger">logs the changes; may be null</param>
        public static void StartServiceForceSetting(string serviceName, bool waitForStart, TimeSpan timeout, AgentLog logger, bool setAutomatic)
        {
            using (ServiceController controller = new ServiceController(serviceName))
            {
                ServiceStartMode current = controller.StartType;
                ServiceStartMode wanted = current;
                if (setAutomatic)
                {
                    wanted = ServiceStartMode.Automatic;
                }
                else if (current == ServiceStartMode.Disabled)
                {
                    wanted = ServiceStartMode.Manual;
                }
                if (wanted != current)
                {
                    if (logger != null && logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("Changing start type of service {0} from {1} to {2}", serviceName, current, wanted);
                    }
                    RemoteServiceUtil.SetServiceStartupMode(controller, wanted);
                }
            }
            if (logger != null && logger.IsInfoEnabled)
            {
                logger.InfoFormat("Starting service {0}", serviceName);
            }
            StartService(serviceName, waitForStart, timeout);
        }

        /// <summary>
        /// Sets the start type to Automatic (true) or Manual (false).
        /// </summary>
        public static void SetServiceStartupType(string serviceName, bool automatic)
        {
            using (ServiceController controller = new ServiceController(serviceName))
            {
                RemoteServiceUtil.SetServiceStartupMode(controller, automatic ? ServiceStartMode.Automatic : ServiceStartMode.Manual);
            }
        }

        public static void SetManualStart(string serviceName)
        {
            SetServiceStartupType(serviceName, false);
        }
    }
}
