using System;
using System.Collections.Generic;

namespace Calabash.Platform.Model
{
    /// <summary>
    /// Format of action: {{session_id}}/session/{name}
    /// </summary>
    public class ActionMap
    {
        /// <summary>
        /// 关注
        /// </summary>
        public List<Action> FollowAction;

        /// <summary>
        /// 进入房间
        /// </summary>
        public List<Action> JoinAction;

        /// <summary>
        /// 进入房间，推荐一次性发送到所有乘客
        /// </summary>
        public List<Action> JoinTransport;

        /// <summary>
        /// 发送礼物/聊天等
        /// </summary>
        public List<Action> SendAction;

        /// <summary>
        /// Creates every list up front so callers can add or iterate without null checks. A field
        /// that is reassigned later can still become null.
        /// </summary>
        public ActionMap()
        {
            FollowAction = new List<Action>();

            JoinAction = new List<Action>();

            JoinTransport = new List<Action>();

            SendAction = new List<Action>();
        }
    }
}
