/*
 * Writes log lines to the console, each prefixed by a level tag and a colon.
 */
using System;

namespace DanmakuProxy
{
    public static class CLog
    {
        public enum E_LogType
        {
            E_LogType_Error,
            E_LogType_Warring,
            E_LogType_Info,
            E_LogType_Debug
        };

        /// <summary>
        /// Returns the fixed tag for each of the four levels. Any other value, such as an integer
        /// cast to the enum, gets the fallback tag.
        /// </summary>
        public static string LogTypeString(E_LogType ae_type)
        {
            string str = "";
            switch (ae_type)
            {
                case E_LogType.E_LogType_Error:
                    str = "error";
                    break;
                case E_LogType.E_LogType_Warring:
                    str = "warring";
                    break;
                case E_LogType.E_LogType_Info:
                    str = "Info";
                    break;
                case E_LogType.E_LogType_Debug:
                    str = "debug";
                    break;
                default:
                    str = "unknow";
                    break;
            }
            return str;
        }

        /// <summary>
        /// There is no space after the colon, so an Info entry "ready" prints as "Info:ready".
        /// </summary>
        public static void Log(string astr_log, E_LogType ae_type)
        {
            Console.WriteLine(LogTypeString(ae_type) + ":" + astr_log);
        }


    }
}
