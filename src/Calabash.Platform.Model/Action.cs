using System;

namespace Calabash.Platform.Model
{
    /// <summary>
    /// Messages refer to actions by this Id as a plain string, through ActionId and SendActionId.
    /// </summary>
    public class Action
    {
        /// <summary>
        /// 唯一地址标识
        /// </summary>
        public string Id;

        /// <summary>
        /// 名字
        /// </summary>
        public string Name;
    }
}
