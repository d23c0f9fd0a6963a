/*
 * Request message that adds no fields to those it inherits from CommonReqMessage.
 */
namespace Calabash.Protocol.Common
{
    public class HeartBeatReq : CommonReqMessage
    {
    }
}
