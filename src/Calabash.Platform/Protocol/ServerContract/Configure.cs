/*
 * Settings object returned by IConfigureService.GetConfigure, holding a platform descriptor, four
 * Type values, a string dictionary and two version numbers.
 */
using System;
using System.Collections.Generic;
using Calabash.Platform.Model;

namespace Calabash.Platform.Protocol.ServerContract
{
    class Configure
    {
        internal PlatformDescriptor Descriptor { get; set; }
        internal Type ProtocolContextInitializer { get; set; }
        internal Type ProtocolMessageConvertor { get; set; }
        internal Type ProtocolMessageHandler { get; set; }
        internal Type AuthService { get; set; }

        /// <summary>
        /// OtherConfig, MainVersion and SubVersion are fields rather than properties, so
        /// OtherConfig stays null until something assigns it.
        /// </summary>
        internal Dictionary<string, string> OtherConfig;
        internal int MainVersion;
        internal int SubVersion;
    }
}
