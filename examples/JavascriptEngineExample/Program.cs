using System;
using Calabash.JavascriptEngine;

namespace JavascriptEngineExample
{
    /// <summary>
    /// Calls a script's function on V8, then on the browser engine after Initialize. The script and
    /// the function's name may be given as the two arguments.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            string script = args.Length > 1 ? args[0] : "function sign(){ var s = 0; for (var i = 1; i <= 10; i++) s += i * i; return s; }";
            string function = args.Length > 1 ? args[1] : "sign";
            using (var engine = JavascriptEngineHelper.Create())
            {
                Console.WriteLine("CallFunction: " + engine.CallFunction<object>(script, function));
                JavascriptEngineHelper.Initialize();
                Console.WriteLine("CefCallFunction: " + engine.CefCallFunction(script, function));
            }
            JavascriptEngineHelper.Shutdown();
        }
    }
}
