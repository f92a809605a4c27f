/*
 * Wraps a log4net ILog so that a message is written only when both log4net's own level and the
 * numeric LogLevel allow it. Each Is...Enabled property combines the two checks, and every write
 * method asks its property first. The Format variants are therefore never called while their level
 * is off.
 */
using System;
using log4net;

namespace dradaria.agent.AVDefender.AVDefenderEventServer
{
    /// <summary>
    /// log4net logger whose levels can be narrowed further by the log level each agent request
    /// carries: 0 logs nothing, 1 errors, 2 also warnings, 3 also info, 4 and above also debug.
    /// </summary>
    public class AVDefenderServerLogger
    {
        private const int ErrorLevel = 1;
        private const int WarnLevel = 2;
        private const int InfoLevel = 3;
        private const int DebugLevel = 4;

        private readonly ILog log;
        /// <summary>
        /// Starts at 5, above DebugLevel, so only log4net's configuration filters until a level is
        /// set. Values are not clamped: 0 or any negative number silences every method.
        /// </summary>
        private int logLevel = 5;

        public AVDefenderServerLogger(ILog log)
        {
            this.log = log;
        }

        public ILog Log
        {
            get { return log; }
        }

        public int LogLevel
        {
            get { return logLevel; }
            set { logLevel = value; }
        }

        public bool IsDebugEnabled
        {
            // Example: with LogLevel 3 this is false even when log4net has debug on, so Debug and
            // DebugFormat write nothing.
            get { return logLevel >= DebugLevel && log.IsDebugEnabled; }
        }

        public bool IsInfoEnabled
        {
            get { return logLevel >= InfoLevel && log.IsInfoEnabled; }
        }

        public bool IsWarnEnabled
        {
            get { return logLevel >= WarnLevel && log.IsWarnEnabled; }
        }

        public bool IsErrorEnabled
        {
            get { return logLevel >= ErrorLevel && log.IsErrorEnabled; }
        }

        public void Debug(object message)
        {
            if (IsDebugEnabled) log.Debug(message);
        }

        public void DebugFormat(string format, params object[] args)
        {
            if (IsDebugEnabled) log.DebugFormat(format, args);
        }

        public void Info(object message)
        {
            if (IsInfoEnabled) log.Info(message);
        }

        public void InfoFormat(string format, params object[] args)
        {
            if (IsInfoEnabled) log.InfoFormat(format, args);
        }

        public void Warn(object message)
        {
            if (IsWarnEnabled) log.Warn(message);
        }

        public void WarnFormat(string format, params object[] args)
        {
            if (IsWarnEnabled) log.WarnFormat(format, args);
        }

        public void Error(object message)
        {
            if (IsErrorEnabled) log.Error(message);
        }

        public void ErrorFormat(string format, params object[] args)
        {
            if (IsErrorEnabled) log.ErrorFormat(format, args);
        }
    }
}
