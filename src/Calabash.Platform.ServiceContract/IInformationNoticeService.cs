using System;
using Calabash.Platform.Model;
using Calabash.Platform.Model.Common;

namespace Calabash.Platform.ServiceContract
{
    /// <summary>
    /// A session's reports for the user (OnReport) and its debug text (OnDebug).
    /// </summary>
    public interface IInformationNoticeService
    {
        event EventHandler<EventArgs<Log>> OnReport;

        event EventHandler<EventArgs<string>> OnDebug;
    }
}
