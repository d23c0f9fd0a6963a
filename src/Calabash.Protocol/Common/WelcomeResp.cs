/*
 * Response message with one ushort field whose initial value is 4096, which is 1024 times 4.
 */
namespace Calabash.Protocol.Common
{
    public class WelcomeResp : CommonRespMessage
    {
        public ushort data = 1024 *4;
    }
}
