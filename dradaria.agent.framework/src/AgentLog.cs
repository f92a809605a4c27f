using System;
using System.Collections.Generic;
using System.Globalization;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Logger of the agent: wraps a log4net ILog. Regular lines (Debug..Fatal) go out with the
    /// regular layout, trace lines (Trace, GlobalTrace) with the trace layout; a null layout
    /// means the layout of each appender. Trace lines are written whatever the level of the
    /// logger, unless logging is switched off. GlobalTrace also writes to the AGENT logger.
    /// </summary>
    public class AgentLog
    {
        /// <summary>
        /// The shared loggers handed out by GetLogger.
        /// </summary>
        public enum LoggerType
        {
            AGENT,
            WindowsUpdate
        }

        private static readonly Type declaringType = typeof(AgentLog);
        private static readonly Level traceLevel = new Level(Level.Fatal.Value, "TRACE");
        private static readonly Dictionary<LoggerType, AgentLog> sharedLoggers = new Dictionary<LoggerType, AgentLog>();

        private readonly ILog log;
        private ILayout traceLayout;
        private ILayout regularLayout;

        public AgentLog(ILog log)
            : this(log, null, null)
        {
        }

        /// <summary>
        /// </summary>
        /// <param name="log">the log4net logger written to</param>
        /// <param name="traceLayout">layout of trace lines, null for the appenders' own</param>
        /// <param name="regularLayout">layout of regular lines, null for the appenders' own</param>
        public AgentLog(ILog log, ILayout traceLayout, ILayout regularLayout)
        {
            if (log == null)
            {
                throw new ArgumentNullException("log");
            }
            this.log = log;
            this.traceLayout = traceLayout;
            this.regularLayout = regularLayout;
        }

        /// <summary>
        /// Returns the shared logger of the given type (log4net logger of the same name).
        /// </summary>
        public static AgentLog GetLogger(LoggerType type)
        {
            lock (sharedLoggers)
            {
                AgentLog logger;
                if (!sharedLoggers.TryGetValue(type, out logger))
                {
                    logger = new AgentLog(LogManager.GetLogger(type.ToString()));
                    sharedLoggers[type] = logger;
                }
                return logger;
            }
        }

        public bool IsDebugEnabled
        {
            get { return log.IsDebugEnabled; }
        }

        public bool IsInfoEnabled
        {
            get { return log.IsInfoEnabled; }
        }

        public bool IsWarnEnabled
        {
            get { return log.IsWarnEnabled; }
        }

        public bool IsErrorEnabled
        {
            get { return log.IsErrorEnabled; }
        }

        public bool IsFatalEnabled
        {
            get { return log.IsFatalEnabled; }
        }

        public void SetTraceLayout(ILayout layout)
        {
            traceLayout = layout;
        }

        public void SetRegularLayout(ILayout layout)
        {
            regularLayout = layout;
        }

        #region Regular lines

        public void Debug(object message)
        {
            Write(Level.Debug, regularLayout, message, null, false);
        }

        public void DebugFormat(string format, params object[] args)
        {
            WriteFormat(Level.Debug, regularLayout, format, args, false);
        }

        public void Info(object message)
        {
            Write(Level.Info, regularLayout, message, null, false);
        }

        public void InfoFormat(string format, params object[] args)
        {
            WriteFormat(Level.Info, regularLayout, format, args, false);
        }

        public void Warn(object message)
        {
            Write(Level.Warn, regularLayout, message, null, false);
        }

        public void Warn(object message, Exception exception)
        {
            Write(Level.Warn, regularLayout, message, exception, false);
        }

        public void WarnFormat(string format, params object[] args)
        {
            WriteFormat(Level.Warn, regularLayout, format, args, false);
        }

        public void Error(object message)
        {
            Write(Level.Error, regularLayout, message, null, false);
        }

        public void Error(object message, Exception exception)
        {
            Write(Level.Error, regularLayout, message, exception, false);
        }

        public void ErrorFormat(string format, params object[] args)
        {
            WriteFormat(Level.Error, regularLayout, format, args, false);
        }

        public void Fatal(object message, Exception exception)
        {
            Write(Level.Fatal, regularLayout, message, exception, false);
        }

        #endregion

        #region Trace lines

        public void Trace(object message)
        {
            Write(traceLevel, traceLayout, message, null, false);
        }

        public void TraceFormat(string format, params object[] args)
        {
            WriteFormat(traceLevel, traceLayout, format, args, false);
        }

        /// <summary>
        /// Trace line written to this logger and to the AGENT logger.
        /// </summary>
        public void GlobalTrace(object message)
        {
            Write(traceLevel, traceLayout, message, null, true);
        }

        public void GlobalTraceFormat(string format, params object[] args)
        {
            WriteFormat(traceLevel, traceLayout, format, args, true);
        }

        #endregion

        private void WriteFormat(Level level, ILayout layout, string format, object[] args, bool global)
        {
            if (!log.Logger.IsEnabledFor(level) && !(global && GlobalLog.Logger.IsEnabledFor(level)))
            {
                return;
            }
            string message = (args == null || args.Length == 0)
                ? format
                : string.Format(CultureInfo.InvariantCulture, format, args);
            Write(level, layout, message, null, global);
        }

        private ILog GlobalLog
        {
            get { return GetLogger(LoggerType.AGENT).log; }
        }

        /// <summary>
        /// Writes one line. Without a layout of its own (and outside GlobalTrace) the line goes
        /// the usual log4net way; otherwise it is handed to every appender the logger (and for
        /// GlobalTrace the AGENT logger) reaches, each appender rendering it once with the layout.
        /// </summary>
        private void Write(Level level, ILayout layout, object message, Exception exception, bool global)
        {
            ILogger target = log.Logger;
            ILogger globalTarget = global ? GlobalLog.Logger : null;
            if (globalTarget == target)
            {
                globalTarget = null;
            }

            if (layout == null && globalTarget == null)
            {
                target.Log(declaringType, level, message, exception);
                return;
            }

            Logger hierarchyTarget = target as Logger;
            Logger hierarchyGlobal = globalTarget as Logger;
            if (hierarchyTarget == null || (globalTarget != null && hierarchyGlobal == null))
            {
                target.Log(declaringType, level, message, exception);
                if (globalTarget != null)
                {
                    globalTarget.Log(declaringType, level, message, exception);
                }
                return;
            }

            List<IAppender> appenders = new List<IAppender>();
            LoggingEvent loggingEvent = null;
            if (target.IsEnabledFor(level))
            {
                CollectAppenders(hierarchyTarget, appenders);
                loggingEvent = new LoggingEvent(declaringType, target.Repository, target.Name, level, message, exception);
            }
            if (hierarchyGlobal != null && hierarchyGlobal.IsEnabledFor(level))
            {
                CollectAppenders(hierarchyGlobal, appenders);
                if (loggingEvent == null)
                {
                    loggingEvent = new LoggingEvent(declaringType, globalTarget.Repository, globalTarget.Name, level, message, exception);
                }
            }
            if (loggingEvent == null)
            {
                return;
            }

            foreach (IAppender appender in appenders)
            {
                AppenderSkeleton skeleton = appender as AppenderSkeleton;
                if (layout == null || skeleton == null)
                {
                    appender.DoAppend(loggingEvent);
                    continue;
                }
                // AppenderSkeleton.DoAppend locks the appender too, so nobody else writes
                // through it while it holds the other layout.
                lock (skeleton)
                {
                    ILayout appenderLayout = skeleton.Layout;
                    skeleton.Layout = layout;
                    try
                    {
                        skeleton.DoAppend(loggingEvent);
                    }
                    finally
                    {
                        skeleton.Layout = appenderLayout;
                    }
                }
            }
        }

        /// <summary>
        /// Adds the appenders of the logger and of its parents (as far as additivity goes),
        /// each once.
        /// </summary>
        private static void CollectAppenders(Logger logger, List<IAppender> appenders)
        {
            for (Logger current = logger; current != null; current = current.Parent)
            {
                foreach (IAppender appender in current.Appenders)
                {
                    if (!appenders.Contains(appender))
                    {
                        appenders.Add(appender);
                    }
                }
                if (!current.Additivity)
                {
                    break;
                }
            }
        }
    }
}
