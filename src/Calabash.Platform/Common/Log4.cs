/*
 * Thin wrapper over a single log4net logger named Calabash.Platform.Protocol, fetched on first
 * use. Each method forwards its message at the matching level, and where the output goes depends
 * on the log4net configuration.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace Calabash.Platform.Common
{
    /// <summary>
    /// 用于记录系统级日志
    /// </summary>
    internal class Log4
    {
        private ILog _Log4
        {
            get
            {
                // log4net returns the same logger for the same name, so a repeated fetch yields
                // the same instance.
                if (_log4 == null)
                {
                    lock (this)
                    {                        
                        _log4 = LogManager.GetLogger("Calabash.Platform.Protocol");
                    }
                }
                return _log4;
            }
        }

        internal void Info(object message)
        {
            _Log4.Info(message);
        }

        internal void Error(object message)
        {
            _Log4.Error(message);
        }
        internal void Debug(object message)
        {
            _Log4.Debug(message);
        }
        internal void Warn(object message)
        {
            _Log4.Warn(message);
        }

        private void Fatal(object message)
        {
            _Log4.Fatal(message);
        }

        private ILog _log4 = null;
    }
}
