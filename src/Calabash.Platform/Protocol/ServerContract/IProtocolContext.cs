/*
 * Context object passed to the factory, convertor, handler, initializer and heartbeat. It exposes
 * an Id, an auth flag and a Get/Set store, along with accessors for the protocol link, link
 * factory, convertor, handler, event and report services, descriptor, extra config, query task and
 * cloud reporting.
 */
using System;
using System.Collections.Generic;
using Calabash.Platform.Model;

namespace Calabash.Platform.Protocol.ServerContract
{
    interface IProtocolContext
    {
        bool isAuth { get; }
        Guid Id { get; }

        /// <summary>
        /// Get and Set take no key besides the type argument T, so the type is the only lookup key,
        /// and T is restricted to reference types.
        /// </summary>
        T Get<T>() where T : class;

        void Set<T>(T data) where T : class;

        IProtocolLink ProtocolLink { get; }

        INetLinkFactory NetLinkFactory { get; }

        IProtocolMessageConvertor ProtocolMessageConvertor { get; }

        IProtocolMessageHandler ProtocolMessageHandler { get; }

        IEventMessageService EventMessageService { get; }

        IReportService ReportService { get; }

        PlatformDescriptor Descriptor { get; }

        IDictionary<String, String> OtherConfig { get; }

        IQueryTask QueryTask { get; }
        ICloudReportService CloudReportService { get; }
    }
}
