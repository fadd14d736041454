namespace SanDesktop;

/// <summary>
/// Result of signing a transaction.
/// </summary>
internal sealed record SignedTxResult(
    string TxId,
    string ChainId,
    string From,
    string To,
    ulong AmountNanos,
    string AmountSan,
    ulong FeeNanos,
    string FeeSan,
    ulong Nonce,
    string OutPath,
    string TxJson);
