/*
 * Holds one display template string for each danmu kind.
 */
namespace Calabash.Platform.Model
{
    public class DanmuDisplayTemplate
    {
        public string Chat;

        public string JoinRoom;

        public string SendGift;

        public string Follow;
    }
}
