using Calabash.Platform.Protocol.ServerContract;

namespace Calabash.Platform.Common
{
    partial class ProtocolContext
    {
        /// <summary>
        /// 事件消息服务
        /// </summary>
        internal IEventMessageService eventMessageService;
    }
}
