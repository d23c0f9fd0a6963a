namespace Calabash.Platform.Model
{
    /// <summary>
    /// 图片类型
    /// </summary>
    public enum ImageType
    {
        /// <summary>
        /// Values follow declaration order: JPG is 0 and is the default.
        /// </summary>
        JPG,
        PNG,
        GIF,
        ICO,
        SVG
    }

    /// <summary>
    /// 角色
    /// </summary>
    public enum UserRole
    {
        /// <summary>
        /// Members are Chinese identifiers, and references must match them exactly.
        /// </summary>
        主播,
        观众,
        房管,
        超管,
        特殊,
        其他,       //- 一些具有特殊标记秀场非常拉风的系统，不方便归并到七小品种的，你可以放到“其他”这个档期
        小葫芦
    }

    /// <summary>
    /// 属性拥有者类型
    /// </summary>
    public enum PropertyOwner
    {
        /// <summary>
        /// 直播间属性
        /// </summary>
        Room = 0,
        /// <summary>
        /// 主播属性
        /// </summary>
        Anchor = 1,
    }

    /// <summary>
    /// 属性类别（主播属性优先级高于直播间属性）
    /// </summary>
    public enum PropertyType
    {
        /// <summary>
        /// Later values are implicit, so inserting a member renumbers everything after it.
        /// </summary>
        UserOnline = 0, // 当前在线总人气
        UserOnlineTotal, // 累计在线总人气
        NobleOnlie, // 直播间贵族数/守护团数
        FansNumber, // 粉丝数
        GiftScore,  // 礼物热度
        FaceScore,  // 表情热度
        OtherScore,  // 其它热度
        Other       // 其他自定义类型，一串UTF-8编码字串，仅供显示
    }


    /// <summary>
    /// 最终客户端类型
    /// </summary>
    public enum ClientType
    {
        /// <summary>
        /// The tens digit groups clients: 1x is PC and 2x is mobile. For example, Android 21 falls
        /// under Mobile 20.
        /// </summary>
        PCWeb = 10,
        PCClient = 11,
        Mobile = 20,
        Android = 21,
        IOS = 22
    }

    public enum DanmuSendResult
    {
        /// <summary>
        /// Send is 0 and is the default. The spelling Successed must stay as written for existing
        /// references.
        /// </summary>
        Send = 0,
        Successed,
        Failed,
        Discarded
    }
}
