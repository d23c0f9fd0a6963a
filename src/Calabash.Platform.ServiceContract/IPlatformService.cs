using System.Collections.Generic;
using System.Threading.Tasks;
using Calabash.Platform.Model;

namespace Calabash.Platform.ServiceContract
{
    /// <summary>
    /// One platform: its descriptor, a new room session per call, the user behind cookies and a
    /// room's gift list.
    /// </summary>
    public interface IPlatformService
    {
        PlatformDescriptor Descriptor { get; }

        IProtocolService CreateProtocolService(string roomId);

        Task<User> GetUser(IDictionary<string, string> cookies);

        List<Gift> GetRoomGiftList(string roomId);
    }
}
