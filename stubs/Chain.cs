// Stand-in chain core for the san-layer1 and pilot stand-ins (not the real SAN chain). One file compiled
// into both, so genesis, checkpoint, record and transaction formats, hashes and signing payloads can't drift.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Org.BouncyCastle.Security;

namespace SanStubs;

/// genesis.json as the pilot writes it; the genesis hash is the SHA-256 of the file bytes as served.
public sealed record Genesis(string ChainId, ulong Epoch, string Producer, string WorkPoolAddress, ulong TxBurnFeeNanos, Allocation[] Allocations, string CreatedUtc);
public sealed record Allocation(string Address, ulong BalanceNanos);
/// Trusted start of history; the observer bundle pins the SHA-256 of its JSON text.
public sealed record Checkpoint(string ChainId, string GenesisHash, ulong Epoch, ulong Height, string ValidatorSetHash, string StateRoot);
/// The signed package that `wallet sign-tx` writes and the relay's POST /testnet/v1/tx takes.
public sealed record Tx(string ChainId, string From, string To, ulong AmountNanos, ulong FeeNanos, ulong Nonce, string Txid, string Signature);
/// One certified ledger entry: "transfer" (signed by From, fee burned) or "job_payout" (work pool to solver, no sender signature).
public sealed record Rec(ulong Height, string Kind, string Prev, string Txid, string From, string To, ulong AmountNanos, ulong FeeNanos, ulong Nonce, string Signature, string ProducerSignature)
{
    /// What the producer signs and what the next record's Prev names; everything but the producer signature.
    public byte[] Hash() => Chain.Sha256($"san-record|{Height}|{Kind}|{Prev}|{Txid}|{From}|{To}|{AmountNanos}|{FeeNanos}|{Nonce}|{Signature}");
}

public static class Chain
{
    public const ulong Nano = 1_000_000_000;
    public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    public static string Ser<T>(T value) => JsonSerializer.Serialize(value, Json);
    public static T De<T>(byte[] utf8) => JsonSerializer.Deserialize<T>(utf8, Json) ?? throw new InvalidDataException("empty JSON");
    public static T De<T>(string text) => De<T>(Encoding.UTF8.GetBytes(text));
    public static byte[] Sha256(byte[] bytes) => SHA256.HashData(bytes);
    public static byte[] Sha256(string text) => Sha256(Encoding.UTF8.GetBytes(text));
    public static string Hex(byte[] bytes) => Convert.ToHexStringLower(bytes);
    public static string HexSha(string text) => Hex(Sha256(text));
    /// 64 lowercase hex: addresses (Ed25519 public keys), hashes and invite codes share this form.
    public static bool IsKey(string? s) => s is { Length: 64 } && IsHex(s);
    static bool IsHex(string s) => s.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    public static byte[] Unhex(string? s, int bytes) => s?.Length == bytes * 2 && IsHex(s) ? Convert.FromHexString(s) : throw new FormatException($"expected {bytes * 2} lowercase hex characters");
    public static byte[] NewSeed() { var seed = new byte[32]; new SecureRandom().NextBytes(seed); return seed; }
    public static string PublicKey(byte[] seed) { var pk = new byte[32]; Ed25519.GeneratePublicKey(seed, 0, pk, 0); return Hex(pk); }
    public static string Sign(byte[] seed, byte[] msg) { var sig = new byte[64]; Ed25519.Sign(seed, 0, msg, 0, msg.Length, sig, 0); return Hex(sig); }
    public static bool Verify(string? key, string? sig, byte[] msg)
    {
        try { return Ed25519.Verify(Unhex(sig, 64), 0, Unhex(key, 32), 0, msg, 0, msg.Length); } catch (FormatException) { return false; }
    }
    /// A transfer's txid is the hex of this hash, and the sender signs the hash bytes.
    public static byte[] TxMessage(string chain, string from, string to, ulong amount, ulong fee, ulong nonce) => Sha256($"san-tx|{chain}|{from}|{to}|{amount}|{fee}|{nonce}");
    /// Signed by `wallet sign-job`; output is the invariant comma-joined int64 list.
    public static byte[] JobMessage(string jobId, string output) => Encoding.UTF8.GetBytes($"san-job|{jobId}|{output}");
    public static string SetHash(string[] validators) => HexSha(Ser(validators));
    public static string San(ulong n) => n % Nano == 0 ? (n / Nano).ToString(CultureInfo.InvariantCulture)
        : (n / Nano).ToString(CultureInfo.InvariantCulture) + "." + (n % Nano).ToString("D9", CultureInfo.InvariantCulture).TrimEnd('0');
    /// SAN decimal text ("12", "0.5", at most 9 fraction digits) to nanos, as InputRules.TryAmount reads it; zero is refused.
    public static ulong Nanos(string text)
    {
        var parts = text.Split('.');
        if (parts.Length > 2 || parts.Any(static p => p.Length == 0 || !p.All(static c => c is >= '0' and <= '9')) || parts.Length == 2 && parts[1].Length > 9
            || !ulong.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var whole)) throw new FormatException($"amount '{text}' is not SAN decimal text");
        var nanos = checked(whole * Nano + (parts.Length == 2 ? ulong.Parse(parts[1].PadRight(9, '0'), CultureInfo.InvariantCulture) : 0));
        return nanos != 0 ? nanos : throw new FormatException("amount must be above zero");
    }
}

