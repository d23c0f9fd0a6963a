/*
 * Resolves message codes to types and types to codes for packet reading and writing. Both maps
 * start empty and are filled lazily: a miss runs Load, which scans the loaded assemblies, and then
 * the lookup is tried once more. An unknown code gives null from GetType, while an unregistered
 * type makes GetCode throw.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Calabash.Protocol.Serializer
{
    /// <summary>
    /// Joins the code sets of every IMessageTypeCodeService in the loaded assemblies. The sets are
    /// read again when a code or type is missing, so a set loaded later is found too.
    /// </summary>
    internal static class MessageTypeCodes
    {
        /// <summary>
        /// Kept in step with codes: Load writes each pair into both maps.
        /// </summary>
        private static readonly ConcurrentDictionary<int, Type> types = new ConcurrentDictionary<int, Type>();
        private static readonly ConcurrentDictionary<Type, int> codes = new ConcurrentDictionary<Type, int>();

        internal static Type GetType(int code)
        {
            Type type;
            if (!types.TryGetValue(code, out type))
            {
                // A miss rescans every assembly each time, so repeated unknown codes each cost a
                // full scan.
                Load();
                types.TryGetValue(code, out type);
            }
            return type;
        }

        internal static int GetCode(Type type)
        {
            int code;
            if (!codes.TryGetValue(type, out code))
            {
                Load();
                if (!codes.TryGetValue(type, out code))
                    throw new ArgumentException("消息类型未登记: " + type.FullName);
            }
            return code;
        }

        private static void Load()
        {
            // Only assemblies that are the contract's own or reference it by name are searched; an
            // assembly whose types fail to load contributes none.
            var services = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && (a == typeof(IMessageTypeCodeService).Assembly
                    || a.GetReferencedAssemblies().Any(n => n.Name == typeof(IMessageTypeCodeService).Assembly.GetName().Name)))
                .SelectMany(a => { try { return a.GetTypes(); } catch { return new Type[0]; } })
                .Where(t => !t.IsAbstract && !t.IsInterface && typeof(IMessageTypeCodeService).IsAssignableFrom(t));
            foreach (var serviceType in services)
            {
                // True allows the non-public parameterless constructor of an internal service
                // class.
                var service = (IMessageTypeCodeService)Activator.CreateInstance(serviceType, true);
                foreach (var item in service.Items)
                {
                    // When two services give the same code or type, the one enumerated last wins.
                    types[item.messageTypeCode] = item.messageType;
                    codes[item.messageType] = item.messageTypeCode;
                }
            }
        }
    }
}
