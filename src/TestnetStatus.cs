/*
 * Positional records that hold one test network status snapshot: chain tip, supply totals, pending
 * mempool count, quorum, and a nested summary of work-pool job counts.
 */
namespace SanDesktop;

internal sealed record TestnetWorkPoolSummary(
    int OpenJobs,
    int SettledJobs,
    int SlashedJobs,
    string WorkPoolBalanceSan);

internal sealed record TestnetStatus(
    string ChainId,
    ulong Height,
    string TipHash,
    string StateRoot,
    ulong TotalEmittedNanos,
    ulong TotalBurnedNanos,
    ulong CirculatingNanos,
    int MempoolPending,
    TestnetQuorumStatus Quorum,
    TestnetWorkPoolSummary WorkPool);
