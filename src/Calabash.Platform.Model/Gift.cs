/*
 * A gift entry priced in several platform currencies, with image lists.
 */
using System.Collections.Generic;

namespace Calabash.Platform.Model
{
    /// <summary>
    /// A struct value holding an amount in one platform currency.
    /// </summary>
    public struct Money
    {
        public PlatformCurrency Current;
        public decimal Value;
    }

    public class Gift
    {
        public string Id;

        public string Name;

        /// <summary>
        /// 简称
        /// </summary>
        public string Nickname;

        /// <summary>
        /// One Money entry for each currency the gift is priced in.
        /// </summary>
        public List<Money> Prices = new List<Money>();

        /// <summary>
        /// 图片列表
        /// </summary>
        public List<Image> Images = new List<Image>();

        /// <summary>
        /// 特效背景
        /// </summary>
        public List<Image> EffectBackgroundImages = new List<Image>();
    }
}
