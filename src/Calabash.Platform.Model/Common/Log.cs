/*
 * A plain log entry that pairs a numeric type code with content text.
 */
using System;

namespace Calabash.Platform.Model.Common
{
    public class Log
    {
        public uint Type;
        public string Content;
    }
}
