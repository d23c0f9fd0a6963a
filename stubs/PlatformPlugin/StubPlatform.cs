// Stand-in for a live platform's plug-in, which is not part of this code: it speaks the line
// protocol of stubs/LiveServer (one JSON text per line on TCP, one per text frame on WebSocket).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Calabash.Platform.Model;
using Calabash.Platform.Protocol.ServerContract;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;

namespace Calabash.Platform.Stubs
{
    /// <summary>
    /// One class fills every role of a platform, so PlatformService makes one instance for them
    /// all. The subclass describes the platform; the endpoints come from the cloud.
    /// </summary>
    internal abstract class StubPlatform : IConfigureService, IProtocolInitializer, IProtocolMessageConvertor, IProtocolMessageHandler, IAuthService
    {
        /// <summary>
        /// The descriptor each platform handed out, for GetUser, which is given none.
        /// </summary>
        static readonly ConcurrentDictionary<Type, PlatformDescriptor> descriptors = new ConcurrentDictionary<Type, PlatformDescriptor>();

        static readonly INetLinkHeartbeat lineHeartbeat = new Heartbeat((link, context) => Write(link, new JObject { ["cmd"] = "ping" }));

        static readonly INetLinkHeartbeat pingHeartbeat = new Heartbeat((link, context) => ((IWebSocketLink)link).Ping());

        protected abstract PlatformDescriptor Describe();

        protected static DisplayProperty Property(PropertyOwner owner, PropertyType type, string name, string text)
        {
            return new DisplayProperty { Owner = owner, Type = type, PropertyName = name, ValueUint = string.Empty, DisplayText = text };
        }

        Configure IConfigureService.GetConfigure()
        {
            var descriptor = Describe();
            descriptor.CanSendDanmum = true;
            descriptors[GetType()] = descriptor;
            return new Configure
            {
                Descriptor = descriptor,
                ProtocolContextInitializer = GetType(),
                ProtocolMessageConvertor = GetType(),
                ProtocolMessageHandler = GetType(),
                AuthService = GetType(),
                OtherConfig = new Dictionary<string, string>(),
                MainVersion = 1,
                SubVersion = 0
            };
        }

        IDictionary<string, string> IProtocolInitializer.OtherConfig { get; set; }

        /// <summary>
        /// The link for the endpoint's type joins the room once open, with the cookies SetAuth put
        /// on the context: in the join line on TCP, in the handshake on WebSocket.
        /// </summary>
        Task IProtocolInitializer.Initialize(string roomId, IProtocolContext context)
        {
            context.EventMessageService.OnMessage<SendDanmuMessage>(x =>
            {
                foreach (var link in x.Links) Write(link, new JObject { ["cmd"] = "send", ["text"] = x.Message });
            });
            context.ProtocolLink.OnConnecting = e =>
            {
                var ctx = e.ProtocolContext;
                var cookies = ctx.Get<IDictionary<string, string>>() ?? new Dictionary<string, string>();
                var join = new JObject { ["cmd"] = "join", ["room"] = roomId };
                INetLink link;
                var ws = e.Endpoint as WebScoketServerEndpoint;
                if (ws != null)
                {
                    var wsLink = ctx.NetLinkFactory.CreateWebSocketLink("websocket", ws, ctx, pingHeartbeat);
                    foreach (var c in cookies) wsLink.SetCookie(c.Key, c.Value);
                    link = wsLink;
                }
                else
                {
                    link = ctx.NetLinkFactory.CreateTcpLink("tcp", (TcpServerEndpoint)e.Endpoint, ctx, lineHeartbeat);
                    join["cookies"] = JObject.FromObject(cookies);
                }
                ctx.Set(new LineBuffer());
                link.OnOpen += (s, a) => Write(link, join);
                ctx.ProtocolLink.AddNetLink(link);
            };
            return Task.FromResult(0);
        }

        List<Gift> IProtocolInitializer.GetRoomGiftList(string roomId, PlatformDescriptor descriptor)
        {
            return descriptor.RoomGiftList;
        }

        /// <summary>
        /// TCP data comes in chunks, kept in the context's LineBuffer until a line is whole; a
        /// message holds every whole line, or is null when there is none yet.
        /// </summary>
        IProtocolMessage IProtocolMessageConvertor.ToProtocolMessage(INetLink link, INetLinkData linkData, IProtocolContext context)
        {
            var lines = new List<JObject>();
            var text = linkData as INetLinkData<string>;
            if (text != null)
                lines.Add(JObject.Parse(text.Data));
            else
            {
                var buffer = context.Get<LineBuffer>();
                buffer.AddRange(((INetLinkData<byte[]>)linkData).Data);
                int end;
                while ((end = buffer.IndexOf((byte)'\n')) >= 0)
                {
                    var line = Encoding.UTF8.GetString(buffer.GetRange(0, end).ToArray());
                    buffer.RemoveRange(0, end + 1);
                    if (line.Trim().Length > 0) lines.Add(JObject.Parse(line));
                }
            }
            return lines.Any() ? new LineMessage { Link = link, Data = lines } : null;
        }

