/*
 * Contract that supplies the Configure settings object through one parameterless call.
 */
using Calabash.Platform.Model;

namespace Calabash.Platform.Protocol.ServerContract
{
    interface IConfigureService
    {
        Configure GetConfigure();
    }
}
