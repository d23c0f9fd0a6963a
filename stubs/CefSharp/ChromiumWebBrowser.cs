// Stand-in for CefSharp.OffScreen's ChromiumWebBrowser: it loads no page. Each load (the first
// one after construction, then each Reload) makes a fresh script context and raises FrameLoadEnd
// from a worker thread, as the real browser does.
using System;
using System.Threading.Tasks;

namespace CefSharp.OffScreen
{
    public class ChromiumWebBrowser : IDisposable, IBrowser
    {
        private Frame frame;

        public ChromiumWebBrowser(string address)
        {
            Load();
        }

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public void Reload()
        {
            Load();
        }

        public IBrowser GetBrowser()
        {
            return this;
        }

        public void CloseBrowser(bool forceClose)
        {
            Dispose();
        }

        public void Dispose()
        {
            if (frame != null)
            {
                frame.Dispose();
                frame = null;
            }
        }

        private void Load()
        {
            Task.Run(async () =>
            {
                await Task.Delay(50);
                Frame loaded = new Frame();
                Frame old = frame;
                frame = loaded;
                if (old != null) old.Dispose();
                var handler = FrameLoadEnd;
                if (handler != null) handler(this, new FrameLoadEndEventArgs(loaded));
            });
        }
    }
}

namespace CefSharp
{
    public interface IBrowser
    {
        void CloseBrowser(bool forceClose);
    }
}
