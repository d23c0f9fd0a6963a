/*
 * RespMessage subtype marked with ICommonRespMessage, and the base of AuthResp, HeartBeatResp and
 * WelcomeResp.
 */
namespace Calabash.Protocol
{
    public class CommonRespMessage: RespMessage,ICommonRespMessage
    {
    }
}
