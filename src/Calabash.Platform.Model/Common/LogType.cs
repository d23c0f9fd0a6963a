namespace Calabash.Platform.Model.Common
{
    /// <summary>
    /// The codes Log.Type holds.
    /// </summary>
    public static class LogType
    {
        public const uint Information = 0;
        public const uint Error = 1;
    }
}
