namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// Asks for the platforms the daemon supports; answered by GetSupportPlatformListResp. Code 2001 in the daemon code service.
    /// </summary>
    public class GetSupportPlatformListReq : DaemonReqMessage
    {
    }
}
