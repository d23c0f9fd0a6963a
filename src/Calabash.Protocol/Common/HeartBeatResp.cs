/*
 * Response message that adds no fields to those it inherits from CommonRespMessage.
 */
namespace Calabash.Protocol.Common
{
    public class HeartBeatResp : CommonRespMessage
    {
    }
}
