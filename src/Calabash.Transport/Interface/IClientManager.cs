/*
 * Contract for a component that receives clients handed to it.
 */
namespace Calabash.Transport.Interface {
    internal interface IClientManager {
        void Accept(IClient client);
    }
}
