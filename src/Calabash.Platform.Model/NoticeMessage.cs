/*
 * A danmu with no sender that carries only notice content text.
 */
namespace Calabash.Platform.Model
{
    /// <summary>
    /// 对应了议题中对“邀请消息的显示格式”的描述
    /// </summary>
    public class NoticeMessage : Danmu
    {
        public string Content;
    }
}
