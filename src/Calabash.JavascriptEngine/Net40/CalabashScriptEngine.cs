/*
 * Gives each instance its own ClearScript V8 engine for typed calls. String calls go to the
 * process-wide Chromium browser instead.
 */
using Microsoft.ClearScript.V8;
using System;

namespace Calabash.JavascriptEngine.Net40
{
    internal class CalabashScriptEngine : ICalabashScriptEngine
    {
        private readonly V8ScriptEngine jsEngine;

        internal CalabashScriptEngine()
        {
            jsEngine = new V8ScriptEngine();
        }

        T ICalabashScriptEngine.CallFunction<T>(string jsFunctionScript, string functionName)
        {
            // For "function f(){return 2}" and "f" this evaluates "function f(){return 2}; f();",
            // and the script's completion value is f's return value.
            var scriptText = string.Format("{0}; {1}();", jsFunctionScript, functionName);
            return (T)jsEngine.Evaluate(scriptText);
        }

        string ICalabashScriptEngine.CefCallFunction(string jsFunctionScript, string functionName)
        {
            // This bypasses jsEngine and returns null until JavascriptEngineHelper.Initialize has
            // run.
            return CefJavascriptEngineHelper.CallFunction(jsFunctionScript, functionName);
        }

        void IDisposable.Dispose()
        {
            // Disposes only this instance's V8 engine; the shared Chromium browser stays open.
            jsEngine.Dispose();
        }
    }
}
