/*
 * Starts the CefSharp runtime once per process, with its cache folder under the user's local
 * application data. It then builds one shared CefScriptEngine on the first function call and sends
 * every call to it. Both steps use double-checked locking on lockThis, so threads that race create
 * only one runtime and one engine.
 */
using System;
using System.IO;

namespace Calabash.JavascriptEngine
{
    internal class CefJavascriptEngineHelper
    {
        static private object lockThis = new object();
        static private bool initialized = false;
        static private CefScriptEngine engine = null;

        static internal void Initialize()
        {
            if (!initialized)
            {
                lock (lockThis)
                {
                    if (!initialized)
                    {
                        var settings = new CefSharp.CefSettings()
                        {
                            CachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calabash\\Daemon\\CefSharp\\Cache"),
                        };
                        CefSharp.Cef.Initialize(settings, false, false);
                        // The flag is set only after Cef.Initialize returns, so if that call
                        // throws, the flag stays false and a later Initialize tries again.
                        initialized = true;
                    }
                }
            }
        }

        static internal void Shutdown()
        {
            CefSharp.Cef.Shutdown();
        }

        static internal string CallFunction(string jsFunctionScript, string functionName)
        {
            // Before Initialize has succeeded, this returns null and creates no browser.
            if (!initialized) return null;
            if (engine == null)
            {
                lock (lockThis)
                {
                    if (engine == null)
                    {
                        engine = new CefScriptEngine();
                    }
                }
            }
            return engine.CallFunction(jsFunctionScript, functionName);
        }
    }
}