        void IProtocolMessageHandler.Handler<T>(T message, IProtocolContext context)
        {
            var events = context.EventMessageService;
            var descriptor = context.Descriptor;
            foreach (var m in (List<JObject>)message.GetData())
            {
                var user = ToUser(m["user"]);
                switch ((string)m["cmd"])
                {
                    case "joined":
                        events.SendMessage(new ProtocolPreparedMessage
                        {
                            Message = new ProtocolPreparedEventArgs
                            {
                                RoomInfo = new Room { Id = (string)m["room"], Name = (string)m["room"], Title = (string)m["title"] },
                                AnchorInfo = new Anchor { Id = (string)m["anchor"]["id"], Name = (string)m["anchor"]["name"], NickName = (string)m["anchor"]["name"] },
                                Gifts = descriptor.RoomGiftList,
                                Faces = descriptor.FaceList
                            }
                        });
                        break;
                    case "login": events.SendMessage(new AuthSuccessedMessage { Message = user }); break;
                    case "chat": Received(events, new ChatMessage { FromUser = user, Text = (string)m["text"] }); break;
                    case "gift":
                        var count = (int)m["count"];
                        Received(events, new SendGiftMessage { FromUser = user, GiftId = (string)m["gift"], Count = count, ActualCount = count, Combo = 1 });
                        break;
                    case "follow": Received(events, new FollowMessage { FromUser = user }); break;
                    case "join": Received(events, new JoinRoomMessage { FromUser = user }); break;
                    case "notice": Received(events, new NoticeMessage { Content = (string)m["text"] }); break;
                    case "prop":
                        var name = (string)m["name"];
                        var declared = descriptor.Properties.FirstOrDefault(p => p.PropertyName == name);
                        events.SendMessage(new PropertyValueChangedMessage
                        {
                            Message = new PropertyValueList { new PropertyValue { Owner = declared != null ? declared.Owner : PropertyOwner.Room, Property = name, Value = (string)m["value"] } }
                        });
                        break;
                    case "gifts":
                        events.SendMessage(new GiftChangedMessage
                        {
                            Message = m["gifts"].Values<string>().Select(id => descriptor.GiftList.FirstOrDefault(g => g.Id == id) ?? new Gift { Id = id, Name = id }).ToList()
                        });
                        break;
                }
            }
        }

        void IAuthService.SetAuth(IDictionary<string, string> cookies, IProtocolContext context)
        {
            context.Set(cookies);
        }

        /// <summary>
        /// Asks the room server whose cookies these are, over a short connection of its own; null
        /// when they log nobody in.
        /// </summary>
        Task<User> IAuthService.GetUser(IDictionary<string, string> cookies)
        {
            return Task.Run(() =>
            {
                var endpoint = descriptors[GetType()].EndpointList.FirstOrDefault();
                var ask = new JObject { ["cmd"] = "whois", ["cookies"] = JObject.FromObject(cookies ?? new Dictionary<string, string>()) }.ToString(Formatting.None);
                string answer = null;
                var ws = endpoint as WebScoketServerEndpoint;
                if (ws != null)
                {
                    using (var got = new ManualResetEventSlim())
                    using (var socket = new WebSocket(ws.Uri))
                    {
                        socket.OnMessage += (s, e) => { answer = e.Data; got.Set(); };
                        socket.Connect();
                        socket.Send(ask);
                        got.Wait(5000);
                    }
                }
                else
                {
                    var tcp = (TcpServerEndpoint)endpoint;
                    using (var client = new TcpClient(tcp.IPAddr, tcp.Port) { ReceiveTimeout = 5000 })
                    {
                        var bytes = Encoding.UTF8.GetBytes(ask + "\n");
                        client.GetStream().Write(bytes, 0, bytes.Length);
                        answer = new StreamReader(client.GetStream(), Encoding.UTF8).ReadLine();
                    }
                }
                if (answer == null) throw new TimeoutException("房间服务器未回答");
                return ToUser(JObject.Parse(answer)["user"]);
            });
        }

        static void Received(IEventMessageService events, Danmu danmu)
        {
            danmu.RecvTime = DateTime.Now;
            events.SendMessage(new DanmuReceivedMessage { Message = danmu });
        }

        static User ToUser(JToken user)
        {
            if (user == null || user.Type == JTokenType.Null) return null;
            var grade = user["grade"];
            return new User
            {
                Id = (string)user["id"], Name = (string)user["name"], NickName = (string)user["nick"],
                Role = user["role"] != null ? (UserRole)Enum.Parse(typeof(UserRole), (string)user["role"]) : UserRole.观众,
                Grade = grade != null ? new UserGrade { Level = (int)grade["level"], Text = (string)grade["text"] } : null
            };
        }

        static void Write(INetLink link, JObject message)
        {
            var text = message.ToString(Formatting.None);
            if (link is IWebSocketLink)
                link.Send(new StringLinkData { Data = text });
            else
                link.Send(new ByteArrayLinkData { Data = Encoding.UTF8.GetBytes(text + "\n") });
        }

        /// <summary>
        /// The bytes of a TCP line not yet whole.
        /// </summary>
        class LineBuffer : List<byte>
        {
        }

        /// <summary>
        /// The whole lines one piece of link data held.
        /// </summary>
        class LineMessage : IProtocolMessage<List<JObject>>
        {
            internal INetLink Link;
            internal List<JObject> Data;

            INetLink IProtocolMessage.Link { get { return Link; } }
            string IProtocolMessage.MsgType { get { return "lines"; } }
            object IProtocolMessage.GetData() { return Data; }
            List<JObject> IProtocolMessage<List<JObject>>.Data { get { return Data; } }
        }

        /// <summary>
        /// A beat about every 9.5 s (10 ticks of the link's heartbeat loop).
        /// </summary>
        class Heartbeat : INetLinkHeartbeat
        {
            readonly Action<INetLink, IProtocolContext> onHeart;

            internal Heartbeat(Action<INetLink, IProtocolContext> onHeart)
            {
                this.onHeart = onHeart;
            }

            int INetLinkHeartbeat.HeartbeatTimer { get { return 10; } }
            Action<INetLink, IProtocolContext> INetLinkHeartbeat.OnHeart { get { return onHeart; } }
        }
    }
}
