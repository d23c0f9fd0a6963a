// Stand-in for CefSharp's Cef and CefSettings: CefSharp is not served here. It keeps only the
// members Calabash.JavascriptEngine calls; there is no browser process to start.
namespace CefSharp
{
    public class CefSettings
    {
        public string CachePath { get; set; }
    }

    public static class Cef
    {
        public static bool Initialize(CefSettings settings, bool performDependencyCheck, bool browserProcessHandler)
        {
            return true;
        }

        public static void Shutdown()
        {
        }
    }
}
