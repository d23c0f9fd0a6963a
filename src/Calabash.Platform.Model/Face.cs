using System.Collections.Generic;

namespace Calabash.Platform.Model
{
    /// <summary>
    /// 表情资料
    /// </summary>
    public class Face
    {
        /// <summary>
        /// 标记串
        /// </summary>
        public string Tag;

        /// <summary>
        /// 显示文本
        /// </summary>
        public string DisplayText;

        /// <summary>
        /// 图片
        /// </summary>
        public List<Image> Images = new List<Image>();
    }
}
