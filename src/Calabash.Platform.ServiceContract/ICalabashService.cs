using System.Collections.Generic;
using Calabash.Platform.Model;

namespace Calabash.Platform.ServiceContract
{
    /// <summary>
    /// Entry to the platform layer: the loaded platforms' descriptors and one service per platform.
    /// Both lists block until the plug-ins are loaded and the cloud fill has ended.
    /// </summary>
    public interface ICalabashService
    {
        IEnumerable<PlatformDescriptor> PlatformDescriptorList { get; }

        IEnumerable<IPlatformService> PlatformServiceList { get; }
    }
}
