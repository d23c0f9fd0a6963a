/*
 * Creates a log folder under the application base directory when the type is first used.
 */
using System;
using Calabash.Platform.Model;
using System.IO;

namespace Calabash.Platform.Common
{
    internal class LogService : IDisposable
    {
        static LogService()
        {
            logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
            // Runs once per application domain, the first time the type is touched, before any
            // instance exists.
            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }
        }

        static readonly string logPath;

        readonly StreamWriter sw = null;

        internal LogService(string roomName)
        {
        }

        static string GetLogFileName(string roomName)
        {
            string result = string.Empty;
            return result;
        }

        internal void Writeline(string log)
        {
        }

        void IDisposable.Dispose()
        {
        }
    }
}
