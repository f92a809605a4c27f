// Logging of the maintenance service is configured from ..\config\AgentMaint.log4net.config (relative
// to the service's folder) the first time a logger is asked for.
[assembly: log4net.Config.XmlConfigurator(ConfigFile = "../config/AgentMaint.log4net.config", Watch = true)]
