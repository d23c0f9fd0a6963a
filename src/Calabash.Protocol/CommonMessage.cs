/*
 * Concrete Message subtype that implements ICommonMessage and adds no members of its own.
 */
namespace Calabash.Protocol
{
    public class CommonMessage : Message, ICommonMessage
    {
    }
}
