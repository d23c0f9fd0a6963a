namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// Sends a danmu into the client's room; answered by SendDanmuResp. Code 2016 in the daemon code service.
    /// </summary>
    public class SendDanmuReq : DaemonReqMessage
    {
        public string text;
        public string requestId;
        public int weight;
    }
}
