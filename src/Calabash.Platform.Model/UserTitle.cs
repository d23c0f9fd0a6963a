using System.Collections.Generic;

namespace Calabash.Platform.Model
{
    /// <summary>
    /// e.g. Brand
    /// </summary>
    public class UserTitle
    {
        /// <summary>
        /// 等级
        /// </summary>
        public string Level;
        /// <summary>
        /// 头衔名 eg: 贵族，姥爷，超级VIP，粉丝，守护，员外
        /// </summary>
        public string Title;

        /// <summary>
        /// 所属荣誉主题（如粉丝、贵族）
        /// </summary>
        public string TitleType;

        /// <summary>
        /// 所属荣誉的等级
        /// </summary>
        public int Weight;

        /// <summary>
        /// Starts empty. Weight is the numeric field for ordering titles, while Level is only text.
        /// </summary>
        public List<Image> Images = new List<Image>();
    }
}
