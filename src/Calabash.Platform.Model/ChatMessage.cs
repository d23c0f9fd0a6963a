/*
 * Chat danmu that carries the sender's text, inherited from UserDanmu.
 */
namespace Calabash.Platform.Model
{
    public class ChatMessage : UserDanmu
    {
        /// <summary>
        /// 文本
        /// </summary>
        public string Text;
    }
}
