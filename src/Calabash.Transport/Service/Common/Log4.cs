/*
 * Wraps a log4net logger named Calabash.Transport, fetched on first use, behind Info, Error, Debug
 * and Warn methods; Fatal is private.
 */
using Calabash.Common;
using log4net;

namespace Calabash.Transport.Service.Common
{
    [Inject]
    internal class Log4
    {
        ILog _log4 = null;
        ILog _Log4
        {
            get
            {
                // GetLogger returns the same logger for the same name, so the field ends up
                // holding one instance.
                if (_log4 == null)
                {
                    lock (this)
                    {
                        _log4 = log4net.LogManager.GetLogger("Calabash.Transport");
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

        void Fatal(object message)
        {
            _Log4.Fatal(message);
        }
    }
}
