namespace Calabash.Platform.Model
{
    /// <summary>
    /// One displayed counter bound to a room or an anchor. ValueUint is text, not a number, and may
    /// be empty.
    /// </summary>
    public class DisplayProperty
    {
        /// <summary>
        /// 属性拥有者（房间/主播）
        /// </summary>
        public PropertyOwner Owner;

        /// <summary>
        /// 属性类别（如fans_num）
        /// </summary>
        public PropertyType Type;

        /// <summary>
        /// JSON属性名（master的属性为sgin自身的JSON属性名，而不是type的值）
        /// </summary>
        public string PropertyName;

        /// <summary>
        /// 实际属性值 master和sgin可为""
        /// </summary>
        public string ValueUint;

        /// <summary>
        /// 国际化之后的显示文本
        /// </summary>
        public string DisplayText;
    }
}
