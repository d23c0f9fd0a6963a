/*
 * Lifecycle states; a plain enum, so no transition order is enforced.
 */
namespace Calabash.Transport.Interface {
    internal enum State {
        Ready,
        Connecting,
        Running,
        Closing,
        Closed,
        Error,
    }
}
