/*
 * Immutable records for watch-only accounts and network profiles, with defaults for optional
 * connection settings.
 */
namespace SanDesktop;

sealed record WatchAccount(string Id, string Name, string Address, string Network);
sealed record NetworkProfile(string Id, string Name, string Network, string Endpoint, int TimeoutSeconds = 15, int Retries = 0, string GenesisHash = "", string CheckpointDigest = "", string ValidatorSetHash = "");
