/*
 * Turns one received danmu of a known kind into a single JSON object, with no indentation as
 * JsonTextWriter writes by default, and enqueues it on mDanmakuList under a lock. Any other kind
 * is dropped. Sender fields come from the UserDanmu's FromUser. Gift fields combine the message
 * with the matching entry in gifts, priced in platformUnit.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json;

using Calabash.Protocol.Daemon;
using Calabash.Platform.Model;


namespace DanmakuProxy
{
    public partial class DanmakuClient
    {
        /// <summary>
        /// Each danmu enqueues one JSON object, the same lines DanmakuProxy writes: "type" is chat,
        /// gift, follow, join or notice; the sender's fields follow, then the kind's own.
        /// </summary>
        private void danmu(DanmuResp resp)
        {
            string type = resp.danmu is ChatMessage ? "chat" : resp.danmu is SendGiftMessage ? "gift"
                : resp.danmu is FollowMessage ? "follow" : resp.danmu is JoinRoomMessage ? "join"
                : resp.danmu is NoticeMessage ? "notice" : null;
            // A null type means none of the five kinds matched, so the method returns before any
            // writer is made and nothing is queued.
            if (type == null)
            {
                return;
            }

            StringWriter stringWriter = new StringWriter();
            JsonWriter writer = new JsonTextWriter(stringWriter);
            writer.WriteStartObject();
            writer.WritePropertyName("type");
            writer.WriteValue(type);
            // A danmu that is not a UserDanmu, or that has no FromUser, gets no uid, name, level
            // or role fields.
            User user = (resp.danmu as UserDanmu)?.FromUser;
            if (user != null)
            {
                writer.WritePropertyName("uid");
                writer.WriteValue(user.Id);
                writer.WritePropertyName("name");
                // The nickname wins unless it is null or empty. For example, NickName "" with Name
                // "abc" writes the converted "abc".
                writer.WriteValue(ConvertBase64(string.IsNullOrEmpty(user.NickName) ? user.Name : user.NickName));
                // The three level fields appear only with a Grade. For example, Text "V5" gives
                // levelsn "[V5]".
                if (user.Grade != null)
                {
                    writer.WritePropertyName("level");
                    writer.WriteValue(user.Grade.Level);
                    writer.WritePropertyName("leveln");
                    writer.WriteValue(LevelnSwitch(user.Grade.Text));
                    writer.WritePropertyName("levelsn");
                    writer.WriteValue("[" + user.Grade.Text + "]");
                }
                writer.WritePropertyName("role");
                // The role is written as the enum member's name, not its number.
                writer.WriteValue(user.Role.ToString());
            }

            if (resp.danmu is ChatMessage chat)
            {
                writer.WritePropertyName("text");
                writer.WriteValue(ConvertBase64(chat.Text));
            }
            else if (resp.danmu is NoticeMessage notice)
            {
                writer.WritePropertyName("text");
                writer.WriteValue(ConvertBase64(notice.Content));
            }
            else if (resp.danmu is SendGiftMessage sendGift)
            {
                // A null gifts list, or no gift with this id, leaves gift null. Find takes the
                // first gift whose id matches.
                Gift gift = gifts?.Find(x => x.Id == sendGift.GiftId);
                // The price in the platform's unit; 0 for a gift not listed or not priced in it.
                decimal price = gift == null ? 0 : gift.Prices.Where(x => x.Current != null && x.Current.Name == platformUnit)
                    .Select(x => x.Value).FirstOrDefault();
                writer.WritePropertyName("giftid");
                writer.WriteValue(sendGift.GiftId);
                writer.WritePropertyName("giftname");
                writer.WriteValue(ConvertBase64(gift?.Name));
                writer.WritePropertyName("count");
                writer.WriteValue(sendGift.Count);
                writer.WritePropertyName("price");
                writer.WriteValue(price);
                writer.WritePropertyName("unit");
                writer.WriteValue(ConvertBase64(platformUnit));
            }
            writer.WriteEndObject();
            // Flush makes sure everything written has reached stringWriter before ToString reads
            // it.
            writer.Flush();

            // The queue is shared with whatever drains it, so every access has to lock this same
            // object.
            lock (this.mDanmakuList)
            {
                this.mDanmakuList.Enqueue(stringWriter.ToString());
            }
        }
    }
}
