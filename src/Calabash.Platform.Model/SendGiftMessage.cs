namespace Calabash.Platform.Model
{
    /// <summary>
    /// Count is the number shown and ActualCount the number charged, so the two can differ. Combo
    /// is the increment from this send, normally 1, added to a running total. When HitTotal is set,
    /// that total is not shown. ToUserId and ToUserName stay null unless a specific recipient is
    /// chosen.
    /// </summary>
    public class SendGiftMessage : UserDanmu
    {
        /// <summary>
        /// 礼物ID
        /// </summary>
        public string GiftId;

        /// <summary>
        /// 显示数量
        /// </summary>
        public int Count;

        /// <summary>
        /// 实际扣费数量
        /// </summary>
        public int ActualCount;

        /// <summary>
        /// 本次赠送COMBO值（1） 用于Combo累加
        /// </summary>
        public int Combo;

        /// <summary>
        /// 是否免费
        /// </summary>
        public bool IsFree;

        /// <summary>
        /// 发送礼物时使用的action id
        /// </summary>
        public string SendActionId;

        /// <summary>
        /// Hit接收总数，如果为真，那么Combo值不会被显示（下一个For Bto的标记C）
        /// </summary>
        public bool HitTotal;

        /// <summary>
        /// 赠送礼物给谁（可空） 用于直播间内有按钮对某个指定主播送礼物的情况
        /// </summary>
        public string ToUserId;

        /// <summary>
        /// 礼物目标用户的名字
        /// </summary>
        public string ToUserName;
    }
}
