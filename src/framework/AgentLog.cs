using System;
using log4net;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The agent's logger: a thin wrapper over a log4net logger, one named logger per LoggerType.
    /// </summary>
    public class AgentLog
    {
        public enum LoggerType
        {
            LOCALASSETSCANNER,
            REGULAR,
            MemoryMonitor
        }

        private readonly ILog log;

        public AgentLog(ILog log)
        {
            this.log = log;
        }

        public static AgentLog GetLogger(LoggerType type)
        {
            return new AgentLog(LogManager.GetLogger(type.ToString()));
        }

        public bool IsDebugEnabled { get { return log.IsDebugEnabled; } }
        public bool IsInfoEnabled { get { return log.IsInfoEnabled; } }
        public bool IsWarnEnabled { get { return log.IsWarnEnabled; } }
        public bool IsErrorEnabled { get { return log.IsErrorEnabled; } }

        public void Debug(string message)
        {
            log.Debug(message);
        }

        public void DebugFormat(string format, params object[] args)
        {
            log.DebugFormat(format, args);
        }

        public void Info(string message)
        {
            log.Info(message);
        }

        public void InfoFormat(string format, params object[] args)
        {
            log.InfoFormat(format, args);
        }

        public void WarnFormat(string format, params object[] args)
        {
            log.WarnFormat(format, args);
        }

        public void Error(string message)
        {
            log.Error(message);
        }

        public void Error(string message, Exception exception)
        {
            log.Error(message, exception);
        }

        public void ErrorFormat(string format, params object[] args)
        {
            log.ErrorFormat(format, args);
        }
    }
}
