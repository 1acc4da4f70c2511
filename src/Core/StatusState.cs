/*
 * Connection and error states held by SyncStatus, which starts at Initializing.
 */
namespace Sytabex.Core
{
    public enum StatusState
    {
        Initializing,
        Connected,
        ConfigError,
        AuthError,
        NetworkError,
        Disabled,
        SetupRequired
    }
}
