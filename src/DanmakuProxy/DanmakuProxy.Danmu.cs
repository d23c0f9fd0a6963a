using System.IO;
using System.Linq;
using Newtonsoft.Json;

using Calabash.Protocol.Daemon;
using Calabash.Platform.Model;


namespace DanmakuProxy
{
    public partial class DanmakuProxy
    {
        /// <summary>
        /// Each danmu enqueues one JSON object whose "type" names its kind: chat, gift, follow,
        /// join or notice. The sender is written through FormatUser; texts, gift names and the
        /// unit go through ConvertBase64. Danmu from a user whose id, name or nickname is in the
        /// blacklist are dropped.
        /// </summary>
        private void danmu(DanmuResp resp)
        {
            User user = (resp.danmu as UserDanmu)?.FromUser;
            if (user != null && (m_blackList.Contains(user.Id) || m_blackList.Contains(user.Name) || m_blackList.Contains(user.NickName)))
            {
                return;
            }

            string type = resp.danmu is ChatMessage ? "chat" : resp.danmu is SendGiftMessage ? "gift"
                : resp.danmu is FollowMessage ? "follow" : resp.danmu is JoinRoomMessage ? "join"
                : resp.danmu is NoticeMessage ? "notice" : null;
            if (type == null)
            {
                return;
            }

            StringWriter stringWriter = new StringWriter();
            Newtonsoft.Json.JsonWriter writer = new JsonTextWriter(stringWriter);
            writer.WriteStartObject();
            writer.WritePropertyName("type");
            writer.WriteValue(type);
            if (user != null)
            {
                FormatUser(ref user, ref writer);
            }

            if (resp.danmu is ChatMessage chat)
            {
                writer.WritePropertyName("text");
                writer.WriteValue(this.ConvertBase64(chat.Text));
            }
            else if (resp.danmu is NoticeMessage notice)
            {
                writer.WritePropertyName("text");
                writer.WriteValue(this.ConvertBase64(notice.Content));
            }
            else if (resp.danmu is SendGiftMessage sendGift)
            {
                // The price in the platform's unit; a gift missing from the list, or with no price
                // in that unit, is written with price 0 (and, when missing, an empty name).
                Gift gift = mGifts?.Find(x => x.Id == sendGift.GiftId);
                decimal price = gift == null ? 0 : gift.Prices.Where(x => x.Current != null && x.Current.Name == platformUnit)
                    .Select(x => x.Value).FirstOrDefault();
                writer.WritePropertyName("giftid");
                writer.WriteValue(sendGift.GiftId);
                writer.WritePropertyName("giftname");
                writer.WriteValue(this.ConvertBase64(gift?.Name));
                writer.WritePropertyName("count");
                writer.WriteValue(sendGift.Count);
                writer.WritePropertyName("price");
                writer.WriteValue(price);
                writer.WritePropertyName("unit");
                writer.WriteValue(this.ConvertBase64(platformUnit));
            }
            writer.WriteEndObject();
            writer.Flush();
            string DMInfo = stringWriter.GetStringBuilder().ToString();

            lock (mDanmakuList)
            {
                mDanmakuList.Enqueue(DMInfo);
            }
        }
    }
}
