namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// The room's totals so far, sent on a steady tick. Code 2010 in the daemon code service.
    /// </summary>
    public class DanmuTotalResp : DaemonRespMessage
    {
        public long chatMessageTotal;
        public long userTotal;
        public decimal giftScoreTotal;
    }
}
