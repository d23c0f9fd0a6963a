/*
 * Logs an exception by walking down to its innermost inner exception and writing only that one's
 * message and stack trace, each prefixed with the context when one is given; for example, context
 * "recv" and message "x" give "recv:x".
 */
using System;
using Calabash.Platform.Protocol.ServerContract;

namespace Calabash.Platform.Common
{
    internal static class ExceptionExt
    {
        internal static void Log(this Exception e, IReportService report, string context = null)
        {
            if (e == null) return;
            if (e.InnerException != null) Log(e.InnerException, report, context);
            else
            {
                var msg = string.IsNullOrEmpty(context) ? e.Message : context + ":" + e.Message;
                var trace = string.IsNullOrEmpty(context) ? e.StackTrace : context + ":" + e.StackTrace;
                report.WriteLog(msg);
                report.WriteLog(trace);
            }
        }
    }
}
