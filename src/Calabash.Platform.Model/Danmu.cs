/*
 * Abstract danmu bases: an optional arrival time, plus the sender and client for user messages.
 */
using System;

namespace Calabash.Platform.Model
{
    /// <summary>
    /// 弹幕数据
    /// </summary>
    public abstract class Danmu
    {
        /// <summary>
        /// 消息到达时间
        /// </summary>
        public DateTime? RecvTime;
    }

    public abstract class UserDanmu : Danmu
    {
        public User FromUser;

        /// <summary>
        /// Null leaves the client type unset.
        /// </summary>
        public ClientType? FromClient;
    }
}
