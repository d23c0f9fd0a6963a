namespace Calabash.Transport.Interface {
    /// <summary>
    /// Marker for an endpoint a provider hands to its listener.
    /// </summary>
    internal interface IEndPoint {
    }
}
