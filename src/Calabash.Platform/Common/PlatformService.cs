/*
 * Adapts one plug-in Configure to IPlatformService. The constructor instantiates the initializer,
 * convertor, handler and auth service types named by the configuration. It then hands out one
 * ProtocolProxyService per room, each built over those shared objects. User lookup and room gift
 * lists are forwarded to the auth service and the initializer.
 */
using Calabash.Platform.Model;
using Calabash.Platform.Protocol.ServerContract;
using Calabash.Platform.ServiceContract;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Calabash.Platform.Common
{
    class PlatformService : IPlatformService
    {
        private Configure config;

        private readonly Log4 log4;

        private PlatformDescriptor descriptor;

        /// <summary>
        /// 协议处理上下文初始化适配器
        /// </summary>
        private IProtocolInitializer protocolContextInitializer = null;
        /// <summary>
        /// 协议消息编码解码器
        /// </summary>
        private IProtocolMessageConvertor protocolMessageConvertor = null;
        /// <summary>
        /// 协议消息处理器
        /// </summary>
        private IProtocolMessageHandler protocolMessageHandler = null;
        /// <summary>
        /// 认证服务
        /// </summary>
        private IAuthService authService = null;

        internal PlatformService(Configure config, Log4 log4)
        {
            this.config = config;
            this.log4 = log4;
            descriptor = config.Descriptor;
            // The set removes duplicate types, so a class named for several roles is created once
            // and the same object fills each role it implements.
            HashSet<Type> hashSet = new HashSet<Type>();
            hashSet.Add(config.ProtocolContextInitializer);
            hashSet.Add(config.ProtocolMessageConvertor);
            hashSet.Add(config.ProtocolMessageHandler);
            hashSet.Add(config.AuthService);
            List<object> objList = new List<object>();
            foreach (var item in hashSet)
            {
                objList.Add(CreateInstance(item));
            }
            // A type without any parameterless constructor yields null, and the whole construction
            // then fails.
            if (objList.Any(p => p == null))
                throw new Exception("不存在无参构造函数");

            // Each role takes the first created object assignable to its interface; one object can
            // satisfy more than one role.
            protocolContextInitializer = objList.Where(p => typeof(IProtocolInitializer).IsAssignableFrom(p.GetType())).FirstOrDefault() as IProtocolInitializer;
            // ToDictionary gives the initializer its own copy, so it cannot change the
            // configuration's dictionary; a null configuration becomes an empty dictionary.
            protocolContextInitializer.OtherConfig = config.OtherConfig != null ? config.OtherConfig.ToDictionary(p => p.Key, p => p.Value) : new Dictionary<string, string>();
            protocolMessageConvertor = objList.Where(p => typeof(IProtocolMessageConvertor).IsAssignableFrom(p.GetType())).FirstOrDefault() as IProtocolMessageConvertor;
            protocolMessageHandler = objList.Where(p => typeof(IProtocolMessageHandler).IsAssignableFrom(p.GetType())).FirstOrDefault() as IProtocolMessageHandler;
            authService = objList.Where(p => typeof(IAuthService).IsAssignableFrom(p.GetType())).FirstOrDefault() as IAuthService;

        }

        private object CreateInstance(Type t)
        {
            // Non-public constructors are searched too, so a plug-in component may keep its
            // constructor private or internal.
            ConstructorInfo constructorInfo = t.GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Where(p => p.GetParameters().Count() == 0).FirstOrDefault();
            if (constructorInfo == null)
                return null;
            // The flag is true only for a non-public constructor, which Activator would otherwise
            // refuse to call.
            return Activator.CreateInstance(t, !constructorInfo.IsPublic);
        }

        /// <summary>
        /// 创建协议服务
        /// </summary>
        /// <param name="roomId"></param>
        /// <returns></returns>
        private IProtocolService CreateProtocolService(string roomId)
        {
            // Each call builds a new proxy, but every room shares the component instances created
            // by the constructor.
            ProtocolProxyService protocolProxyService = new ProtocolProxyService(roomId, descriptor, config.OtherConfig,
                protocolContextInitializer,
                protocolMessageConvertor,
                protocolMessageHandler, log4, authService, null);
            return protocolProxyService;
        }



        PlatformDescriptor IPlatformService.Descriptor
        {
            get { return descriptor; }
        }

        IProtocolService IPlatformService.CreateProtocolService(string roomId)
        {
            return CreateProtocolService(roomId);
        }

        Task<User> IPlatformService.GetUser(IDictionary<string, string> cookies)
        {
            return authService.GetUser(cookies);
        }

        List<Gift> IPlatformService.GetRoomGiftList(string roomId)
        {
            return protocolContextInitializer.GetRoomGiftList(roomId,descriptor);
        }


    }
}
