/*
 * Checks user input for a desktop wallet and holds the settings and views it works with.
 * Preferences keeps lists of wallets, networks and nodes, each paired with a nullable id for the
 * selected entry, plus display and timing options. InputRules either returns a bool or returns
 * null for valid input and a user-facing message for the first rule broken. Addresses must be
 * Ed25519 points on the curve, and amounts are parsed and formatted as whole nano units in
 * unsigned integers. LedgerView and TransactionView are immutable records of balance and
 * transaction data.
 */
#pragma warning disable CA1416
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SanDesktop;
/// <summary>
/// PublicIdentity defaults to empty, which NodeError accepts as "no identity".
/// </summary>
sealed record NodeProfile(string Id, string Name, string Endpoint, string Role, string Platform, string Version, string PublicIdentity="");

/// <summary>
/// Nothing here ties WalletId, NetworkId or NodeId to an entry that actually exists in its list.
/// </summary>
sealed class Preferences
{
    public int Schema { get; set; } = 1;
    public List<WatchAccount> Wallets { get; set; } = new();
    public string? WalletId { get; set; }
    public List<NetworkProfile> Networks { get; set; } = new();
    public string? NetworkId { get; set; }
    public List<NodeProfile> Nodes { get; set; } = new();
    public string? NodeId { get; set; }
    public bool HideBalances { get; set; }
    public bool LargeText { get; set; }
    public bool Notifications { get; set; } = true;
    public bool StrongFocus { get; set; } = true;
    public int RefreshSeconds { get; set; } = 60;
    public int TimeoutSeconds { get; set; } = 15;
    public string? TestnetRelayUrl { get; set; }
    public string? ActiveKeystoreName { get; set; }
}

