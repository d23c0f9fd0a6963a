/*
 * Exposes the server endpoint as one read-only property.
 */
namespace Calabash.Transport.Interface {
    internal interface IEndPointProvider {
        IEndPoint ServerEndpoint { get; }
    }
}
