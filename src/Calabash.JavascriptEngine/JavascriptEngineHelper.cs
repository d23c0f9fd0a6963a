/*
 * Public entry point: Initialize and Shutdown pass straight to the Chromium runtime helper. Create
 * returns a new V8-backed engine on each call, and the caller owns and disposes it.
 */
using Calabash.JavascriptEngine.Net40;

namespace Calabash.JavascriptEngine
{
    public static class JavascriptEngineHelper
    {
        public static void Initialize()
        {
            CefJavascriptEngineHelper.Initialize();
        }

        public static void Shutdown()
        {
            CefJavascriptEngineHelper.Shutdown();
        }

        private static ICalabashScriptEngine NewInstance()
        {
            return new CalabashScriptEngine();
        }

        public static ICalabashScriptEngine Create()
        {
            return NewInstance();
        }
    }
}
