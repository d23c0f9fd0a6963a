/*
 * Supplies the daemon message set's code-to-type pairs. MessageTypeCodes finds this class by
 * reflection and creates it through a non-public constructor. It then copies each pair into its
 * code and type maps, where they sit beside the common set's codes.
 */
using System.Collections.Generic;

namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// Not public, yet it is still found, because Activator.CreateInstance is called with nonPublic
    /// true.
    /// </summary>
    class DaemonMessageTypeCodeService : IMessageTypeCodeService
    {
        /// <summary>
        /// Codes from 2001 up, clear of the common set's 1001 to 1005.
        /// </summary>
        static List<MessageTypeMapItem> list = new List<MessageTypeMapItem>() {
            new MessageTypeMapItem(2001,typeof(GetSupportPlatformListReq)),
            new MessageTypeMapItem(2002,typeof(GetSupportPlatformListResp)),
            new MessageTypeMapItem(2003,typeof(SelectRoomReq)),
            new MessageTypeMapItem(2004,typeof(SelectRoomResp)),
            new MessageTypeMapItem(2005,typeof(ConnectRoomReq)),
            new MessageTypeMapItem(2006,typeof(RoomOpenResp)),
            new MessageTypeMapItem(2007,typeof(RoomOpenErrorResp)),
            new MessageTypeMapItem(2008,typeof(DanmuResp)),
            new MessageTypeMapItem(2009,typeof(PropertyValueChangeResp)),
            new MessageTypeMapItem(2010,typeof(DanmuTotalResp)),
            new MessageTypeMapItem(2011,typeof(GiftListChangedResp)),
            new MessageTypeMapItem(2012,typeof(ReportResp)),
            new MessageTypeMapItem(2013,typeof(DebugResp)),
            new MessageTypeMapItem(2014,typeof(SetLinkAuthReq)),
            new MessageTypeMapItem(2015,typeof(UserLoginSuccessed)),
            new MessageTypeMapItem(2016,typeof(SendDanmuReq)),
            new MessageTypeMapItem(2017,typeof(SendDanmuResp)),
            new MessageTypeMapItem(2018,typeof(GetPlatformUserReq)),
            new MessageTypeMapItem(2019,typeof(GetPlatformUserResp))
        };

        /// <summary>
        /// Returns the shared static list itself, so every instance hands out the same pairs; a
        /// code repeated in another set would overwrite this set's entry when loaded.
        /// </summary>
        IEnumerable<MessageTypeMapItem> IMessageTypeCodeService.Items
        {
            get { return list; }
        }
    }
}
