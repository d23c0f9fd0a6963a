/*
 * Answers three daemon requests from the platform layer, looking a platform up by descriptor Id
 * and replying to the asking client through message.Client. An unknown platform still gets a
 * reply, with an empty or null body instead of an error.
 */
using System.Collections.Generic;
using System.Linq;
using Calabash.Common;
using Calabash.Platform.Model;
using Calabash.Platform.ServiceContract;
using Calabash.Protocol.Daemon;
using Calabash.Transport.Interface;

namespace Calabash.Daemon
{
    /// <summary>
    /// Answers what clients ask of the platforms themselves: the platform list, a room's display
    /// properties and whose cookies these are.
    /// </summary>
    [Inject]
    class PlatformRequestHandler : IEventHandler<RequestMessageEvent<GetSupportPlatformListReq>>,
        IEventHandler<RequestMessageEvent<SelectRoomReq>>,
        IEventHandler<RequestMessageEvent<GetPlatformUserReq>>
    {
        private readonly ICalabashService calabashService;

        public PlatformRequestHandler(ICalabashService calabashService)
        {
            this.calabashService = calabashService;
        }

        /// <summary>
        /// Null for a platform no plug-in serves.
        /// </summary>
        internal IPlatformService Find(string platformId)
        {
            // The first service whose Descriptor.Id equals platformId wins; the comparison is
            // ordinal and case-sensitive.
            return calabashService.PlatformServiceList.FirstOrDefault(p => p.Descriptor.Id == platformId);
        }

        void IEventHandler<RequestMessageEvent<GetSupportPlatformListReq>>.Handler(RequestMessageEvent<GetSupportPlatformListReq> message)
        {
            message.Client.Send(new GetSupportPlatformListResp { List = calabashService.PlatformDescriptorList.ToList() });
        }

        void IEventHandler<RequestMessageEvent<SelectRoomReq>>.Handler(RequestMessageEvent<SelectRoomReq> message)
        {
            IPlatformService service = Find(message.Message.platformId);
            // An unknown platform gets an empty property list rather than null.
            message.Client.Send(new SelectRoomResp { propertyList = service != null ? service.Descriptor.Properties : new List<DisplayProperty>() });
        }

        void IEventHandler<RequestMessageEvent<GetPlatformUserReq>>.Handler(RequestMessageEvent<GetPlatformUserReq> message)
        {
            IPlatformService service = Find(message.Message.platformId);
            if (service == null)
            {
                message.Client.Send(new GetPlatformUserResp());
                return;
            }
            // The reply is sent from the continuation once GetUser completes; a faulted lookup
            // sends a null user instead of propagating the exception.
            service.GetUser(message.Message.cookies).ContinueWith(t =>
                message.Client.Send(new GetPlatformUserResp { user = t.IsFaulted ? null : t.Result }));
        }
    }
}
