using System;
using System.Collections.Generic;
using Calabash.Platform.Model;

namespace Calabash.Platform.ServiceContract
{
    /// <summary>
    /// One room session: Start connects (and reconnects) until Stop; the events carry what the room
    /// sends.
    /// </summary>
    public interface IProtocolService
    {
        Guid Id { get; }

        event EventHandler<ProtocolPreparedEventArgs> OnPrepared;

        event EventHandler OnAuth;

        event EventHandler OnStoped;

        event EventHandler<EventArgs<Danmu>> OnReceiveDanmu;

        event EventHandler<EventArgs<PropertyValueList>> OnPropertyChanged;

        event EventHandler<EventArgs<List<Gift>>> OnGiftChanged;

        /// <summary>
        /// Raised on the fourth failed connect in a row.
        /// </summary>
        event EventHandler OnStartError;

        /// <summary>
        /// Keyed by the requestId given to SendDanmu.
        /// </summary>
        event EventHandler<EventArgs<IDictionary<string, DanmuSendResult>>> OnDanmuSendResult;

        void Start(IDictionary<string, string> cookies);

        /// <summary>
        /// disposable ends the session for good.
        /// </summary>
        void Stop(bool disposable);

        void SetLinkAuth(IDictionary<string, string> cookies);

        /// <summary>
        /// Higher weight is sent first; dropped unless connected and logged in.
        /// </summary>
        void SendDanmu(string danmuMsg, string requestId, int weight);

        PropertyValueList GetLastPropertyValueList();

        IInformationNoticeService NoticeService { get; }
    }
}
