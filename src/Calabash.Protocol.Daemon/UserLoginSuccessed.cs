namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// The room's login was accepted. Code 2015 in the daemon code service.
    /// </summary>
    public class UserLoginSuccessed : DaemonRespMessage
    {
    }
}
