namespace Calabash.Platform.Model
{
    /// <summary>
    /// TransportId is optional and may be null. ActionId names the join action.
    /// </summary>
    public class JoinRoomMessage : UserDanmu
    {
        /// <summary>
        /// 加入房间将调用的session
        /// </summary>
        public string ActionId;

        /// <summary>
        /// 承运器ID（可选，用于优化）
        /// </summary>
        public string TransportId;
    }
}
