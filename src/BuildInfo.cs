/*
 * Holds fixed build labels, compile-time capability flags for the desktop preview, the possible
 * connection states, and the contract a connection checker implements for a network profile.
 */
namespace SanDesktop;

internal static class BuildInfo
{
    public const string Version = "0.3.0-testnet.1";
    public const string Chain = "san-devnet-1";
    public const string Scope = "Unified Observer + Testnet v1 Desktop Preview";
}

/// <summary>
/// All flags are constants, so code that tests them is decided at compile time; ObserverReason
/// holds the text that goes with ObserverTransport.
/// </summary>
internal static class Capabilities
{
    public const bool ObserverTransport = true;
    public const bool Signing = false;
    public const bool WalletCreation = false;
    public const bool DeviceManagement = false;
    public const string ObserverReason =
        "Editable profiles do not establish trust. Use the separate snapshot panel with an operator-provisioned " +
        "verifier bundle; its pinned HTTPS endpoint is optional. No connection starts automatically.";
}

internal enum ConnectionState { Disconnected, Connecting, Connected, Verified, Stale, Failed, WrongNetwork, Unavailable }

internal interface IConnectionAdapter
{
    /// <summary>
    /// Returns a state paired with a message for one profile; the token lets a caller abandon a
    /// slow check.
    /// </summary>
    Task<(ConnectionState State, string Message)> CheckAsync(NetworkProfile profile, CancellationToken token);
}
