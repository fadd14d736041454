/*
 * Immutable records holding testnet chain figures, work pool job listings and quorum status, with
 * data only and no behavior.
 */
using System.Collections.Generic;

namespace SanDesktop {
    /// <summary>
    /// Amount fields are unsigned nanos counts, and the snapshot size is an int byte count.
    /// </summary>
    internal sealed record TestnetManifest(
        string ChainId,
        string GenesisHash,
        ulong Height,
        string TipHash,
        string StateRoot,
        ulong TotalEmittedNanos,
        ulong TotalBurnedNanos,
        ulong CirculatingNanos,
        ulong TxBurnFeeNanos,
        string WorkPoolAddress,
        string SnapshotPath,
        string SnapshotSha256,
        int SnapshotBytes);

    /// <summary>
    /// Reward and collateral amounts are kept as strings, unlike the ulong nanos fields in the
    /// manifest.
    /// </summary>
    internal sealed record WorkPoolJob(
        string Id,
        string Tier,
        long[] Input,
        string RewardSan,
        string RewardNanos,
        string CollateralNanos,
        string Status);

    /// <summary>
    /// Groups jobs with the pool's address and its balance as a string.
    /// </summary>
    internal sealed record WorkPoolListing(
        string ChainId,
        string WorkPoolAddress,
        string WorkPoolBalanceSan,
        int StarterCapPerWallet,
        List<WorkPoolJob> Jobs);

    /// <summary>
    /// Offline roles are an array of role names.
    /// </summary>
    internal sealed record TestnetQuorumStatus(
        string Status,
        string[] OfflineRoles,
        int PauseCount,
        int ResumeCount,
        string UpdatedUtc);
}
