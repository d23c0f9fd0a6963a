/*
 * Connects to a separate relay daemon process, opens a room through it and passes the resulting
 * text to a caller that polls for it. The constructor reads an encoding and a base folder from a
 * running host application, then reuses a running daemon or starts one from that folder. Init
 * checks a shared four-byte block and opens a message connection with one handler per response
 * type. Start sends the room requests. Handlers fill shared state and queue prefixed strings in
 * mDanmakuList. GetData removes one queued string per call under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Collections;
using System.Diagnostics;
using Newtonsoft.Json;

using Calabash.Transport.Client;
using Calabash.Protocol;
using Calabash.Protocol.Daemon;
using Calabash.Platform.Model;


namespace DanmakuProxy
{
    public partial class DanmakuClient
    {

        /// <summary>
        /// Created by Init. Start returns -1 and Close does nothing while it is null.
        /// </summary>
        DaemonConnection<IDaemonReqMessage, IDaemonRespMessage> connection;


        /// <summary>
        /// Set first from the room-open data, then replaced whenever the gift list changes.
        /// </summary>
        List<Gift> gifts;
        List<Face> faces;

        private void OutLog(string astr_log)
        {
            System.Console.WriteLine(astr_log);
        }

        /// <summary>
        /// Registered for every DaemonMessage, but the empty body ignores them.
        /// </summary>
        private void onMessage(DaemonMessage message)
        {
        }
        /// <summary>
        /// Until this response arrives, propertyList stays null and property value changes are
        /// dropped.
        /// </summary>
        private void selectRoom(SelectRoomResp resp)
        {

            propertyList = resp.propertyList;

        }
        /// <summary>
        /// Keeps the currency name of the first descriptor whose Id matches the mapped platform id.
        /// If none matches, platformUnit keeps its earlier value.
        /// </summary>
        private void platformList(GetSupportPlatformListResp resp)
        {
            List<PlatformDescriptor> point = resp.List;
            foreach (PlatformDescriptor current in point)
            {
                if (current.Id.Equals(mPlatformID))
                {
                    platformUnit = current.DefaultCurrency.Name;
                    return;
                }
            }
        }
        private void roomOpen(RoomOpenResp resp)
        {
            ProtocolPreparedEventArgs initData = resp.InitData;
            this.gifts = initData.Gifts;
            faces = initData.Faces;
        }

        /// <summary>
        /// Entries with the "LERROR:" prefix reach the caller through GetData, so a failed room
        /// open shows up in the polled stream as well as on the console.
        /// </summary>
        private void roomOpenError(RoomOpenErrorResp resp)
        {
            OutLog("房间连接失败");
            lock (this.mDanmakuList)
            {
                this.mDanmakuList.Enqueue("LERROR:房间连接失败");
            }
        }

        /// <summary>
        /// Compares every incoming item with every display property. All displays with a matching
        /// name are updated. If one response names the same property twice, the later value wins.
        /// </summary>
        private void propertyValueChange(PropertyValueChangeResp resp)
        {
            if (propertyList == null)
            {
                return;
            }


            using (List<PropertyValue>.Enumerator enumerator = ((List<PropertyValue>)resp.items).
                GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    PropertyValue current = enumerator.Current;
                    using (List<DisplayProperty>.Enumerator displayEnumerator = propertyList.
                        GetEnumerator())
                    {
                        while (displayEnumerator.MoveNext())
                        {
                            DisplayProperty display = displayEnumerator.Current;
                            if (display.PropertyName.Equals(current.Property))
                            {
                                display.ValueUint = current.Value;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The totals are only printed. Nothing is queued for GetData.
        /// </summary>
        private void danmuTotal(DanmuTotalResp resp)
        {
            OutLog("弹幕:" + resp.chatMessageTotal + " 发言:" + resp.userTotal + " 礼物" + resp.giftScoreTotal);
        }


        /// <summary>
        /// Locks the current list object while swapping in the new reference. The first assignment,
        /// when gifts is null, has nothing to lock on.
        /// </summary>
        private void giftListChange(GiftListChangedResp resp)
        {
            if (gifts != null)
            {
                lock (gifts)
                {
                    gifts = resp.items;
                }
            }
            else
            {
                gifts = resp.items;
            }
        }

        private void getPlatformUser(GetPlatformUserResp resp)
        {
        }
        private void userLoginSucceeded(UserLoginSuccessed resp)
        {
        }
        /// <summary>
        /// Report text is queued with the "LOCAL:" prefix and also printed.
        /// </summary>
        private void report(ReportResp resp)
        {
            lock (this.mDanmakuList)
            {
                this.mDanmakuList.Enqueue("LOCAL:" + resp.report.Content);
            }
            OutLog(resp.report.Content);
        }

        private void debug(DebugResp resp)
        {
            System.Console.WriteLine(resp.debug);
        }
        private void sendDanmu(SendDanmuResp resp)
        {
            OutLog("senddanmu");
        }

        /// <summary>
        /// Runs when the daemon connection closes, and queues an "LERROR:" entry for the poller.
        /// </summary>
        private void connectionClosed(object sender, EventArgs e)
        {
            lock (this.mDanmakuList)
            {
                this.mDanmakuList.Enqueue("LERROR:连接关闭");
            }
            OutLog("连接关闭");
        }

        /// <summary>
        /// When true, ConvertBase64 returns Base64 of the encoded bytes instead of the plain text.
        /// </summary>
        protected bool _useBase64 = true;
        /// <summary>
        /// Stays Encoding.Default unless setEncoding finds a newer host process.
        /// </summary>
        private Encoding _encoding = Encoding.Default;

        /// <summary>
        /// FIFO buffer shared by the response handlers and GetData. Every access locks on the queue
        /// itself.
        /// </summary>
        protected Queue<string> mDanmakuList;

        private void setEncoding()
        {
            foreach (Process process in Process.GetProcesses())
            using (process)
            {
                if (process.ProcessName.Contains("此刻主播助手") && !process.HasExited)
                {
                    System.Version myVersion = new System.Version(
                        process.MainModule.FileVersionInfo.FileMajorPart.ToString() + "." +
                        process.MainModule.FileVersionInfo.FileMinorPart.ToString() + "." +
                        process.MainModule.FileVersionInfo.FileBuildPart.ToString() + "." +
                        process.MainModule.FileVersionInfo.FilePrivatePart.ToString());
                    System.Version definiteVersion = new System.Version("1.7.0.0");
                    string FullPath = process.MainModule.FileName;
                    FullPath = Path.GetDirectoryName(FullPath);
                    documentPath = Path.Combine(FullPath, "Danmaku");
                    if (myVersion <= definiteVersion)
                    {
                        break;
                    }
                    _encoding = Encoding.UTF8;
                    break;
                }
            }
        }
        /// <summary>
        /// setEncoding runs first because it supplies documentPath, which decides where the daemon
        /// executable is started from. Without it the relative name is resolved against the working
        /// directory. Launch errors are rethrown.
        /// </summary>
        public DanmakuClient()
        {
            mDanmakuList = new Queue<string>();
            daemonProcess = null;
            platformUnit = null;
            propertyList = null;
            setEncoding();

            {
                foreach (Process process in Process.GetProcesses())
                {
                    // The matched process is kept undisposed as daemonProcess. Every process
                    // checked before it is disposed at once.
                    if (process.ProcessName.Contains("Calabash.Daemon") && !process.HasExited)
                    {
                        daemonProcess = process;
                        break;
                    }
                    process.Dispose();
                }
                if (daemonProcess == null)
                {
                    try
                    {
                        string FullPath = "Calabash.Daemon.exe";
                        if (documentPath != null)
                        {
                            FullPath = Path.Combine(documentPath, FullPath);
                        }
                        this.daemonProcess = Process.Start(FullPath, "Calabash.Business.Daemon");
                        // Set only for a daemon started here, so the finalizer kills only that
                        // one.
                        launched = true;
                        daemonProcess.PriorityClass = ProcessPriorityClass.RealTime;
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }
            // Every construction blocks the caller for 2000 ms, whether the daemon was reused or
            // just started.
            System.Threading.Thread.Sleep(2000);
        }
        ~DanmakuClient()
        {
            // Only a relay this client launched is ended; a reused one belongs to others.
            if (this.daemonProcess != null && launched)
            {
                this.daemonProcess.Kill();
            }
        }
        Process daemonProcess = null;
        bool launched = false;
        /// <summary>
        /// Must run before Start. It maps the caller's platform name, stores the room, registers
        /// the handlers and opens the connection. It returns 0 on success, and a failure to create
        /// or open the connection is printed and rethrown.
        /// </summary>
        public int Init(string platformId, string roomId)
        {
            // A zero in the first four bytes of the shared block means no live relay. Because
            // checkDaemon makes a zeroed block when none exists, Init returns -1 in that case.
            if (checkDaemon() == 0)
            {
                System.Console.WriteLine("Calabash.Business.Daemon Error");
                return -1;
            }

            mPlatformID = setPlatformID(ref platformId);
            mRoomID = roomId;

            try
            {
                this.connection = DaemonConnectionFactory.Create<IDaemonReqMessage, IDaemonRespMessage>(
                   "Calabash.Business.Daemon");
                this.connection.AddMessageHandler<DaemonMessage>(onMessage);
                this.connection.AddHandler<GetSupportPlatformListResp>(platformList);
                this.connection.AddHandler<SelectRoomResp>(selectRoom);
                this.connection.AddHandler<RoomOpenResp>(roomOpen);
                this.connection.AddHandler<RoomOpenErrorResp>(roomOpenError);
                this.connection.AddHandler<DanmuResp>(danmu);

                this.connection.AddHandler<PropertyValueChangeResp>(propertyValueChange);
                this.connection.AddHandler<DanmuTotalResp>(danmuTotal);
                this.connection.AddHandler<GiftListChangedResp>(giftListChange);
                this.connection.AddHandler<GetPlatformUserResp>(getPlatformUser);
                this.connection.AddHandler<UserLoginSuccessed>(userLoginSucceeded);
                this.connection.AddHandler<ReportResp>(report);
                this.connection.AddHandler<DebugResp>(debug);
                this.connection.AddHandler<SendDanmuResp>(sendDanmu);
                this.connection.AddClosedHandler(connectionClosed);
                this.connection.Open();

            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                throw ex;
            }
            return 0;
        }
        /// <summary>
        /// The backing file lives in the temp folder with a capacity of 4 bytes. BitConverter reads
        /// the bytes in the machine's byte order.
        /// </summary>
        private int checkDaemon()
        {
            //获得句柄,打开共享内存"Calabash.Business.Daemon"
            using MemoryMappedFile mem = MemoryMappedFile.CreateFromFile(Path.Combine(Path.GetTempPath(), "Calabash.Business.Daemon"), FileMode.OpenOrCreate, null, 0X04);
            using MemoryMappedViewStream stream = mem.CreateViewStream();
            //从共享内存中读取4个字节数据
            byte[] buffer = new byte[4];
            stream.Read(buffer, 0, buffer.Length);
            return System.BitConverter.ToInt32(buffer, 0);

        }
        //拉取弹幕
        public string GetData(bool abStop)
        {
            string str = null;
            if (abStop)
            {
                Close();
                return "";
            }

            lock (this.mDanmakuList)
            {
                if (this.mDanmakuList.Count<string>() != 0)
                {
                    str = this.mDanmakuList.Dequeue();
                }

            }

            return (str ?? "");
        }
        private string mPlatformID;
        private string mRoomID;

        //关闭
        public void Close()
        {
            if (this.connection != null)
            {
                this.connection.Close();
            }
        }
        //开始
        public int Start()
        {
            if (this.connection == null)
            {
                return -1;
            }
            ConnectRoomReq DanmuRequest = new ConnectRoomReq();
            DanmuRequest.platformId = mPlatformID;
            DanmuRequest.room = mRoomID;
            this.connection.Send(new GetSupportPlatformListReq());
            this.connection.Send(new SelectRoomReq
            {

                platformId = mPlatformID,
                roomId = mRoomID
            });

            this.connection.Send(DanmuRequest);
            return 0;
        }

        ///<summary>
        ///     Use Base64 Encode String Ture Or False
        ///</summary>
        public bool UseBase64
        {
            get
            {
                return _useBase64;
            }
            set
            {
                _useBase64 = value;
            }
        }

        /// <summary>
        /// The value is turned into a string with Convert.ToString, then encoded with _encoding.
        /// For example, "ab" under UTF-8 gives bytes 0x61 0x62 and returns "YWI=".
        /// </summary>
        private string ConvertBase64(object str)
        {
            if (UseBase64)
            {
                return Convert.ToBase64String(_encoding.GetBytes(Convert.ToString(str)));
            }
            else
            {
                return Convert.ToString(str);
            }
        }

        /// <summary>
        /// The host program folder plus "Danmaku". It stays null when no host process was found.
        /// </summary>
        private string documentPath;
        private List<DisplayProperty> propertyList;

        private string platformUnit;

        /// <summary>
        /// Translates four caller-side names into daemon platform ids. Any other value passes
        /// through unchanged, and the ref argument itself is never modified.
        /// </summary>
        private string setPlatformID(ref string a_platformId)
        {
            string platform = "";
            switch (a_platformId)
            {
                case "Bilibli":
                    platform = "Bilibili";
                    break;
                case "Live_QQ":
                    platform = "QQ.Live";
                    break;
                case "Game_QQ":
                    platform = "QQ.EGame";
                    break;
                case "Yaoqishan":
                    platform = "173";
                    break;
                default:
                    platform = a_platformId;
                    break;
            }
            return platform;
        }


        /// <summary>
        /// Tries an integer parse first, then a float parse truncated toward zero, and falls back
        /// to 0. For example, "12.7" gives 12, "-3.9" gives -3 and "abc" gives 0.
        /// </summary>
        private int stringToInt(string astr_value)
        {
            try
            {
                return int.Parse(astr_value);
            }
            catch
            {
            }
            try
            {
                return (int)float.Parse(astr_value);
            }
            catch
            {
            }
            return 0;
        }


        /// <summary>
        /// Unlike the finalizer, this kills daemonProcess even when it was reused rather than
        /// launched here.
        /// </summary>
        public void KillDanmakuCore()
        {
            if (daemonProcess != null)
            {
                daemonProcess.Kill();
            }
        }

        /// <summary>
        /// Null becomes "". Only the one listed platform id is rewritten: the first tier keyword
        /// found, in the order of the chain, replaces the whole string. A string holding two
        /// keywords therefore takes the earlier one.
        /// </summary>
        private string LevelnSwitch(string astr_levelln)
        {
            if (astr_levelln == null)
            {
                return "";
            }

            string astr_temp = astr_levelln;
            switch (mPlatformID)
            {
                case "Panda":
                    if (astr_levelln.Contains("青铜"))
                    {
                        astr_temp = "青铜";
                    }
                    else if (astr_levelln.Contains("白银"))
                    {
                        astr_temp = "白银";
                    }
                    else if (astr_levelln.Contains("黄金"))
                    {
                        astr_temp = "黄金";
                    }
                    else if (astr_levelln.Contains("铂金"))
                    {
                        astr_temp = "铂金";
                    }
                    else if (astr_levelln.Contains("钻石"))
                    {
                        astr_temp = "钻石";
                    }
                    else if (astr_levelln.Contains("大师"))
                    {
                        astr_temp = "大师";
                    }
                    else if (astr_levelln.Contains("宗师"))
                    {
                        astr_temp = "宗师";
                    }
                    else if (astr_levelln.Contains("王者"))
                    {
                        astr_temp = "王者";
                    }
                    else if (astr_levelln.Contains("至尊"))
                    {
                        astr_temp = "至尊";
                    }
                    else
                    {
                        astr_temp = astr_levelln;
                    }
                    break;
                default:
                    astr_temp = astr_levelln;
                    break;
            }
            return astr_temp;
        }
        /// <summary>
        /// Runs Init and Start, then polls forever. It waits 5000 ms after an empty poll and 500 ms
        /// after a message, and it never returns.
        /// </summary>
        public void demo()
        {

            UseBase64 = false;
            Init("Douyu", "sample_room");
            Start();
            while (true)
            {
                string text = GetData(false);
                if (string.IsNullOrEmpty(text))
                {
                    System.Console.WriteLine("none");
                    System.Threading.Thread.Sleep(5000);
                }
                else
                {
                    System.Console.WriteLine(text);
                    System.Threading.Thread.Sleep(500);
                }
            }
        }


    }
}
