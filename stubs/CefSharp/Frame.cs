// Stand-in for CefSharp's frame, load-end arguments and script response: the page's script
// context is a V8 engine (ClearScript) instead of a Chromium frame.
using System;
using System.Threading.Tasks;
using Microsoft.ClearScript;
using Microsoft.ClearScript.V8;

namespace CefSharp
{
    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public object Result { get; set; }
        public string Message { get; set; }
    }

    public interface IFrame
    {
        bool IsMain { get; }
        Task<JavascriptResponse> EvaluateScriptAsync(string script);
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(IFrame frame)
        {
            Frame = frame;
        }

        public IFrame Frame { get; private set; }
    }

    /// <summary>
    /// The main frame of one page load; each load gets a fresh script context.
    /// </summary>
    internal sealed class Frame : IFrame, IDisposable
    {
        private readonly V8ScriptEngine engine = new V8ScriptEngine();

        public bool IsMain { get { return true; } }

        public Task<JavascriptResponse> EvaluateScriptAsync(string script)
        {
            return Task.Run(() =>
            {
                lock (engine)
                {
                    try
                    {
                        object result = engine.Evaluate(script);
                        return new JavascriptResponse { Success = true, Result = result is Undefined ? null : result };
                    }
                    catch (ScriptEngineException e)
                    {
                        return new JavascriptResponse { Success = false, Message = e.Message };
                    }
                }
            });
        }

        public void Dispose()
        {
            lock (engine)
            {
                engine.Dispose();
            }
        }
    }
}
