/*
 * Logging contract where Report takes a structured Log and WriteLog a plain string.
 */
using Calabash.Platform.Model.Common;

namespace Calabash.Platform.Protocol.ServerContract
{
    interface IReportService
    {
        void Report(Log msg);

        void WriteLog(string msg);
    }
}
