// A platform plug-in for the tests, copied into the test output's Platforms folder.
// Room protocol, one text line each way: "join ROOM" and "say TEXT" from the link;
// "ready", "auth", "gift", "danmu TEXT", "prop NAME VALUE" (a room property) from the server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Calabash.Platform.Model;
using Calabash.Platform.Protocol.ServerContract;

namespace Calabash.Platform.TestPlugin
{
    /// <summary>
    /// Describes platform test at version 2.1, with one room property, online, of type UserOnline.
    /// One Protocol type fills all four protocol roles. The subclasses below change only the id or
    /// the version, so several versions of test are offered, plus a second id, dead.
    /// </summary>
    class Platform : IConfigureService
    {
        protected virtual string Id => "test";
        protected virtual int Main => 2;
        protected virtual int Sub => 1;

        Configure IConfigureService.GetConfigure()
        {
            var descriptor = new PlatformDescriptor { Id = Id, CanSendDanmum = true, SendDanmuInterval = 0 };
            descriptor.Properties.Add(new DisplayProperty { Owner = PropertyOwner.Room, PropertyName = "online", Type = PropertyType.UserOnline });
            var t = typeof(Protocol);
            return new Configure { Descriptor = descriptor, MainVersion = Main, SubVersion = Sub, ProtocolContextInitializer = t, ProtocolMessageConvertor = t, ProtocolMessageHandler = t, AuthService = t };
        }
    }

    class OlderMain : Platform { protected override int Main => 1; protected override int Sub => 9; }
    class OlderSub : Platform { protected override int Sub => 0; }
    class Dead : Platform { protected override string Id => "dead"; }

    /// <summary>
    /// Carries one received chunk as text. GetData hands that text to Handler, which splits it into
    /// lines.
    /// </summary>
    class Line : IProtocolMessage
    {
        public INetLink Link { get; set; }
        public string MsgType { get; set; }
        public string Text;
        public object GetData() => Text;
    }

    class Protocol : IProtocolInitializer, IProtocolMessageConvertor, IProtocolMessageHandler, IAuthService
    {
        public IDictionary<string, string> OtherConfig { get; set; }

        public Task Initialize(string roomId, IProtocolContext context)
        {
            // The query task keeps reposting online with value 7. That is why sessions report
            // "prop online 7" even though the server never sends it.
            context.QueryTask.Period = 100;
            context.QueryTask.Action = () => Post(context, new PropertyValueChangedMessage { Message = new PropertyValueList { new PropertyValue { Owner = PropertyOwner.Room, Property = "online", Value = "7" } } });
            // Each SendDanmuMessage is written as a "say" line to every link the message names.
            context.EventMessageService.OnMessage<SendDanmuMessage>(m => m.Links.ToList().ForEach(l => Write(l, "say " + m.Message)));
            // On connect, a TCP link is made for the endpoint and added to the protocol link. The
            // endpoint must be a TcpServerEndpoint or the cast throws. Once the link is open, it
            // sends "join ROOM".
            context.ProtocolLink.OnConnecting = e =>
            {
                var link = e.ProtocolContext.NetLinkFactory.CreateTcpLink("room", (TcpServerEndpoint)e.Endpoint, e.ProtocolContext);
                link.OnOpen += (s, a) => Write(link, "join " + roomId);
                e.ProtocolContext.ProtocolLink.AddNetLink(link);
            };
            return Task.CompletedTask;
        }

        /// <summary>
        /// The newline ends each command so the room side can read it with ReadLine.
        /// </summary>
        static void Write(INetLink link, string line) => link.Send(new ByteArrayLinkData { Data = Encoding.UTF8.GetBytes(line + "\n") });

        static void Post(IProtocolContext context, IEventMessage message) => context.EventMessageService.SendMessage(message);

        /// <summary>
        /// The whole chunk is decoded as UTF-8 with no regard to line boundaries; Handler does the
        /// splitting.
        /// </summary>
        public IProtocolMessage ToProtocolMessage(INetLink link, INetLinkData linkData, IProtocolContext context)
            => new Line { Link = link, MsgType = "lines", Text = Encoding.UTF8.GetString(((ByteArrayLinkData)linkData).Data) };

        public void Handler<T>(T message, IProtocolContext context) where T : IProtocolMessage
        {
            // Empty pieces are dropped, so the trailing newline of the last line adds no extra
            // command.
            foreach (var line in ((string)message.GetData()).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                // Words are split on single spaces. A danmu line keeps only its second word as the
                // text, and a prop line takes the second and third words as name and value.
                var w = line.Split(' ');
                // Lines with any other first word are ignored.
                if (w[0] == "ready") Post(context, new ProtocolPreparedMessage { Message = new ProtocolPreparedEventArgs { RoomInfo = new Room { Name = "room" } } });
                if (w[0] == "auth") Post(context, new AuthSuccessedMessage { Message = new User() });
                if (w[0] == "gift") Post(context, new GiftChangedMessage { Message = new List<Gift> { new Gift { Id = "g" } } });
                if (w[0] == "danmu") Post(context, new DanmuReceivedMessage { Message = new ChatMessage { Text = w[1] } });
                if (w[0] == "prop") Post(context, new PropertyValueChangedMessage { Message = new PropertyValueList { new PropertyValue { Owner = PropertyOwner.Room, Property = w[1], Value = w[2] } } });
            }
        }

        public List<Gift> GetRoomGiftList(string roomId, PlatformDescriptor descriptor) => new List<Gift>();

        /// <summary>
        /// SetAuth ignores the cookies and GetUser returns an empty User, so nothing here checks a
        /// login.
        /// </summary>
        public void SetAuth(IDictionary<string, string> cookies, IProtocolContext context) { }

        public Task<User> GetUser(IDictionary<string, string> cookies) => Task.FromResult(new User());
    }
}
