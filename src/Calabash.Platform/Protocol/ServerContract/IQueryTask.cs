/*
 * Periodic task contract with a settable period and the action to run.
 */
using System;

namespace Calabash.Platform.Protocol.ServerContract
{
    interface IQueryTask
    {
        int Period { get; set; }
        Action Action { get;  set; }
    }
}