static partial class InputRules
{
    /// <summary>
    /// Lowercase only, and \z (unlike $) also rejects a trailing newline.
    /// </summary>
    [GeneratedRegex(@"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Hex32();
    /// <summary>
    /// No sign, and a digit is needed on both sides of the dot, so ".5" and "1." fail; at most nine
    /// decimals, one per nano digit.
    /// </summary>
    [GeneratedRegex(@"\A[0-9]+(?:\.[0-9]{1,9})?\z", RegexOptions.CultureInvariant)]
    private static partial Regex AmountPattern();

    // Hex shape is checked first; the key must then decode to a point on the Ed25519 curve.
    public static bool PublicAddress(string value)
    {
        if (!Hex32().IsMatch(value)) return false;
        byte[] bytes = Convert.FromHexString(value);
        // Bit 255 carries the sign of x, so it is cleared and the low 255 bits are read as y; with
        // the top bit clear, the little-endian two's-complement value is the unsigned one.
        bytes[31] &= 0x7f;
        // The field prime p = 2^255 − 19.
        BigInteger prime = (BigInteger.One << 255) - 19;
        BigInteger y = new BigInteger(bytes) % prime;
        // The curve constant d = −121665/121666 mod p; the inverse comes from Fermat, a^(p−2) ≡
        // a^−1.
        BigInteger d = Mod(-121665 * BigInteger.ModPow(121666, prime - 2, prime), prime);
        BigInteger ySquared = y * y % prime;
        BigInteger numerator = Mod(ySquared - 1, prime);
        BigInteger denominator = Mod(d * ySquared + 1, prime);
        if (denominator.IsZero) return false;
        // Solving −x² + y² = 1 + d·x²·y² for x gives x² = (y² − 1)/(d·y² + 1); the division is
        // again a Fermat inverse.
        BigInteger xSquared = numerator * BigInteger.ModPow(denominator, prime - 2, prime) % prime;
        // Because p ≡ 5 (mod 8), a^((p+3)/8) is a square root of a or of −a; in the second case,
        // multiplying by 2^((p−1)/4), a square root of −1, corrects it.
        BigInteger x = BigInteger.ModPow(xSquared, (prime + 3) / 8, prime);
        if (x * x % prime != xSquared)
            x = x * BigInteger.ModPow(2, (prime - 1) / 4, prime) % prime;
        // If neither candidate squares back to x², then x² has no root and y is not on the curve.
        return x * x % prime == xSquared;
    }

    /// <summary>
    /// C# % keeps the dividend's sign, so adding the modulus and reducing again lands in [0,
    /// modulus).
    /// </summary>
    private static BigInteger Mod(BigInteger value, BigInteger modulus) => (value % modulus + modulus) % modulus;

    public static bool Name(string value)
    {
        // Length counts UTF-16 code units, not user-visible characters.
        return value.Length is > 0 and <= 60 && value == value.Trim() && !value.Any(char.IsControl);
    }

    // Empty is accepted. Otherwise a relay override is an absolute https URL,
    // or http only when the host is loopback.
    public static bool TestnetRelayUrlValid(string? value)
    {
        if (string.IsNullOrEmpty(value)) return true;
        if (value != value.Trim()
            || value.Any(char.IsControl)
            || value.Length > 2048)
            return false;
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)) return false;
        if (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback)) return false;
        return !string.IsNullOrEmpty(uri.Host) && uri.UserInfo.Length == 0
               && uri.Query.Length == 0 && uri.Fragment.Length == 0;
    }

    // Keystore names may be absent; otherwise a bare file name: no separators, no traversal.
    public static bool SafeKeystoreFilename(string? value)
    {
        if (string.IsNullOrEmpty(value)) return true;
        if (value.Length is > 120 || value != value.Trim() || value.Any(char.IsControl)) return false;
        // ".." is rejected anywhere, so "a..b.keystore.json" fails too.
        if (value.Contains('/') || value.Contains('\\') || value.Contains("..")) return false;
        return value.EndsWith(".keystore.json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks run in order, so a bad name is reported even when the address is also wrong.
    /// </summary>
    public static string? WalletError(string name, string address, string network) =>
        !Name(name) ? "Use a name of 1–60 characters without surrounding spaces or control characters."
        : network != "san-devnet-1" ? "Only san-devnet-1 is supported by the current wallet rules."
        : !PublicAddress(address) ? "Enter a valid 32-byte Ed25519 public address as 64 lowercase hexadecimal characters."
        : null;

    public static string? NetworkError(NetworkProfile profile)
    {
        if (!Name(profile.Name)) return "Enter a profile name of 1–60 characters.";
        if (profile.Network != "san-devnet-1")
            return "Wrong network: this preview supports san-devnet-1 only.";
        if (profile.Endpoint != profile.Endpoint.Trim()
            || profile.Endpoint.Any(char.IsControl)
            || !Uri.TryCreate(profile.Endpoint, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != "https" || string.IsNullOrEmpty(uri.Host)
            || uri.UserInfo.Length != 0 || uri.Query.Length != 0
            || uri.Fragment.Length != 0 || profile.Endpoint.Length > 2048)
            return "Use an HTTPS endpoint without credentials, query parameters or fragments. IPv4, bracketed IPv6 and DNS names are supported.";
        if (profile.TimeoutSeconds is < 2 or > 60 || profile.Retries is < 0 or > 3)
            return "Timeout must be 2–60 seconds; retries must be 0–3.";
        // Empty pins pass validation, yet the message warns that they establish no trust.
        if (new[] { profile.GenesisHash, profile.CheckpointDigest, profile.ValidatorSetHash }
            .Any(x => x.Length != 0 && !Hex32().IsMatch(x)))
            return "Trust digests must be empty or 64 lowercase hexadecimal characters. Empty pins cannot establish trust.";
        return null;
    }

    public static string? NodeError(NodeProfile profile)
    {
        if (!Name(profile.Name)) return "Enter a node name of 1–60 characters.";
        if (profile.Role is not ("Observer" or "Full node (planned)" or "Validator (unavailable)"))
            return "Select a supported role label.";
        if (profile.Platform is not ("Windows x64" or "Raspberry Pi ARM64" or "Android ARM64"
            or "Linux (planned)" or "ESP32 CYD (planned)"))
            return "Select a listed platform.";
        if (profile.Version.Length > 60 || profile.Version.Any(char.IsControl))
            return "Version must contain at most 60 printable characters.";
        if (profile.PublicIdentity.Length != 0 && !PublicAddress(profile.PublicIdentity))
            return "Public identity must be empty or a valid Ed25519 public address.";
        // Node endpoints reuse the network endpoint rules, with the network fixed so that check
        // cannot fail.
        return NetworkError(new NetworkProfile(profile.Id, profile.Name, "san-devnet-1", profile.Endpoint));
    }

    // Unsigned integer arithmetic: no floating point and no possible rounding.
    public static bool TryAmount(string text, out ulong nanos)
    {
        nanos = 0;
        if (!AmountPattern().IsMatch(text)) return false;
        var parts = text.Split('.');
        // The whole part can still overflow ulong even though the regex matched, which returns
        // false.
        if (!ulong.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out ulong whole)) return false;
        // "1.5" gives 1 × 1,000,000,000 + 500,000,000 = 1,500,000,000; an amount of zero is
        // refused, and any sum above ulong's maximum (about 18,446,744,073.7 units) throws and
        // returns false.
        try { nanos = checked(whole * 1_000_000_000 + (parts.Length == 2 ? ulong.Parse(parts[1].PadRight(9, '0'), CultureInfo.InvariantCulture) : 0)); return nanos != 0; }
        catch (OverflowException) { return false; }
    }
    public static string FormatAmount(ulong nanos)
    {
        // 1,500,000,000 gives "1" and fraction "500000000", trimmed to "1.5"; 250 gives
        // "0.00000025"; D9 keeps the leading zeros before trimming.
        string whole = (nanos / 1_000_000_000).ToString(CultureInfo.InvariantCulture);
        ulong fraction = nanos % 1_000_000_000;
        return fraction == 0 ? whole : whole + "." + fraction.ToString("D9", CultureInfo.InvariantCulture).TrimEnd('0');
    }
}

sealed record LedgerView(string Network, string Account, ulong Nanos, ulong Height, DateTimeOffset UpdatedAt, string Status);
/// <summary>
/// Time is nullable, unlike UpdatedAt in LedgerView.
/// </summary>
sealed record TransactionView(string Identifier, string Direction, ulong Nanos, string Status, ulong Height, DateTimeOffset? Time, string Counterparty);
