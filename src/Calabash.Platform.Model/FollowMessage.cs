/*
 * Follow danmu that carries the action id tied to the follow.
 */
namespace Calabash.Platform.Model
{
    public class FollowMessage : UserDanmu
    {
        public string ActionId;
    }
}
