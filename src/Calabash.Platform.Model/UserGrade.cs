using System.Collections.Generic;

namespace Calabash.Platform.Model
{
    /// <summary>
    /// 用户等级
    /// </summary>
    public class UserGrade
    {
        /// <summary>
        /// 等级
        /// </summary>
        public int Level;

        /// <summary>
        /// 显示文本
        /// </summary>
        public string Text;

        /// <summary>
        /// 图片
        /// </summary>
        public List<Image> Images = new List<Image>();
    }
}
