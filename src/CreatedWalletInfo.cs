namespace SanDesktop;

/// <summary>
/// Result of creating a wallet. RecoveryBackup is shown to the user once and not kept.
/// </summary>
internal sealed record CreatedWalletInfo(
    string Network,
    string Address,
    string KeystorePath,
    string RecoveryBackup);
