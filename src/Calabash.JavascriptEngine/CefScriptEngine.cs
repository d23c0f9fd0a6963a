/*
 * Runs JavaScript inside an off-screen Chromium browser that loads index.html from the program's
 * folder. The constructor signals browser_opened when the first frame load ends. Each CallFunction
 * waits for that signal, then reloads the page and evaluates the wrapped script when the main
 * frame of that reload finishes. The result passes from the continuation thread back to the caller
 * through a local variable and an event. The caller blocks for at most five seconds after the
 * reload starts.
 */
using System;
using System.IO;
using CefSharp;
using CefSharp.OffScreen;
using System.Threading;
using System.Threading.Tasks;

namespace Calabash.JavascriptEngine
{
    internal class CefScriptEngine : IDisposable
    {
        private ChromiumWebBrowser browser = null;
        /// <summary>
        /// As a manual-reset event it stays set once signalled, so every CallFunction after the
        /// first page load passes its WaitOne at once.
        /// </summary>
        private ManualResetEvent browser_opened = new ManualResetEvent(false);

        internal CefScriptEngine()
        {
            // The host page ships beside the program.
            var indexHtmlUrl = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "index.html")).AbsoluteUri;
            
            browser = new ChromiumWebBrowser(indexHtmlUrl);
            EventHandler<FrameLoadEndEventArgs> FrameLoadEnd = null;
            FrameLoadEnd = (s, args) =>
            {
                browser_opened.Set();
                // Unsubscribing after the first load keeps later reloads from running this handler
                // again.
                browser.FrameLoadEnd -= FrameLoadEnd;
            };
            browser.FrameLoadEnd += FrameLoadEnd;
        }

        void IDisposable.Dispose()
        {
            if (browser != null)
            {
                browser.GetBrowser().CloseBrowser(true);
                browser.Dispose();
                browser = null;
            }
        }

        internal string CallFunction(string jsFunctionScript, string functionName)
        {            
            browser_opened.WaitOne();
            string result = null;
            // For script "function f(){return 1+1}" and name "f" this gives "(function(){ function
            // f(){return 1+1}; return f(); })()", so the declarations stay local to the wrapper.
            var scriptText = string.Format("(function(){{ {0}; return {1}(); }})()", jsFunctionScript, functionName);
            using var success = new AutoResetEvent(false);
            EventHandler<FrameLoadEndEventArgs> FrameLoadEnd = null;
            FrameLoadEnd += (s, args) =>
            {
                if (args.Frame.IsMain)
                {                    
                    var task = args.Frame.EvaluateScriptAsync(scriptText);
                    task.ContinueWith(t =>
                    {
                        // A faulted task never sets the event, so the caller waits the full
                        // timeout and gets null.
                        if (!t.IsFaulted)
                        {
                            var response = t.Result;
                            // A non-null value comes back through ToString, a null value becomes
                            // "", and a failed evaluation returns its error message instead.
                            result = response.Success ? (response.Result != null ? response.Result.ToString() : "") : response.Message;
                            success.Set();
                        }
                    },
                    TaskScheduler.Default);
                    // The handler removes itself once the main frame has loaded, so each call
                    // evaluates only on the load started by its own reload.
                    browser.FrameLoadEnd -= FrameLoadEnd;
                }
            };
            // The handler is attached before Reload so the load that Reload starts cannot end
            // unobserved.
            browser.FrameLoadEnd += FrameLoadEnd;
            browser.Reload();            
            // If no signal arrives within 5000 ms, result is still null and null is returned.
            success.WaitOne(5000);
            return result;
        }
    }
}
