/*
 * Wraps one ProtocolService built in the constructor and forwards every IProtocolService member to
 * it with no added logic. The wrapper's only decisions lie in the constructor's arguments. All
 * members are explicit interface implementations, so callers reach them only through an
 * IProtocolService reference.
 */
using System;
using System.Collections.Generic;
using Calabash.Platform.Model;
using Calabash.Platform.Protocol.ServerContract;
using Calabash.Platform.ServiceContract;

namespace Calabash.Platform.Common
{
    /// <summary>
    /// The room session PlatformService hands out: one ProtocolService, in the logged-in state when
    /// the platform has an auth service and reporting to the cloud, with every member passed
    /// through.
    /// </summary>
    internal class ProtocolProxyService : IProtocolService
    {
        /// <summary>
        /// The only state; it is set once and never replaced, so every call reaches the same
        /// session.
        /// </summary>
        private readonly IProtocolService protocolService;

        /// <summary>
        /// authService and endpoint are optional; leaving authService null makes the first
        /// ProtocolService argument false.
        /// </summary>
        internal ProtocolProxyService(string roomId, PlatformDescriptor descriptor, IDictionary<string, string> otherConfig,
            IProtocolInitializer protocolContextInitializer,
            IProtocolMessageConvertor protocolMessageConvertor,
            IProtocolMessageHandler protocolMessageHandler,
            Log4 log4, IAuthService authService = null, ServerEndpoint endpoint = null)
        {
            // The first argument mirrors authService != null, and the final argument is always
            // true for sessions created here.
            protocolService = new ProtocolService(authService != null, roomId, descriptor, otherConfig, protocolContextInitializer,
                protocolMessageConvertor, protocolMessageHandler, log4, authService, endpoint, true);
        }

        Guid IProtocolService.Id
        {
            get { return protocolService.Id; }
        }

        /// <summary>
        /// Subscriptions go straight to the inner service, so a handler removed here is removed
        /// there, and the wrapper itself buffers nothing raised before subscribing.
        /// </summary>
        event EventHandler<ProtocolPreparedEventArgs> IProtocolService.OnPrepared
        {
            add { protocolService.OnPrepared += value; }
            remove { protocolService.OnPrepared -= value; }
        }

        event EventHandler IProtocolService.OnAuth
        {
            add { protocolService.OnAuth += value; }
            remove { protocolService.OnAuth -= value; }
        }

        event EventHandler IProtocolService.OnStoped
        {
            add { protocolService.OnStoped += value; }
            remove { protocolService.OnStoped -= value; }
        }

        event EventHandler<EventArgs<Danmu>> IProtocolService.OnReceiveDanmu
        {
            add { protocolService.OnReceiveDanmu += value; }
            remove { protocolService.OnReceiveDanmu -= value; }
        }

        event EventHandler<EventArgs<PropertyValueList>> IProtocolService.OnPropertyChanged
        {
            add { protocolService.OnPropertyChanged += value; }
            remove { protocolService.OnPropertyChanged -= value; }
        }

        event EventHandler<EventArgs<List<Gift>>> IProtocolService.OnGiftChanged
        {
            add { protocolService.OnGiftChanged += value; }
            remove { protocolService.OnGiftChanged -= value; }
        }

        event EventHandler IProtocolService.OnStartError
        {
            add { protocolService.OnStartError += value; }
            remove { protocolService.OnStartError -= value; }
        }

        event EventHandler<EventArgs<IDictionary<string, DanmuSendResult>>> IProtocolService.OnDanmuSendResult
        {
            add { protocolService.OnDanmuSendResult += value; }
            remove { protocolService.OnDanmuSendResult -= value; }
        }

        /// <summary>
        /// Calls are forwarded without checks, so any precondition or exception comes from the
        /// inner ProtocolService.
        /// </summary>
        void IProtocolService.Start(IDictionary<string, string> cookies)
        {
            protocolService.Start(cookies);
        }

        /// <summary>
        /// The disposable flag, true when RoomRequestHandler stops a session, reaches the inner
        /// service unchanged.
        /// </summary>
        void IProtocolService.Stop(bool disposable)
        {
            protocolService.Stop(disposable);
        }

        void IProtocolService.SetLinkAuth(IDictionary<string, string> cookies)
        {
            protocolService.SetLinkAuth(cookies);
        }

        void IProtocolService.SendDanmu(string danmuMsg, string requestId, int weight)
        {
            protocolService.SendDanmu(danmuMsg, requestId, weight);
        }

        PropertyValueList IProtocolService.GetLastPropertyValueList()
        {
            return protocolService.GetLastPropertyValueList();
        }

        /// <summary>
        /// Returns the inner service's notice service, so OnReport and OnDebug subscriptions land
        /// on it directly.
        /// </summary>
        IInformationNoticeService IProtocolService.NoticeService
        {
            get { return protocolService.NoticeService; }
        }
    }
}
