/*
 * Immutable records carry a balance report for one address at a chain tip, together with a history
 * of the transactions that touched it. All amounts are unsigned integers in nanos.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SanDesktop;

/// <summary>
/// A balance report for an address at a given chain tip: supply totals,
/// the address balance and nonce, and its transaction history.
/// </summary>
internal sealed record VerifiedTestnetBalance(
    string ChainId,
    ulong Height,
    string TipHash,
    string StateRoot,
    ulong TotalEmittedNanos,
    ulong TotalBurnedNanos,
    ulong CirculatingNanos,
    string Address,
    ulong BalanceNanos,
    string BalanceSan,
    ulong Nonce,
    List<TestnetAccountItem> History);

/// <summary>
/// Each history entry keeps its amount and its fee separately, both in nanos.
/// </summary>
internal sealed record TestnetAccountItem(
    ulong Height,
    string Kind,
    string Direction,
    string TxId,
    string Counterparty,
    ulong AmountNanos,
    ulong FeeNanos);
