/*
 * Round-trips messages through ToPacket/ToBytes and back through PacketHelper.ReadFrom/ToMessage
 * with a shared SMS4 transform. It checks the header layout, that a polymorphic member keeps its
 * concrete type, and that damaged packets give null. It also checks that SMS4 decryption restores
 * padded data.
 */
using System;
using System.Linq;
using Calabash.Protocol;
using Calabash.Platform.Model;
using Calabash.Protocol.Common;
using Calabash.Protocol.Daemon;
using Calabash.Protocol.Serializer;
using Xunit;

namespace Calabash.Protocol.Tests
{
    public class PacketTests
    {
        static readonly ICryptoTransform crypto = new SMS4();

        [Fact]
        public void CommonMessageComesBackWithItsFields()
        {
            var bytes = new AuthReq { key = "k1", order = 7, pid = "p", vid = "v" }.ToPacket(crypto).ToBytes();

            // The first four bytes hold the length of the whole packet, header included.
            Assert.Equal(bytes.Length, BitConverter.ToInt32(bytes, 0));
            // The next four bytes hold the message type code, expected to be 1002 for AuthReq.
            Assert.Equal(1002, BitConverter.ToInt32(bytes, 4));
            var message = Assert.IsType<AuthReq>(PacketHelper.ReadFrom(bytes, crypto).ToMessage());
            Assert.Equal(("k1", 7UL, "p", "v"), (message.key, message.order, message.pid, message.vid));
        }

        [Fact]
        public void DaemonMessageKeepsTheClassOfItsAbstractMember()
        {
            var gift = new SendGiftMessage { GiftId = "g1", Count = 3, FromUser = new User { Id = "u1" } };
            var bytes = new DanmuResp { danmu = gift }.ToPacket(crypto).ToBytes();

            // DanmuResp is expected to carry type code 2008.
            Assert.Equal(2008, BitConverter.ToInt32(bytes, 4));
            var message = Assert.IsType<DanmuResp>(PacketHelper.ReadFrom(bytes, crypto).ToMessage());
            var back = Assert.IsType<SendGiftMessage>(message.danmu);
            Assert.Equal(("g1", 3, "u1"), (back.GiftId, back.Count, back.FromUser.Id));
        }

        [Fact]
        public void TruncatedUnknownOrUndecodablePacketsGiveNull()
        {
            var bytes = new WelcomeResp().ToPacket(crypto).ToBytes();

            // Dropping one byte leaves fewer bytes than the length prefix claims.
            Assert.Null(PacketHelper.ReadFrom(bytes.Take(bytes.Length - 1).ToArray(), crypto));
            var foreign = (byte[])bytes.Clone();
            // Overwrites the type code with one no message uses.
            BitConverter.GetBytes(424242).CopyTo(foreign, 4);
            Assert.Null(PacketHelper.ReadFrom(foreign, crypto));
            var garbled = (byte[])bytes.Clone();
            // Flipping the last byte corrupts the encrypted body; the null may come from ReadFrom
            // or from ToMessage, hence the ?. operator.
            garbled[garbled.Length - 1] ^= 0xFF;
            Assert.Null(PacketHelper.ReadFrom(garbled, crypto)?.ToMessage());
        }

        [Fact]
        public void Sms4DecryptsWhatItEncrypted()
        {
            // 37 bytes is not a multiple of 16, so encryption must pad to whole blocks.
            var source = Enumerable.Range(0, 37).Select(i => (byte)i).ToArray();
            var encrypted = crypto.Encrypt(source);

            // Only the first 37 bytes are compared, since the ciphertext is longer.
            Assert.NotEqual(source, encrypted.Take(source.Length));
            Assert.Equal(0, encrypted.Length % 16);
            Assert.Equal(source, crypto.Decrypt(encrypted));
        }
    }
}
