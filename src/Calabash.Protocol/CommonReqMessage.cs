/*
 * ReqMessage subtype marked with ICommonReqMessage, and the base class of AuthReq and
 * HeartBeatReq.
 */
namespace Calabash.Protocol
{
    public class CommonReqMessage : ReqMessage, ICommonReqMessage
    {
    }
}
