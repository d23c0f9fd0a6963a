namespace Calabash.Protocol.Daemon.Configures.Fields
{
    /// <summary>
    /// Base of the danmu field configurations.
    /// </summary>
    public abstract class DanmuField
    {
    }
}
