/*
 * Holds the per-connection state that protocol components reach through IProtocolContext. The
 * link, factory, codecs, services and descriptor are internal fields assigned by other code in the
 * assembly after construction, and each is surfaced by an explicit interface property. A
 * dictionary keyed by type acts as a scratch store for arbitrary objects. Disposal stops the
 * context's query task.
 */
using Calabash.Platform.Model;
using Calabash.Platform.Protocol.ServerContract;
using System;
using System.Collections.Generic;


namespace Calabash.Platform.Common
{
    partial class ProtocolContext : IProtocolContext, IDisposable
    {
        internal IProtocolLink protocolLink;

        internal INetLinkFactory linkFactory;

        internal IProtocolMessageConvertor protocolMessageConvertor;

        internal IProtocolMessageHandler protocolMessageHandler;

        internal PlatformDescriptor descriptor;

        internal IReportService reportService;

        internal Guid id;

        internal readonly QueryTask queryTask;

        /// <summary>
        /// 是否是登录态
        /// </summary>
        private readonly bool isAuth;

        /// <summary>
        /// 云端上报服务
        /// </summary>
        internal ICloudReportService cloudReportService;
        /// <summary>
        /// 平台对应的其他配置
        /// </summary>
        internal IDictionary<string, string> otherConfig;


        /// <summary>
        /// Keyed by the generic argument, not by the runtime type of the value: after
        /// Set&lt;Derived&gt;(x), Get&lt;Base&gt;() returns null while Get&lt;Derived&gt;() returns
        /// x.
        /// </summary>
        private IDictionary<Type, object> Data = new Dictionary<Type, object>();

        internal ProtocolContext(bool isAuth)
        {
            // Only the login flag and the query task are set here; the other internal fields stay
            // null until assigned.
            this.isAuth = isAuth;
            queryTask = new QueryTask();
        }

        /// <summary>
        /// Empties only the type-keyed store; the link, the services and the query task are
        /// untouched.
        /// </summary>
        internal void Clean()
        {
            Data.Clear();
        }

        internal T Get<T>() where T: class
        {
            // Stays null when nothing was stored under T, and is also null when null itself was
            // stored.
            T t = default(T);

            Type type = typeof(T);
            if (Data.ContainsKey(type))
                t = Data[type] as T;


            return t;
        }

        internal void Set<T>(T data) where T: class
        {
            Type t = typeof(T);
            // One entry per type: a second Set with the same type replaces the first value.
            if (Data.ContainsKey(t))
                Data[t] = data;
            else
                Data.Add(t, data);
        }


        T IProtocolContext.Get<T>()
        {
            return Get<T>();
        }

        void IProtocolContext.Set<T>(T data)
        {
            Set<T>(data);
        }

        /// <summary>
        /// Stops the query task only; stored objects stay until Clean is called.
        /// </summary>
        void IDisposable.Dispose()
        {
            queryTask.Stop();
        }

        IProtocolLink IProtocolContext.ProtocolLink
        {
            get { return protocolLink; }

        }

        INetLinkFactory IProtocolContext.NetLinkFactory
        {
            get { return linkFactory; }
        }

        IProtocolMessageConvertor IProtocolContext.ProtocolMessageConvertor
        {
            get { return protocolMessageConvertor; }
        }

        IProtocolMessageHandler IProtocolContext.ProtocolMessageHandler
        {
            get { return protocolMessageHandler; }
        }

        IReportService IProtocolContext.ReportService
        {
            get { return reportService; }
        }

        PlatformDescriptor IProtocolContext.Descriptor
        {
            get { return descriptor; }
        }

        Guid IProtocolContext.Id
        {
            get { return id; }
        }

        IQueryTask IProtocolContext.QueryTask
        {
            get { return queryTask; }
        }

        ICloudReportService IProtocolContext.CloudReportService
        {
            get { return cloudReportService; }
        }

        IDictionary<string, string> IProtocolContext.OtherConfig
        {
            get { return otherConfig; }
        }

        IEventMessageService IProtocolContext.EventMessageService
        {
            get { return eventMessageService; }
        }

        bool IProtocolContext.isAuth
        {
            get { return isAuth; }
        }
    }
}
