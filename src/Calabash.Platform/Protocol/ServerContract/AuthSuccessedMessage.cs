/*
 * Event message type whose payload is a User, built on EventMessage.
 */
using Calabash.Platform.Model;

namespace Calabash.Platform.Protocol.ServerContract
{
    class AuthSuccessedMessage : EventMessage<User>
    {
    }
}
