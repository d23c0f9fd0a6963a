namespace Calabash.Platform.ServiceContract
{
    /// <summary>
    /// A session's send queue.
    /// </summary>
    public interface IDanmuSendService
    {
        void Start();

        void Stop();

        void SendDanmu(string content, string requestId, int weight);
    }
}
