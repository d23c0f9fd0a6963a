/*
 * Runs one live-room protocol session. Start wakes a monitor loop, which calls Run to build a
 * fresh protocol link, register message listeners and connect. A second loop takes received danmu
 * from a bounded queue and raises them to subscribers. Link closes, link errors, connect timeouts
 * and initializer or connect failures clear isRunning and signal stopEvent, so the monitor loop
 * calls Run again; it pauses about three seconds first when the close carried this service's id.
 * Property changes are cached by owner and name, and a timer wakes a background task that sends
 * them with room and anchor details to the cloud report service.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calabash.Platform.Model;
using Calabash.Platform.Protocol.ServerContract;
using Calabash.Platform.ServiceContract;
using Newtonsoft.Json;
using Calabash.Platform.Model.Common;
using Calabash.Common;
using Calabash.Platform.Common.Tools;
namespace Calabash.Platform.Common
{
    internal class ProtocolService : IProtocolService
    {
        /// <summary>
        /// Payload built by ReportRoomInfoMessage. The JsonProperty attributes let Newtonsoft
        /// serialize these internal fields and fix each key to the field's own name.
        /// </summary>
        internal class RoomInfoMessage
        {
            [JsonProperty("Client")]
            internal int Client;
            [JsonProperty("PlatformId")]
            internal string PlatformId;
            [JsonProperty("MainVersion")]
            internal int MainVersion;
            [JsonProperty("SubVersion")]
            internal int SubVersion;
            [JsonProperty("RoomId")]
            internal string RoomId;
            [JsonProperty("RoomName")]
            internal string RoomName;
            [JsonProperty("RoomTitle")]
            internal string RoomTitle;
            [JsonProperty("AnchorId")]
            internal string AnchorId;
            [JsonProperty("AnchorName")]
            internal string AnchorName;
            [JsonProperty("RoomProperties")]
            internal List<RoomProperty> RoomProperties;
            [JsonProperty("MachineID")]
            internal string MachineID;
        }
        /// <summary>
        /// One cached property value, joined with the descriptor's property list so it carries the
        /// descriptor's declared type.
        /// </summary>
        internal class RoomProperty
        {
            [JsonProperty("Property")]
            internal string Property;
            [JsonProperty("Value")]
            internal string Value;
            [JsonProperty("PropertyType")]
            internal PropertyType PropertyType;
        }

        /// <summary>
        /// Start moves Ready, Closed or Error to Connecting. FireOnPrepared sets Running, Stop
        /// passes through Closing to Closed, and FireOnStartError sets Error. Ready is only the
        /// initial value.
        /// </summary>
        private enum State
        {
            Ready = 0,
            Connecting = 1,
            Running = 2,
            Closing = 3,
            Closed = 4,
            Error = 5,
        }

        /// <summary>
        /// Backing fields for the explicitly implemented interface events. Clean removes every
        /// handler from each of them.
        /// </summary>
        private event EventHandler<ProtocolPreparedEventArgs> onPrepared;

        private event EventHandler onAuth;

        private event EventHandler onStoped;

        private event EventHandler<EventArgs<Danmu>> onReceiveDanmu;

        private event EventHandler<EventArgs<PropertyValueList>> onPropertyChanged;

        private event EventHandler<EventArgs<List<Gift>>> onGiftChanged;

        private event EventHandler onStartError;

        private event EventHandler<EventArgs<IDictionary<string, DanmuSendResult>>> onDanmuSendResult;

        /// <summary>
        /// Signalled by the timer and by Clean. Each Set releases the report loop in the
        /// constructor for one pass.
        /// </summary>
        private AutoResetEvent reportEvent = new AutoResetEvent(false);
        /// <summary>
        /// Created lazily by the first property change. Disposed only in Clean.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Incremented by each Run and reset by Start and by a prepared message. Run raises the
        /// start error once it passes three.
        /// </summary>
        private int connectErrorCount = 0;

        /// <summary>
        /// Also used as a close reason: OnLinkError closes the link with this id, and OnLinkClosed
        /// compares the reason to it to decide whether to pause before reconnecting.
        /// </summary>
        private Guid id = Guid.NewGuid();
        Guid IProtocolService.Id
        {
            get
            {
                return id;
            }
        }

        event EventHandler<EventArgs<List<Gift>>> IProtocolService.OnGiftChanged
        {
            add
            {
                onGiftChanged += value;
            }

            remove
            {
                onGiftChanged -= value;
            }
        }

        event EventHandler<EventArgs<PropertyValueList>> IProtocolService.OnPropertyChanged
        {
            add
            {
                onPropertyChanged += value;
            }

            remove
            {
                onPropertyChanged -= value;
            }
        }

        event EventHandler<ProtocolPreparedEventArgs> IProtocolService.OnPrepared
        {
            add
            {
                onPrepared += value;
            }

            remove
            {
                onPrepared -= value;
            }
        }

        event EventHandler<EventArgs<Danmu>> IProtocolService.OnReceiveDanmu
        {
            add
            {
                onReceiveDanmu += value;
            }

            remove
            {
                onReceiveDanmu -= value;
            }
        }

        event EventHandler IProtocolService.OnStoped
        {
            add
            {
                onStoped += value;
            }

            remove
            {
                onStoped -= value;
            }
        }

        event EventHandler IProtocolService.OnAuth
        {
            add
            {
                onAuth += value;
            }

            remove
            {
                onAuth -= value;
            }
        }

        event EventHandler IProtocolService.OnStartError
        {
            add
            {
                onStartError += value;
            }

            remove
            {
                onStartError -= value;
            }
        }

        event EventHandler<EventArgs<IDictionary<string, DanmuSendResult>>> IProtocolService.OnDanmuSendResult
        {
            add
            {
                onDanmuSendResult += value;
            }

            remove
            {
                onDanmuSendResult -= value;
            }
        }

        void IProtocolService.SendDanmu(string danmuMsg, string requestId, int weight)
        {
            this.SendDanmu(danmuMsg, requestId, weight);
        }

        void IProtocolService.SetLinkAuth(IDictionary<string, string> cookies)
        {
            this.SetLinkAuth(cookies);
        }

        void IProtocolService.Start(IDictionary<string, string> cookies)
        {
            this.Start(cookies);
        }

        void IProtocolService.Stop(bool disposable)
        {
            ReportService.Report(new Log() { Type = LogType.Information, Content = "正在与服务器断开连接" });
            this.Stop(disposable);
        }

        /// <summary>
        /// Returns an empty list unless the session is Running. Otherwise it returns a snapshot of
        /// the cache with one entry per owner and property name pair.
        /// </summary>
        PropertyValueList IProtocolService.GetLastPropertyValueList()
        {
            PropertyValueList result = new PropertyValueList();
            if (state == State.Running)
                result.AddRange(propertyValueCache.Select(p => new PropertyValue() { Owner = p.Key.Owner, Property = p.Key.PropertyName, Value = p.Value }));
            return result;
        }

        /// <summary>
        /// Key for propertyValueCache. Two keys match when both owner and name match, so a later
        /// value for the same pair replaces the earlier one.
        /// </summary>
        private struct Property : IEquatable<Property>
        {
            public PropertyOwner Owner;
            public string PropertyName;

            public bool Equals(Property other)
            {
                return other.Owner == Owner && other.PropertyName == PropertyName;
            }
        }
        /// <summary>
        /// The same InformationNoticeService instance also serves as ReportService and as the
        /// context's reportService.
        /// </summary>
        IInformationNoticeService IProtocolService.NoticeService { get { return noticeService; } }

        private IReportService ReportService
        {
            get
            {
                return this.noticeService;
            }
        }

        protected readonly string roomId;
        private ServerEndpoint endpoint = null;
        /// <summary>
        /// Bounded to 5000 items. When it is full, Add in the DanmuReceivedMessage listener blocks
        /// its caller until DanmuHandler takes an item.
        /// </summary>
        protected BlockingCollection<Danmu> danmus = new BlockingCollection<Danmu>(5000);
        private INetLinkFactory linkFactory = LinkFactory.Instance;
        private IDanmuSendService danmuSendService = null;

        /// <summary>
        /// Volatile because Clean sets it while the report loop and the timer callback read it on
        /// other threads.
        /// </summary>
        volatile bool disposable = false;

        readonly Task reportTask;

        PlatformDescriptor descriptor;
        ProtocolContext protocolContext;
        IProtocolLink protocolLink = null;
        IProtocolInitializer protocolContextInitializer;
        IProtocolMessageConvertor protocolMessageConvertor;
        IProtocolMessageHandler protocolMessageHandler;
        IAuthService authService;

        InformationNoticeService noticeService = null;

        readonly bool reportCloud;

        readonly Log4 log4;

        ProtocolPreparedEventArgs preparedMessage;

        /// <summary>
        /// Throws when roomId is empty or any required collaborator is null. authService, endpoint
        /// and otherConfig may be null. The protocol context is filled with the shared services, so
        /// the initializer, handler, link and danmu sender all work against the same context and
        /// id.
        /// </summary>
        internal ProtocolService(bool isAuth, string roomId, PlatformDescriptor descriptor, IDictionary<string, string> otherConfig,
            IProtocolInitializer protocolContextInitializer,
            IProtocolMessageConvertor protocolMessageConvertor,
            IProtocolMessageHandler protocolMessageHandler,
            Log4 log4, IAuthService authService = null, ServerEndpoint endpoint = null, bool reportCloud = true)
        {
            this.log4 = log4;

            if (string.IsNullOrEmpty(roomId) || descriptor == null || protocolContextInitializer == null || protocolMessageConvertor == null || protocolMessageHandler == null)
                throw new Exception("创建协议服务失败,给定的参数不能为空");

            this.roomId = roomId;
            this.descriptor = descriptor;
            this.protocolContextInitializer = protocolContextInitializer;
            this.protocolMessageConvertor = protocolMessageConvertor;
            this.protocolMessageHandler = protocolMessageHandler;
            this.authService = authService;
            this.endpoint = endpoint;
            this.protocolContext = new ProtocolContext(isAuth);
            this.protocolContext.otherConfig = otherConfig;
            this.noticeService = new InformationNoticeService(log4);
            this.reportCloud = reportCloud;
            IEventMessageService eventMessageService = new EventMessageService();
            protocolContext.eventMessageService = eventMessageService;
            protocolContext.linkFactory = linkFactory;
            protocolContext.protocolMessageConvertor = this.protocolMessageConvertor;
            protocolContext.protocolMessageHandler = this.protocolMessageHandler;
            protocolContext.reportService = this.noticeService;
            protocolContext.descriptor = descriptor;
            protocolContext.cloudReportService = new CloudReportService(descriptor);
            protocolContext.id = id;
            // Built once here but only started in FireOnPrepared, and only when the descriptor
            // allows sending danmu.
            this.danmuSendService = new DanmuSendService_Sequence(protocolContext);
            // Runs for the object's whole lifetime, independent of Start and Stop. Each signal
            // yields at most one report, and report exceptions are logged so the loop keeps going.
            // It exits only when Clean sets disposable and then signals.
            reportTask = Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    reportEvent.WaitOne();
                    if (disposable)
                    {
                        break;
                    }
                    // With reportCloud false the loop still wakes on each signal but sends
                    // nothing.
                    if (reportCloud)
                    {
                        try
                        {
                            ReportRoomInfoMessage();
                        }
                        catch (Exception e)
                        {
                            log4.Debug("Colud Report Error");
                            log4.Debug(e);
                        }
                    }
                }
                log4.Debug("Colud Task Exit");
            }, TaskCreationOptions.LongRunning);
        }
        private State state = State.Ready;

        /// <summary>
        /// Cancelled by Stop and Clean. A full Stop replaces it afterwards, so a later Start
        /// creates its loops with a live token.
        /// </summary>
        CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        Task receiveDanmuTask = null;
        Task monitorTask = null;

        /// <summary>
        /// Each Set releases a single wait in MonitorHandler. Several Sets made before the loop
        /// waits again count as one.
        /// </summary>
        AutoResetEvent stopEvent = new AutoResetEvent(false);

        /// <summary>
        /// Set by the monitor just before Run and cleared by every close, timeout or failure path.
        /// The monitor only calls Run while it is false, so extra signals during a live connection
        /// do nothing.
        /// </summary>
        bool isRunning = false;
        bool isReconnect = false;

        /// <summary>
        /// Set only by FireOnAuth. SendDanmu needs it together with isRunning.
        /// </summary>
        bool isLogin = false;

        private ConnectionTimeoutMonitor connectTimeoutMonitor = null;

        /// <summary>
        /// Cleared at the start of each Run, so values from an earlier connection do not survive a
        /// reconnect.
        /// </summary>
        private ConcurrentDictionary<Property, string> propertyValueCache = new ConcurrentDictionary<Property, string>();

        /// <summary>
        /// Makes one connection attempt on the monitor thread. It replaces the link, resets the
        /// listeners, and either gives up after too many attempts or initializes and connects.
        /// Success is only known later, when a ProtocolPreparedMessage arrives.
        /// </summary>
        private void Run()
        {
            // A timeout monitor from the previous attempt must not fire against the new link.
            if (connectTimeoutMonitor != null)
            {
                connectTimeoutMonitor.Cancel();
            }
            propertyValueCache.Clear();
            // Chosen once. Without a given endpoint, the first entry of the descriptor's list is
            // used for this and every later reconnect.
            if (endpoint == null)
                endpoint = descriptor.EndpointList.FirstOrDefault();

            // Detaching from the old link keeps its late callbacks from clearing flags or
            // signalling for the new attempt.
            if (protocolLink != null)
            {
                protocolLink.OnData -= OnLinkData;
                protocolLink.OnClosed -= OnLinkClosed;
                protocolLink.OnError -= OnLinkError;
            }
            protocolLink = new ProtocolLink(linkFactory, protocolContext, protocolMessageConvertor);
            protocolContext.protocolLink = protocolLink;
            protocolLink.OnData += OnLinkData;
            protocolLink.OnClosed += OnLinkClosed;
            protocolLink.OnError += OnLinkError;

            (protocolContext.eventMessageService as EventMessageService).CleanListener();
            // The query task stays stopped until the prepared listener below runs it again.
            protocolContext.queryTask.Stop();
            // The listener only queues each danmu. DanmuHandler raises it on its own thread.
            protocolContext.eventMessageService.OnMessage<DanmuReceivedMessage>(x => danmus.Add(x.Message));
            protocolContext.eventMessageService.OnMessage<PropertyValueChangedMessage>(x => FireOnPropertyChanged(new EventArgs<PropertyValueList> { Data = x.Message }));
            protocolContext.eventMessageService.OnMessage<GiftChangedMessage>(x => FireOnGiftChanged(new EventArgs<List<Gift>> { Data = x.Message }));
            protocolContext.eventMessageService.OnMessage<AuthSuccessedMessage>(x => FireOnAuth(new System.EventArgs()));
            // A prepared message ends the attempt count and starts the query task. The empty
            // property list that follows adds nothing to the cache, but it creates the report
            // timer and notifies subscribers.
            protocolContext.eventMessageService.OnMessage<ProtocolPreparedMessage>(x =>
            {
                connectErrorCount = 0;
                protocolContext.queryTask.Run();
                FireOnPrepared(x.Message);
                FireOnPropertyChanged(new EventArgs<PropertyValueList> { Data = new PropertyValueList() });
            });
            protocolContext.eventMessageService.OnMessage<SendDanmuResultMessage>(x => FireOnDanmuSendResult(x));
            // Start sets the count to 0. Run calls one to three connect; the fourth Run since the
            // last prepared message makes it 4 and raises the start error instead.
            connectErrorCount++;
            // This branch sends no signal. The monitor stays idle until Start sets stopEvent
            // again.
            if (connectErrorCount > 3)
            {
                //启动错误
                ReportService.Report(new Log { Type = LogType.Information, Content = "与服务器连接失败" });
                FireOnStartError(new EventArgs());
            }
            else
            {
                ReportService.Report(new Log { Type = LogType.Information, Content = "正在与服务器连接" });
                try
                {
                    // Waited on the monitor thread, so no other Run can start while initialization
                    // is in progress.
                    this.protocolContextInitializer.Initialize(this.roomId, this.protocolContext).Wait();
                }
                catch (Exception e)
                {
                    e.Log(ReportService, "平台初始始化失败");
                    //初始化错误
                    Task.Factory.StartNew(() =>
                    {
                        ReportService.Report(new Log() { Type = LogType.Error, Content = "平台初始始化失败,三秒后重试" });
                        Thread.Sleep(3000);
                        isRunning = false;
                        isLogin = false;
                        stopEvent.Set();
                    });
                    return;
                }

                // Armed before connecting and cancelled by FireOnPrepared or the next Run. If it
                // fires, it closes and drops the link, clears the flags and signals the monitor to
                // retry.
                connectTimeoutMonitor = new ConnectionTimeoutMonitor(() =>
                {
                    if (protocolLink != null)
                    {
                        protocolLink.Close(string.Empty).Wait();
                        if (protocolLink != null)
                        {
                            protocolLink.OnClosed -= OnLinkClosed;
                            protocolLink.OnError -= OnLinkError;
                            protocolLink.OnData -= OnLinkData;
                            protocolLink.OnData -= OnLinkData;
                            protocolLink.OnClosed -= OnLinkClosed;
                            protocolLink.OnError -= OnLinkError;
                        }
                        protocolLink = null;
                    }
                    ReportService.Report(new Log { Type = LogType.Information, Content = "与服务器连接超时,正准备重新连接" });
                    isRunning = false;
                    isLogin = false;
                    stopEvent.Set();
                }, 15);

                try
                {
                    // A successful Connect only opens the link. Running is reached through the
                    // prepared message handled via OnLinkData.
                    protocolLink.Connect(endpoint).Wait();
                }
                catch (Exception e)
                {
                    e.Log(ReportService, "协议连接失败");

                    // Same delayed retry as an initializer failure. There is no return here
                    // because nothing follows in the method.
                    Task.Factory.StartNew(() =>
                    {
                        ReportService.Report(new Log() { Type = LogType.Error, Content = "协议连接失败,三秒后重试" });
                        Thread.Sleep(3000);
                        isRunning = false;
                        isLogin = false;
                        stopEvent.Set();
                    });
                }
            }
        }
        /// <summary>
        /// Serializes connection attempts on one thread. Each signal first checks for cancellation,
        /// then pauses when isReconnect is set, then calls Run if no attempt is active. Stop's
        /// signal is what lets it reach the cancellation check and exit.
        /// </summary>
        private void MonitorHandler()
        {
            while (true)
            {
                stopEvent.WaitOne();

                if (cancellationTokenSource.IsCancellationRequested)
                {
                    return;
                }
                if (isReconnect)
                {
                    ReportService.Report(new Log { Type = LogType.Information, Content = "与服务器断开连接,3秒后重连" });
                    // 30 steps of 100 ms give the three-second pause. Cancellation is checked at
                    // each step, so Stop waits at most about 100 ms for the loop to exit.
                    for (int i = 0; i < 30 && !cancellationTokenSource.IsCancellationRequested; i++)
                        Thread.Sleep(100);
                }

                if (!cancellationTokenSource.IsCancellationRequested && !isRunning)
                {
                    // Set before Run, so a close, timeout or failure during Run that clears them
                    // is kept and its signal leads to the next Run.
                    isRunning = true;
                    isReconnect = false;
                    this.Run();
                }
            }
        }
        /// <summary>
        /// Takes queued danmu one at a time until the token is cancelled. A subscriber exception is
        /// logged and the loop moves on to the next item.
        /// </summary>
        private void DanmuHandler()
        {
            // Taken once, since Clean disposes the source while a subscriber may still be running.
            var token = cancellationTokenSource.Token;
            while (true)
            {
                try
                {
                    var danmu = danmus.Take(token);
                    this.FireOnReceiveDanmu(new EventArgs<Danmu> { Data = danmu });
                }
                catch (Exception e)
                {
                    if (e is OperationCanceledException)
                    {
                        return;
                    }
                    ReportService.WriteLog(e.Message);
                    ReportService.WriteLog(e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Returns silently when Helper.V8Test fails. Credentials are applied before the state
        /// check, so calling Start on a live session can still make it reconnect through
        /// SetLinkAuth.
        /// </summary>
        private void Start(IDictionary<string, string> cookies)
        {
            if (!Helper.V8Test(ReportService)) return;
            this.SetLinkAuth(cookies);
            State[] legalStates = new State[] { State.Ready, State.Closed, State.Error };
            // Connecting, Running and Closing are rejected, so a second Start during an attempt or
            // a stop does nothing.
            if (!legalStates.Contains(state)) return;

            isRunning = false;
            isLogin = false;
            connectErrorCount = 0;
            state = State.Connecting;
            // Wakes the monitor, which sees isRunning false and calls Run.
            stopEvent.Set();
            // After a start error the loops of the last start still run, and they take the signal.
            if (monitorTask != null) return;
            // Loops are created only when none exist: on first Start, or after a full Stop has
            // cleared them and replaced the token source.
            monitorTask = new Task(MonitorHandler, cancellationTokenSource.Token, TaskCreationOptions.LongRunning);
            receiveDanmuTask = new Task(DanmuHandler, cancellationTokenSource.Token, TaskCreationOptions.LongRunning);
            monitorTask.Start(TaskScheduler.Current);
            receiveDanmuTask.Start(TaskScheduler.Current);
        }
        /// <summary>
        /// A full shutdown happens only from Running. In any other state the call can only clean
        /// up, when disposable is true: the monitor loop is woken to see the cancel and the link
        /// is closed first. The shutdown runs on a pool task but is waited on, so the caller
        /// blocks until it has finished.
        /// </summary>
        private void Stop(bool disposable)
        {
            if (state != State.Running)
            {
                if (disposable)
                {
                    // Cancelling before signalling makes the monitor loop exit instead of calling
                    // Run.
                    cancellationTokenSource.Cancel();
                    stopEvent.Set();
                    if (protocolLink != null) protocolLink.Close(string.Empty).Wait();
                    this.Clean();
                }
                return;
            }
            // Closing is not a legal Start state, so Start is refused until the shutdown below
            // sets Closed.
            state = State.Closing;
            cancellationTokenSource.Cancel();
            stopEvent.Set();

            // The order matters. Sending and querying stop first, then the monitor loop is allowed
            // to exit before the link closes, so a close signal cannot trigger a new Run. The
            // danmu loop is awaited before the token source is disposed and replaced.
            Task.Factory.StartNew(() =>
            {
                protocolContext.queryTask.Stop();
                if (protocolContext.descriptor.CanSendDanmum)
                {
                    danmuSendService.Stop();
                }
                // The monitor is awaited only while its status is Running; a task that has already
                // finished or never started is skipped.
                if (monitorTask != null && monitorTask.Status == TaskStatus.Running) monitorTask.Wait();
                if (protocolLink != null) protocolLink.Close(string.Empty).Wait();
                if (receiveDanmuTask != null && receiveDanmuTask.Status == TaskStatus.Running) receiveDanmuTask.Wait();
                isReconnect = false;
                isRunning = false;
                isLogin = false;
                monitorTask = null;
                receiveDanmuTask = null;
                cancellationTokenSource.Dispose();
                cancellationTokenSource = new CancellationTokenSource();
                FireOnStop(new System.EventArgs());
                state = State.Closed;
                if (disposable) this.Clean();
            }).Wait();
        }

        /// <summary>
        /// Final teardown. disposable is set before reportEvent is signalled, so the report loop
        /// exits instead of reporting, and that loop is awaited before reportEvent is disposed. The
        /// timer is disposed so its callback does not keep setting reportEvent.
        /// </summary>
        private void Clean()
        {
            disposable = true;
            log4.Debug("ProtocolService Clean Up");
            cancellationTokenSource.Cancel();
            cancellationTokenSource.Dispose();
            if (protocolLink != null)
            {
                protocolLink.OnClosed -= OnLinkClosed;
                protocolLink.OnError -= OnLinkError;
                protocolLink.OnData -= OnLinkData;
                protocolLink.OnData -= OnLinkData;
                protocolLink.OnClosed -= OnLinkClosed;
                protocolLink.OnError -= OnLinkError;
            }
            if (timer != null)
            {
                timer.Dispose();
            }
            reportEvent.Set();
            if (reportTask != null)
            {
                reportTask.Wait();
            }
            noticeService.Dispose();
            reportEvent.Dispose();
            stopEvent.Dispose();

            // GetInvocationList returns a copy, so removing handlers while iterating over it is
            // allowed.
            if (onPrepared != null) onPrepared.GetInvocationList().ToList().ForEach(p => onPrepared -= (EventHandler<ProtocolPreparedEventArgs>)p);
            if (onAuth != null) onAuth.GetInvocationList().ToList().ForEach(p => onAuth -= (EventHandler)p);
            if (onStoped != null) onStoped.GetInvocationList().ToList().ForEach(p => onStoped -= (EventHandler)p);
            if (onReceiveDanmu != null) onReceiveDanmu.GetInvocationList().ToList().ForEach(p => onReceiveDanmu -= (EventHandler<EventArgs<Danmu>>)p);
            if (onPropertyChanged != null) onPropertyChanged.GetInvocationList().ToList().ForEach(p => onPropertyChanged -= (EventHandler<EventArgs<PropertyValueList>>)p);
            if (onGiftChanged != null) onGiftChanged.GetInvocationList().ToList().ForEach(p => onGiftChanged -= (EventHandler<EventArgs<List<Gift>>>)p);
            if (onStartError != null) onStartError.GetInvocationList().ToList().ForEach(p => onStartError -= (EventHandler)p);
            if (onDanmuSendResult != null) onDanmuSendResult.GetInvocationList().ToList().ForEach(p => onDanmuSendResult -= (EventHandler<EventArgs<IDictionary<string, DanmuSendResult>>>)p);
        }

        /// <summary>
        /// The danmu is dropped without a result event unless the session is running, logged in and
        /// has a link.
        /// </summary>
        private void SendDanmu(string danmuMsg, string requestId, int weight)
        {
            if (!isRunning || !isLogin || protocolLink == null) return;

            this.danmuSendService.SendDanmu(danmuMsg, requestId, weight);
        }

        /// <summary>
        /// Does nothing without an auth service. New credentials reach a live session only through
        /// a reconnect, so the link is closed but not awaited. The empty close reason differs from
        /// this service's id, so OnLinkClosed requests no pause.
        /// </summary>
        private void SetLinkAuth(IDictionary<string, string> cookies)
        {
            if (this.authService == null) return;
            try
            {
                this.authService.SetAuth(cookies, this.protocolContext);
                if (protocolLink != null && isRunning)
                {
                    ReportService.Report(new Log { Type = LogType.Information, Content = "即将与服务器重新连接" });
                    protocolLink.Close(string.Empty);
                }
            }
            catch (Exception ex)
            {
                // The user sees the failure only on platforms that can send danmu. The log entry
                // is written in every case.
                if (this.descriptor.CanSendDanmum)
                {
                    ReportService.Report(new Log { Type = LogType.Information, Content = "设置身份验证失败: " + ex.Message });
                }
                ex.Log(ReportService, "设置身份验证失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Ends the attempt. It cancels the timeout, keeps the prepared data for cloud reports,
        /// marks Running and starts the danmu sender when allowed.
        /// </summary>
        private void FireOnPrepared(ProtocolPreparedEventArgs args)
        {
            if (connectTimeoutMonitor != null)
            {
                connectTimeoutMonitor.Cancel();
                connectTimeoutMonitor = null;
            }
            preparedMessage = args;
            state = State.Running;
            ReportService.Report(new Log { Type = LogType.Information, Content = "与服务器连接成功" });
            if (protocolContext.descriptor.CanSendDanmum)
            {
                danmuSendService.Start();
            }
            if (onPrepared != null) onPrepared(this, args);
        }
        /// <summary>
        /// Called by Stop after the loops have exited and the link is closed.
        /// </summary>
        private void FireOnStop(EventArgs args)
        {
            ReportService.Report(new Log { Type = LogType.Information, Content = "已与服务器断开连接" });
            isRunning = false;
            state = State.Closed;
            if (onStoped != null) onStoped(this, args);
        }
        /// <summary>
        /// Leaves the loops alive. isLogin is not touched here.
        /// </summary>
        private void FireOnStartError(EventArgs args)
        {
            state = State.Error;

            isRunning = false;
            if (onStartError != null) onStartError(this, args);
        }
        /// <summary>
        /// Sets the login flag that SendDanmu requires before notifying subscribers.
        /// </summary>
        private void FireOnAuth(EventArgs args)
        {
            ReportService.Report(new Log { Type = LogType.Information, Content = "身份信息验证通过" });
            isLogin = true;
            if (onAuth != null) onAuth(this, args);
        }
        private void FireOnReceiveDanmu(EventArgs<Danmu> args)
        {
            if (onReceiveDanmu != null) onReceiveDanmu(this, args);
        }
        /// <summary>
        /// The first call, usually the empty list sent on prepared, creates the timer. It fires
        /// after 1000 ms and then every 10 * 60 * 1000 = 600000 ms, each tick only signalling the
        /// report loop.
        /// </summary>
        private void FireOnPropertyChanged(EventArgs<PropertyValueList> args)
        {
            if (timer == null)
            {
                timer = new Timer(x =>
                {
                    if (!disposable)
                        reportEvent.Set();
                }, null, 1000, 10 * 60 * 1000);
            }
            args.Data.ForEach(p =>
            {
                var key = new Property { Owner = p.Owner, PropertyName = p.Property };
                // The newest value wins for each owner and name pair. Pairs not in this list keep
                // their cached values.
                propertyValueCache.AddOrUpdate(key, p.Value, (x, v) => p.Value);
            });
            if (onPropertyChanged != null) onPropertyChanged(this, args);
        }
        private void FireOnGiftChanged(EventArgs<List<Gift>> args)
        {
            if (onGiftChanged != null) onGiftChanged(this, args);
        }
        /// <summary>
        /// Wraps a single result in a one-entry dictionary keyed by its request id.
        /// </summary>
        private void FireOnDanmuSendResult(SendDanmuResultMessage result)
        {
            if (onDanmuSendResult != null) onDanmuSendResult(this, new EventArgs<IDictionary<string, DanmuSendResult>> { Data = new Dictionary<string, DanmuSendResult> { { result.requestId, result.result } } });
        }

        /// <summary>
        /// Sends nothing unless the session is Running with prepared data. The join keeps only
        /// cached values whose owner and name match a descriptor property, taking the type from the
        /// descriptor, so descriptor properties with no cached value are left out.
        /// </summary>
        private void ReportRoomInfoMessage()
        {
            if (state != State.Running) return;
            if (preparedMessage == null) return;
            var cachedPropertyValueList = descriptor.Properties.Join(propertyValueCache.Select(p => new PropertyValue { Owner = p.Key.Owner, Property = p.Key.PropertyName, Value = p.Value }),
                    r1 => new { r1.Owner, Name = r1.PropertyName },
                    r2 => new { r2.Owner, Name = r2.Property },
                    (r1, r2) => new RoomProperty { Property = r1.PropertyName, PropertyType = r1.Type, Value = r2.Value });
            // Room and anchor fields fall back to empty strings when the prepared message lacks
            // that information.
            RoomInfoMessage message = new RoomInfoMessage
            {
                Client = 1,
                PlatformId = descriptor.Id,
                RoomId = roomId,
                RoomName = preparedMessage.RoomInfo != null ? preparedMessage.RoomInfo.Name : string.Empty,
                RoomTitle = preparedMessage.RoomInfo != null ? preparedMessage.RoomInfo.Title : string.Empty,
                AnchorId = preparedMessage.AnchorInfo != null ? preparedMessage.AnchorInfo.Id : string.Empty,
                MainVersion = descriptor.MainVersion,
                SubVersion = descriptor.SubVersion,
                AnchorName = preparedMessage.AnchorInfo != null ? preparedMessage.AnchorInfo.Name : string.Empty,
                RoomProperties = cachedPropertyValueList.ToList(),
                MachineID = Check.getGuid()
            };
            protocolContext.cloudReportService.Report(CloudReportCommand.RoomInfoMessage, message);
        }

        /// <summary>
        /// Runs for any close, including one started by SetLinkAuth or OnLinkError. Clearing the
        /// flags and signalling makes the monitor reconnect, after a pause only when the reason
        /// equals this service's id.
        /// </summary>
        private void OnLinkClosed(object sender, EventArgs<string> e)
        {
            protocolLink.OnClosed -= OnLinkClosed;
            protocolLink.OnData -= OnLinkData;
            isRunning = false;
            isLogin = false;
            isReconnect = e.Data == id.ToString();
            stopEvent.Set();
        }
        /// <summary>
        /// The error handler is removed first so repeated errors do not close the link again. Using
        /// this service's id as the close reason turns the next reconnect into a delayed one.
        /// </summary>
        private void OnLinkError(object sender, ProtocolLinkErrorEventArgs e)
        {
            protocolLink.OnError -= OnLinkError;
            protocolLink.Close(id.ToString());
        }
        /// <summary>
        /// Null events or payloads are dropped. Everything else goes to the message handler
        /// together with the shared context.
        /// </summary>
        private void OnLinkData(object sender, EventArgs<IProtocolMessage> e)
        {
            if (e == null || e.Data == null) return;
            protocolMessageHandler.Handler(e.Data, protocolContext);
        }
        private void OnLinkOpen(object sender, EventArgs<ServerEndpoint> e)
        {
            ReportService.WriteLog("链路连接成功");
        }
    }
}
