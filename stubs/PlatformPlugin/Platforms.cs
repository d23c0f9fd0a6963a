// Stand-in for the Douyu, Huya and Panda plug-ins: the ids, properties and versions each plug-in
// gives its platform; stubs/LiveServer's cloud fills in the rest, endpoints included.
using System.Collections.Generic;
using Calabash.Platform.Model;

namespace Calabash.Platform.Stubs
{
    /// <summary>
    /// Douyu, reached over TCP; its properties are the ones DanmakuProxy.putRoomInfo reads by name.
    /// </summary>
    internal class DouyuPlatform : StubPlatform
    {
        protected override PlatformDescriptor Describe()
        {
            return new PlatformDescriptor
            {
                Id = "Douyu",
                Properties = new List<DisplayProperty>
                {
                    Property(PropertyOwner.Room, PropertyType.UserOnline, "UserCount", "在线人数"),
                    Property(PropertyOwner.Room, PropertyType.UserOnline, "Hot", "热度"),
                    Property(PropertyOwner.Anchor, PropertyType.FansNumber, "FansNum", "关注")
                }
            };
        }
    }

    /// <summary>
    /// Huya, reached over WebSocket; DanmakuProxy.putRoomInfo reads its properties by type.
    /// </summary>
    internal class HuyaPlatform : StubPlatform
    {
        protected override PlatformDescriptor Describe()
        {
            return new PlatformDescriptor
            {
                Id = "Huya",
                Properties = new List<DisplayProperty>
                {
                    Property(PropertyOwner.Room, PropertyType.UserOnline, "Online", "人气"),
                    Property(PropertyOwner.Anchor, PropertyType.FansNumber, "Subscribers", "订阅"),
                    Property(PropertyOwner.Room, PropertyType.GiftScore, "GiftScore", "礼物")
                }
            };
        }
    }

    /// <summary>
    /// Panda, reached over TCP; its properties have names of their own, so DanmakuProxy.putRoomInfo
    /// reads them by type.
    /// </summary>
    internal class PandaPlatform : StubPlatform
    {
        protected override PlatformDescriptor Describe()
        {
            return new PlatformDescriptor
            {
                Id = "Panda",
                Properties = new List<DisplayProperty>
                {
                    Property(PropertyOwner.Room, PropertyType.UserOnline, "Viewers", "观众"),
                    Property(PropertyOwner.Anchor, PropertyType.FansNumber, "Followers", "粉丝"),
                    Property(PropertyOwner.Room, PropertyType.GiftScore, "Bamboo", "竹子")
                }
            };
        }
    }
}
