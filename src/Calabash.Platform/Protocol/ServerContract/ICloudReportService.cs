/*
 * Reporting contract that takes a command type string and an untyped content object.
 */
using System;

namespace Calabash.Platform.Protocol.ServerContract
{
    interface ICloudReportService
    {
        void Report(string cmdType, Object content);
    }
}
