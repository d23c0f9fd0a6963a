namespace Calabash.Platform.Model
{
    /// <summary>
    /// Sealed currency entry. RMB is an exchange rate, so 10 units at rate 0.1 equal 1 RMB.
    /// </summary>
    public sealed class PlatformCurrency
    {
        /// <summary>
        /// 自定义货币名称
        /// </summary>
        public string Name;

        /// <summary>
        /// 自定义货币对人民币RMB的汇率
        /// </summary>
        public decimal RMB;
    }
}
