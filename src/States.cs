/*
 * Declares two enums: tunnel lifecycle states and connection display states.
 */
namespace BadassVpn
{
    public enum TunnelState
    {
        /// <summary>
        /// As the first member, this is the default value of an unset TunnelState.
        /// </summary>
        MissingEngine,
        Down,
        Starting,
        Running,
        Stopping,
        Unknown
    }

    public enum ConnectionVisual
    {
        /// <summary>
        /// As the first member, this is the default value of an unset ConnectionVisual.
        /// </summary>
        Hidden,
        Starting,
        Waiting,
        Connected,
        Stopping,
        Unknown
    }
}
