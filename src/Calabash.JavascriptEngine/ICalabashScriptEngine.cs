/*
 * Contract for script engines: a typed call run by the engine itself, and a string call run
 * through the Chromium path.
 */
using System;

namespace Calabash.JavascriptEngine
{
    public interface ICalabashScriptEngine : IDisposable
    {
        T CallFunction<T>(string jsFunctionScript, string functionName);
        string CefCallFunction(string jsFunctionScript, string functionName);
    }
}
