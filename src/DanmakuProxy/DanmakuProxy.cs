/*
 * Connects a caller that polls for chat output to a separate relay process reached through a named
 * shared-memory channel. The constructor finds or launches the relay and then waits two seconds.
 * Init checks a four-byte liveness word in the shared block, registers the response handlers and
 * opens the connection, and Start then sends the platform-list, room-select and connect requests.
 * Handlers run on the connection's side and turn replies into strings: JSON room statistics,
 * "LOCAL:" reports and "LERROR:" failures. They push these onto mDanmakuList under a lock, and
 * GetData dequeues one entry per call on the caller's thread. propertyList, mGifts and
 * platformUnit are filled by earlier replies and read by later handlers.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json;

using Calabash.Transport.Client;
using Calabash.Protocol;
using Calabash.Protocol.Daemon;
using Calabash.Platform.Model;


namespace DanmakuProxy
{
    public partial class DanmakuProxy{
        /// <summary>
        /// Base64 output is on until a caller sets UseBase64 to false. ConvertBase64 reads it each
        /// time FormatUser writes a name.
        /// </summary>
        protected bool _useBase64 = true;
        /// <summary>
        /// The ANSI code page stays in effect unless setEncoding finds a newer host and switches to
        /// UTF-8. It decides which bytes get Base64-encoded.
        /// </summary>
        private Encoding _encoding = Encoding.Default;
        /// <summary>
        /// First-in, first-out buffer shared by the handler side and GetData. Every access locks
        /// the queue object itself.
        /// </summary>
        protected Queue<string> mDanmakuList;

        /// <summary>
        /// Name of the shared-memory block used both by checkDaemon and to open the connection. The
        /// two must match.
        /// </summary>
        private string mstr_memoryfile = "Dorvatix.Business.Daemon";


        /// <summary>
        /// Construction blocks for at least two seconds. It throws if a relay has to be launched
        /// and cannot be started.
        /// </summary>
        public DanmakuProxy()
        {
            mDanmakuList = new Queue<string>();
            propertyList = null;
            daemonProcess = null;
            // Starts as "unknow" rather than null, so a value exists even if no platform
            // descriptor matches.
            platformUnit = "unknow";

            // An encoding or host-lookup failure is only logged, so construction goes on with ANSI
            // encoding and no documentPath.
            try
            {
                setEncoding();
            }
            catch( Exception Ex)
            {
                CLog.Log(Ex.Message,CLog.E_LogType.E_LogType_Error);  
            }
            

        
            {
                // The first running process whose name contains "DanmakuCore" is kept and reused.
                // Each non-matching Process object is disposed as the scan moves on.
                foreach (Process process in Process.GetProcesses())
                {
                    if (process.ProcessName.Contains("DanmakuCore")&&!process.HasExited)
                    {
                        daemonProcess = process;
                        break;
                    }
                    process.Dispose();
                }
                // A new relay is launched only when the scan found none.
                if (daemonProcess == null)
                {
                    try
                    {
                        // Without documentPath, the bare file name is resolved through the working
                        // directory and the search path.
                        string FullPath = "DanmakuCore.exe";
                        if (documentPath != null)
                        {
                            FullPath = Path.Combine(documentPath, FullPath);
                        }
                        // The memory file name is passed as the relay's argument, so the relay and
                        // checkDaemon use the same block name.
                        this.daemonProcess = Process.Start(FullPath, mstr_memoryfile);
                        // Marks this relay as owned, so the finalizer ends only a relay that was
                        // launched here.
                        launched = true;
                        // Only a relay launched here gets real-time priority, not a reused one.
                        daemonProcess.PriorityClass = ProcessPriorityClass.RealTime;
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }
            // Gives a newly launched relay time to create its shared memory before Init checks it.
            Thread.Sleep(2000);
        }
        ~DanmakuProxy()
        {
            // Only a relay this object launched is ended; one found running belongs to others.
            if (this.daemonProcess != null && launched)
            {
                this.daemonProcess.Kill();
            }
        }

        /// <summary>
        /// Maps a four-byte file in the temp folder named by mstr_memoryfile. With OpenOrCreate, a
        /// missing file is created zero-filled, so with no running relay the value read is 0.
        /// </summary>
        private int checkDaemon()
        {
            //获得句柄,打开共享内存
            using MemoryMappedFile mem = MemoryMappedFile.CreateFromFile(Path.Combine(Path.GetTempPath(), mstr_memoryfile), FileMode.OpenOrCreate, null, 0X04);
            using MemoryMappedViewStream stream = mem.CreateViewStream();
            //从共享内存中读取4个字节数据
            byte[] buffer = new byte[4];
            stream.Read(buffer, 0, buffer.Length);
            // The four bytes are read in the machine's byte order, and any non-zero value counts
            // as a live relay.
            return System.BitConverter.ToInt32(buffer, 0);
        }

        /// <summary>
        /// Starts as an empty list, so it is null only if a caller passes null to SetBlackList.
        /// </summary>
        ArrayList m_blackList = new ArrayList();

        /// <summary>
        /// Always returns 0, whatever list is passed.
        /// </summary>
        public int SetBlackList(ArrayList a_blackList)
        {
            // The caller's list is stored by reference, so later changes the caller makes to it
            // are seen here.
            m_blackList = a_blackList;
            return 0;
        }


        private string documentPath;
        List<DisplayProperty> propertyList;
        Process daemonProcess = null;
        private bool launched = false;
        private string platformUnit;

        private string mPlatformID;
        private string mRoomID;
        /// <summary>
        /// Stays null until Init reaches the factory call. Start and Close test it before use.
        /// </summary>
        DaemonConnection<IDaemonReqMessage, IDaemonRespMessage> connection;

        ///
        //返回值：0成功 -1失败
        ///
        public int Init(string platformId, string roomId)
        {
            // Init returns -1 before touching the connection when the liveness word is zero.
            if (checkDaemon() == 0)
            {
                System.Console.WriteLine(mstr_memoryfile + " Error");
                return -1;
            }

            // Ids are normalized before storage, for example "Live_QQ" is stored as "QQ.Live".
            mPlatformID = setPlatformID(ref platformId);
            mRoomID = roomId;

            try
            {
                // Gifts from a previous room are cleared before reconnecting.
                mGifts = null;
                // Each call creates a new connection and replaces whatever object the field held
                // before.
                connection = DaemonConnectionFactory.Create<IDaemonReqMessage, IDaemonRespMessage>(mstr_memoryfile);

                connection.AddHandler<GetSupportPlatformListResp>(platformList);
                connection.AddHandler<SelectRoomResp>(selectRoom);
                connection.AddHandler<RoomOpenResp>(roomOpen);
                connection.AddHandler<RoomOpenErrorResp>(roomOpenError);
                connection.AddHandler<DanmuResp>(danmu);
                connection.AddHandler<PropertyValueChangeResp>(propertyValueChanage);
                connection.AddHandler<DanmuTotalResp>(danmuTotal);
                connection.AddHandler<GiftListChangedResp>(giftListChanage);
                connection.AddHandler<ReportResp>(report);


                connection.AddClosedHandler(connectionClosed);

                // Opens the connection only after every handler is registered.
                connection.Open();
            }
            catch (Exception ex)
            {
                // Failures are logged with an "init: " prefix and then rethrown, so Init returns 0
                // or -1 or throws.
                CLog.Log("init: "+ex.Message, CLog.E_LogType.E_LogType_Error);
                throw ex;
            }
            return 0;
        }

        //拉取弹幕
        public string GetData(bool abStop)
        {
            string str = null;
            // Passing true closes the connection and returns "". Entries already queued stay in
            // the queue.
            if (abStop)
            {
                Close();
                return "";
            }

            lock (this.mDanmakuList)
            {
                // The check and the Dequeue sit in one lock, so a concurrent enqueue cannot
                // interleave between them.
                if (this.mDanmakuList.Count() != 0)
                {
                    str = this.mDanmakuList.Dequeue();
                }

            }

            // An empty queue yields "", never null.
            return (str ?? "");
        }
        //关闭
        public void Close()
        {
            // Does nothing when Init never created a connection. The field is not cleared, so
            // Start's null check still passes afterwards.
            if (this.connection != null)
            {
                this.connection.Close();
            }
        }
        //开始
        public int Start()
        {
            // Returns -1 when Init has not created a connection.
            if (this.connection == null)
            {
                return -1;
            }
            // Same order as the client: platform list, then room select, then connect.
            connection.Send(new GetSupportPlatformListReq());
            connection.Send(new SelectRoomReq
            {

                platformId = mPlatformID,
                roomId = mRoomID
            });
            connection.Send(new ConnectRoomReq
            {

                platformId = mPlatformID,
                room = mRoomID
            });
            return 0;
        }

        /// <summary>
        /// Unlike the other file's handler, this one only enqueues the marker and does not write to
        /// the console.
        /// </summary>
        private void connectionClosed(object sender, EventArgs e)
        {
            lock (mDanmakuList)
            {
                mDanmakuList.Enqueue("LERROR:连接关闭");
            }
        }

        private void platformList(GetSupportPlatformListResp resp)
        {
            List<PlatformDescriptor> list = resp.List;
            // A failure while reading descriptors is swallowed, leaving platformUnit at its
            // previous value.
            try
            {
                foreach (PlatformDescriptor current in list)
                {
                    // Ids are compared exactly against the normalized id stored by Init.
                    if (current.Id.Equals(mPlatformID))
                    {
                        // The null-conditional sets the unit to null when a platform has no
                        // default currency.
                        platformUnit = current.DefaultCurrency?.Name;
                        return;
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        private void selectRoom(SelectRoomResp resp)
        {
            // Replaced wholesale on each room selection. danmuTotal and propertyValueChanage both
            // read it.
            propertyList = resp.propertyList;
        }
        /// <summary>
        /// Filled from the room-open payload, replaced by giftListChanage and reset to null by
        /// Init.
        /// </summary>
        List<Gift> mGifts;
        private void roomOpen(RoomOpenResp resp)
        {
            ProtocolPreparedEventArgs initData = resp.InitData;
            mGifts = initData.Gifts;
        }
        /// <summary>
        /// Locks the list being replaced and then repoints the field. With no previous list it
        /// assigns directly, because lock on a null reference throws.
        /// </summary>
        private void giftListChanage(GiftListChangedResp resp)
        {
            if (mGifts != null)
            {
                lock (mGifts)
                {
                    mGifts = resp.items;
                }
            }
            else
            {
                mGifts = resp.items;
            }
        }
        /// <summary>
        /// The "LERROR:" prefix lets the poller tell connection failures apart from data and
        /// "LOCAL:" reports.
        /// </summary>
        private void roomOpenError(RoomOpenErrorResp resp)
        {
            lock (this.mDanmakuList)
            {
                this.mDanmakuList.Enqueue("LERROR:房间连接失败");
            }
        }

        /// <summary>
        /// Each statistics tick enqueues one JSON object of type "roominfo" built from the current
        /// property list.
        /// </summary>
        private void danmuTotal(DanmuTotalResp resp)
        {
            // The JSON writer writes into this StringWriter, and its buffer becomes the queued
            // string.
            StringWriter stringWriter = new StringWriter();
            Newtonsoft.Json.JsonWriter writer = new JsonTextWriter(stringWriter);
            writer.WriteStartObject();
            writer.WritePropertyName("type");
            // Default-platform example: UserOnline "1200" plus GiftScore "3.9" with display text
            // "Gifts" gives
            // {"type":"roominfo","OnlineView":"1200","GiftTotal":3,"GiftName":"Gifts"}.
            writer.WriteValue("roominfo");
            // propertyList is used without a null check, so a tick that arrives before selectRoom
            // throws here.
            using (List<DisplayProperty>.Enumerator enumerator = propertyList.GetEnumerator())
            {
                // A failure partway through leaves the fields written so far. The object is still
                // closed and enqueued.
                try
                {
                    while (enumerator.MoveNext())
                    {
                        DisplayProperty current = enumerator.Current;
                        // putRoomInfo writes zero, one or two fields for each property, depending
                        // on platform and type.
                        this.putRoomInfo(ref writer, ref current);
                    }
                }catch(Exception)
                {

                }
            }
            writer.WriteEndObject();
            writer.Flush();
            // The finished JSON text of one statistics tick.
            string DMInfo = stringWriter.GetStringBuilder().ToString();

            // Enqueued under the queue lock like every other producer.
            lock (mDanmakuList)
            {
                mDanmakuList.Enqueue(DMInfo);
            }
        }


        private void report(ReportResp resp)
        {
            lock (this.mDanmakuList)
            {
                // The "LOCAL:" prefix marks the relay's own reports, for example a report "ok"
                // becomes "LOCAL:ok".
                this.mDanmakuList.Enqueue("LOCAL:" + resp.report.Content);
            }
        }

        private void propertyValueChanage(PropertyValueChangeResp resp)
        {
            // Updates that arrive before selectRoom has supplied the list are dropped, not
            // buffered.
            if (propertyList == null)
            {
                return;
            }

            // Each inner enumerator is disposed twice, once by finally and once by using. For List
            // enumerators this has no effect.
            using (List<PropertyValue>.Enumerator enumerator = ((List<PropertyValue>)resp.items).GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    PropertyValue current = enumerator.Current;
                    using (List<DisplayProperty>.Enumerator displayEnumerator = propertyList.GetEnumerator())
                    {
                        try
                        {
                            while (displayEnumerator.MoveNext())
                            {
                                DisplayProperty display = displayEnumerator.Current;
                                // Matching is by exact, case-sensitive name, and every property
                                // with that name is updated. The new values appear in the next
                                // roominfo object.
                                if (display.PropertyName.Equals(current.Property))
                                {
                                    display.ValueUint = current.Value;
                                }
                            }
                        }
                        finally
                        {
                            displayEnumerator.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes user fields into a JSON object that the caller has already opened. It neither
        /// opens nor closes the object itself.
        /// </summary>
        private void FormatUser(ref User user, ref Newtonsoft.Json.JsonWriter writer)
        {
            writer.WritePropertyName("uid");
            // The id is written as is, without Base64 conversion.
            writer.WriteValue(user.Id);

            writer.WritePropertyName("name");
            // The nickname is used when present, otherwise the account name. Only the name is
            // Base64-converted.
            writer.WriteValue(this.ConvertBase64((String.IsNullOrEmpty(user.NickName )? user.Name: user.NickName)));

            // Level fields are written only when a grade exists. "levelsn" is the raw grade text
            // in brackets.
            if (null != user.Grade)
            {
                // "level" is the numeric grade, and "leveln" is the text after LevelnSwitch.
                writer.WritePropertyName("level");
                writer.WriteValue(user.Grade.Level);

                writer.WritePropertyName("leveln");
                writer.WriteValue(LevelnSwitch( user.Grade.Text));

                writer.WritePropertyName("levelsn");
                // For example a grade text "Gold 3" gives "[Gold 3]".
                writer.WriteValue("["+user.Grade.Text+"]");
            }

            writer.WritePropertyName("role");
            // The role is written as its enum name.
            writer.WriteValue(user.Role.ToString());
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
        /// Convert.ToString turns null into "". With Base64 on and UTF-8 in effect, "ab" becomes
        /// "YWI=".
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

        private void setEncoding()
        {
            // Each Process object is disposed by the using block as the loop advances or breaks,
            // including the matched one. The constructor catches any exception thrown from here.
            foreach(Process process in Process.GetProcesses())
            using (process)
            {
                if(process.ProcessName.Contains("此刻主播助手") && !process.HasExited)
                {
                    System.Version myVersion = new System.Version(
                        process.MainModule.FileVersionInfo.FileMajorPart.ToString() + "." +
                        process.MainModule.FileVersionInfo.FileMinorPart.ToString() + "." +
                        process.MainModule.FileVersionInfo.FileBuildPart.ToString() +"."+
                        process.MainModule.FileVersionInfo.FilePrivatePart.ToString());
                    System.Version definiteVersion = new System.Version("1.7.0.0");
                    string FullPath = process.MainModule.FileName;
                    FullPath = Path.GetDirectoryName(FullPath);
                    // The relay folder is set whenever the host is found, whatever its version.
                    documentPath = Path.Combine(FullPath, "Danmaku");
                    if( myVersion <= definiteVersion)
                    {
                        break;
                    }
                    _encoding = Encoding.UTF8;
                    break;
                }
            }
        }

        /// <summary>
        /// Unknown ids pass through unchanged. A null id reaches the default case and comes back as
        /// null.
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
        /// Field names depend on the platform. Douyu matches on property name and type. For Douyu,
        /// a "Hot" property is reported under GiftTotal.
        /// </summary>
        private void putRoomInfo(ref Newtonsoft.Json.JsonWriter a_writer_roominfo, ref DisplayProperty a_property)
        {
            // Chooses field names by the normalized platform id stored in mPlatformID.
            switch (mPlatformID)
            {
                case "Douyu":
                    // Douyu requires both the property name and the type to match. Other platforms
                    // match on type alone.
                    if (a_property.PropertyName == "UserCount" && a_property.Type == PropertyType.UserOnline)
                    {
                        a_writer_roominfo.WritePropertyName("OnlineView");
                        // Douyu's GiftTotal is the raw string value. Huya and the default case
                        // convert it to an integer.
                        a_writer_roominfo.WriteValue(a_property.ValueUint);
                    }
                    else if (a_property.PropertyName == "FansNum" && a_property.Type == PropertyType.FansNumber)
                    {
                        a_writer_roominfo.WritePropertyName("Fans");
                        a_writer_roominfo.WriteValue(a_property.ValueUint);
                    }
                    else if (a_property.PropertyName == "Hot" && a_property.Type == PropertyType.UserOnline)
                    {
                        a_writer_roominfo.WritePropertyName("GiftTotal");
                        a_writer_roominfo.WriteValue(a_property.ValueUint);

                        a_writer_roominfo.WritePropertyName("GiftName");
                        a_writer_roominfo.WriteValue(a_property.DisplayText);
                    }
                    break;
                case "Huya":
                    // Huya and the default case apply the same type-only rules.
                    if (a_property.Type == PropertyType.UserOnline)
                    {
                        a_writer_roominfo.WritePropertyName("OnlineView");
                        a_writer_roominfo.WriteValue(a_property.ValueUint);
                    }
                    else if (a_property.Type == PropertyType.FansNumber)
                    {
                        a_writer_roominfo.WritePropertyName("Fans");
                        a_writer_roominfo.WriteValue(a_property.ValueUint);
                    }
                     else if (a_property.Type == PropertyType.GiftScore)
                    {
                        a_writer_roominfo.WritePropertyName("GiftTotal");
                        // Fractional values are truncated and unparsable ones become 0, for
                        // example "3.9" gives 3.
                        a_writer_roominfo.WriteValue(this.stringToInt(a_property.ValueUint));

                        a_writer_roominfo.WritePropertyName("GiftName");
                        a_writer_roominfo.WriteValue(a_property.DisplayText);
                    }
                    break;
                default:
                    if (a_property.Type == PropertyType.UserOnline)
                    {
                        a_writer_roominfo.WritePropertyName("OnlineView");
                        a_writer_roominfo.WriteValue(a_property.ValueUint);
                    }
                    else if (a_property.Type == PropertyType.FansNumber)
                    {
                        a_writer_roominfo.WritePropertyName("Fans");
                        a_writer_roominfo.WriteValue(a_property.ValueUint);
                    }
                    else  if (a_property.Type == PropertyType.GiftScore)
                    {
                        a_writer_roominfo.WritePropertyName("GiftTotal");
                        a_writer_roominfo.WriteValue(this.stringToInt(a_property.ValueUint));

                        a_writer_roominfo.WritePropertyName("GiftName");
                        a_writer_roominfo.WriteValue(a_property.DisplayText);
                    }

                    break;
            }
        }

        /// <summary>
        /// Nested form of the same fallback: int first, then float truncated, then 0.
        /// </summary>
        private int stringToInt(string astr_value)
        {
            try
            {
                // Examples: "42" gives 42, "12.7" fails here and gives 12 from the float parse,
                // and "abc" gives 0.
                return int.Parse(astr_value);
            }
            catch
            {
                try
                {
                    return (int)float.Parse(astr_value);
                }
                catch
                {
                }
            }
            return 0;
        }


        public void KillDanmakuCore()
        {
            // Ends the relay even when it was reused rather than launched here, unlike the
            // finalizer.
            if (daemonProcess != null)
            {
                daemonProcess.Kill();
            }
        }

        private string LevelnSwitch(string astr_levelln)
        {
            // Null levels become "", so FormatUser never writes a null "leveln".
            if(astr_levelln == null)
            {
                return "";
            }

            string astr_temp = astr_levelln;
            switch (mPlatformID)
            {
                // Tiers are checked from lowest to highest, and the first one contained in the
                // text wins.
                case "Panda":
                    if (astr_levelln.Contains("青铜"))
                    {
                        astr_temp = "青铜";
                    }
                    else if (astr_levelln.Contains("白银"))
                    {
                        astr_temp = "白银";
                    } else if (astr_levelln.Contains("黄金"))
                    {
                        astr_temp = "黄金";
                    }else if (astr_levelln.Contains("铂金"))
                    {
                        astr_temp = "铂金";
                    }else if (astr_levelln.Contains("钻石"))
                    {
                        astr_temp = "钻石";
                    }else if (astr_levelln.Contains("大师"))
                    {
                        astr_temp = "大师";
                    } else if (astr_levelln.Contains("宗师"))
                    {
                        astr_temp = "宗师";
                    } else if (astr_levelln.Contains("王者"))
                    {
                        astr_temp = "王者";
                    } else if (astr_levelln.Contains("至尊"))
                    {
                        astr_temp = "至尊";
                    } else
                    {
                        astr_temp = astr_levelln;
                    }
                    break;
                default:
                    // Platforms other than Panda get the grade text back unchanged.
                    astr_temp = astr_levelln;
                    break;
            }
            return astr_temp;
        }
    }
}
