/*
 * Small shared helpers: picking a random element from a list, and checking that the JavaScript
 * engine can run a script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calabash.Platform.Model.Common;
using Calabash.Platform.Protocol.ServerContract;
using Calabash.JavascriptEngine;
using Calabash.Common;

namespace Calabash.Platform.Common
{
    internal static class Helper
    {
        static Random rd = new Random();
        internal static T Random<T>(this List<T> source) where T:class
        {
            T result = default(T);
            if (source != null && source.Any())
            {
                // The upper bound of Next is exclusive, so with 3 elements the index is 0, 1 or 2;
                // a null or empty list yields null.
                result = source[rd.Next(0, source.Count)];
            }
            return result;
        }

        internal static bool V8Test(IReportService reportService)
        {
            bool result = true;
            string script = "function test(){ var data=1; return data; }";
            // Any exception while creating the engine or calling test counts as failure, which is
            // reported as an information log entry and returned as false.
            try
            {
                using (var engine = JavascriptEngineHelper.Create())
                {
                    engine.CallFunction<int>(script, "test");
                }
            }
            catch
            {
                result = false;
            }
            if(!result)
            {
                reportService.Report(new Log() { Type = LogType.Information, Content = "启动失败,请重新安装vc2013运行环境" });
            }
            return result;
        }
    }
}