/// Account state replayed from checkpoint + legacy allocations + records; every record is checked before it applies.
public sealed class Ledger
{
    public readonly Dictionary<string, (ulong Balance, ulong Nonce)> Accounts;
    public readonly List<Rec> Records = [];
    public readonly string CheckpointText, LegacyText;
    public readonly Checkpoint Checkpoint;
    public string Tip;
    public ulong Emitted, Burned;

    /// Both texts are kept verbatim: snapshots repeat them byte for byte so later snapshots extend earlier ones.
    public Ledger(string checkpointText, string legacyText)
    {
        (CheckpointText, LegacyText, Checkpoint) = (checkpointText, legacyText, Chain.De<Checkpoint>(checkpointText));
        var legacy = Chain.De<Allocation[]>(legacyText);
        (Accounts, Emitted) = (Initial(legacy), legacy.Aggregate(0UL, static (sum, a) => checked(sum + a.BalanceNanos)));
        if (Root != Checkpoint.StateRoot || Checkpoint.Height != 0) throw new InvalidDataException("legacy allocations do not match the checkpoint");
        Tip = CheckpointDigest;
    }
    /// The chain a genesis file starts: its allocations as legacy, a height-0 checkpoint naming genesis hash and validator set.
    public static Ledger Start(byte[] genesis)
    {
        var g = Chain.De<Genesis>(genesis);
        return new Ledger(Chain.Ser(new Checkpoint(g.ChainId, Chain.Hex(Chain.Sha256(genesis)), g.Epoch, 0, Chain.SetHash([g.Producer]), RootOf(Initial(g.Allocations)))), Chain.Ser(g.Allocations));
    }
    public static Ledger Replay(byte[] snapshot, string producer)
    {
        using var doc = JsonDocument.Parse(snapshot);
        var s = doc.RootElement;
        var ledger = new Ledger(s.GetProperty("checkpoint").GetRawText(), s.GetProperty("legacy").GetRawText());
        foreach (var r in s.GetProperty("records").EnumerateArray()) ledger.Apply(Chain.De<Rec>(r.GetRawText()), producer);
        return ledger;
    }
    public string CheckpointDigest => Chain.HexSha(CheckpointText);
    public ulong Height => (ulong)Records.Count;
    public string Root => RootOf(Accounts);
    static string RootOf(Dictionary<string, (ulong Balance, ulong Nonce)> accounts) =>
        Chain.HexSha(string.Concat(accounts.OrderBy(static a => a.Key, StringComparer.Ordinal).Select(static a => $"{a.Key}:{a.Value.Balance}:{a.Value.Nonce}\n")));
    static Dictionary<string, (ulong Balance, ulong Nonce)> Initial(Allocation[] legacy)
    {
        var accounts = new Dictionary<string, (ulong Balance, ulong Nonce)>(StringComparer.Ordinal);
        foreach (var a in legacy) accounts[a.Address] = ((accounts.TryGetValue(a.Address, out var v) ? v.Balance : 0) + a.BalanceNanos, 0);
        return accounts;
    }
    public (ulong Balance, ulong Nonce) Of(string address) => Accounts.TryGetValue(address, out var v) ? v : default;
    public string Snapshot() => $"{{\"checkpoint\":{CheckpointText},\"legacy\":{LegacyText},\"records\":[{string.Join(",", Records.Select(Chain.Ser))}]}}";

    public void Apply(Rec r, string producer)
    {
        void Need(bool ok, string why) { if (!ok) throw new InvalidDataException($"record {r.Height}: {why}"); }
        Need(r.Height == Height + 1 && r.Prev == Tip, "does not extend the tip");
        Need(Chain.Verify(producer, r.ProducerSignature, r.Hash()), "producer signature invalid");
        Need(Chain.IsKey(r.From) && Chain.IsKey(r.To), "bad address");
        var (balance, nonce) = Of(r.From);
        if (r.Kind == "transfer")
        {
            var m = Chain.TxMessage(Checkpoint.ChainId, r.From, r.To, r.AmountNanos, r.FeeNanos, r.Nonce);
            Need(r.Txid == Chain.Hex(m) && Chain.Verify(r.From, r.Signature, m), "sender signature invalid");
            Need(r.Nonce == nonce, $"nonce {r.Nonce} is not the account's next nonce {nonce}");
        }
        else Need(r.Kind == "job_payout" && r.FeeNanos == 0 && r.Nonce == 0, "unknown kind");
        Need(r.AmountNanos <= balance && r.FeeNanos <= balance - r.AmountNanos, "insufficient balance");
        Accounts[r.From] = (balance - r.AmountNanos - r.FeeNanos, r.Kind == "transfer" ? nonce + 1 : nonce);
        var to = Of(r.To); Accounts[r.To] = (to.Balance + r.AmountNanos, to.Nonce); // read after the debit, so a self-transfer nets out
        Burned += r.FeeNanos; Records.Add(r); Tip = Chain.Hex(r.Hash());
    }
    /// Producer side: build the next record, sign it and apply it (nothing changes if it is refused).
    public Rec Seal(string kind, string txid, string from, string to, ulong amount, ulong fee, ulong nonce, string signature, byte[] producerSeed)
    {
        var r = new Rec(Height + 1, kind, Tip, txid, from, to, amount, fee, nonce, signature, "");
        r = r with { ProducerSignature = Chain.Sign(producerSeed, r.Hash()) };
        Apply(r, Chain.PublicKey(producerSeed));
        return r;
    }
}
