using System.Collections.Generic;

namespace Calabash.Platform.Model
{
    /// <summary>
    /// 主播的全部信息
    /// </summary>
    public class Anchor : User
    {
        /// <summary>
        /// 属性
        /// </summary>
        public List<string> Properties = new List<string>();
    }
}
