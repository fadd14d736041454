/*
 * Drives the bundled command-line tool as a child process for every wallet operation and turns its
 * JSON output into result records. Passphrases and recovery text are written to the tool's
 * standard input so they stay off the command line. Every public async method goes through
 * RunSanAsync, which starts the tool, feeds the optional secret, waits for exit and parses
 * standard output; a non-zero exit becomes an InvalidOperationException. Separately, each keystore
 * can have an unlock cache file in the vault directory, named by a hash of the keystore path,
 * which DpapiPath locates for saving, probing, loading and deleting.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SanDesktop;

/// <summary>
/// Bridge to the san-layer1 executable. The desktop drives its wallet subcommands
/// over stdin/stdout JSON instead of signing anything itself.
/// </summary>
internal sealed class WalletVault
{
    /// <summary>
    /// Both paths are made absolute once, against the working directory at construction, so later
    /// existence checks and the hashed cache names stay stable even if that directory changes
    /// afterwards.
    /// </summary>
    public WalletVault(string sanLayer1Exe, string vaultDirectory)
    {
        ExePath = Path.GetFullPath(sanLayer1Exe);
        VaultDirectory = Path.GetFullPath(vaultDirectory);
    }

    public string ExePath { get; }

    public string VaultDirectory { get; }

    /// <summary>
    /// Checked before every tool run; it only proves a file exists at the resolved path, not that
    /// it will start.
    /// </summary>
    public bool Available => File.Exists(ExePath);

    public string[] ListKeystores()
    {
        if (!Directory.Exists(VaultDirectory))
            return [];
        // Only top-level files ending in .keystore.json are listed, sorted without regard to case
        // so the order is stable; a missing directory gives an empty array rather than an
        // exception.
        return Directory.GetFiles(VaultDirectory, "*.keystore.json", SearchOption.TopDirectoryOnly)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Path of the optional per-user unlock cache for a keystore. The cached passphrase is
    /// protected with Windows DPAPI for the current user.
    /// </summary>
    private string DpapiPath(string keystorePath)
    {
        // The path is made absolute and lower-cased before hashing, so differently cased spellings
        // of one keystore map to the same cache file; the name keeps only the first 16 hex
        // characters, that is 64 bits, of the SHA-256.
        var hash = Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(keystorePath).ToLowerInvariant())));
        return Path.Combine(VaultDirectory, $"unlock-{hash[..16]}.dpapi");
    }

    public void SaveWindowsUnlock(string keystorePath, string passphrase)
    {
        Directory.CreateDirectory(VaultDirectory);
        // The keystore path is passed along with the passphrase, and TryLoadWindowsUnlock passes
        // the same path when reading it back.
        var ciphertext = WindowsDpapiVault.ProtectForCurrentUser(passphrase, keystorePath);
        var target = DpapiPath(keystorePath);
        // Writing to a uniquely named temporary file and then moving it over the target means a
        // reader never sees a half-written cache, and the random suffix keeps concurrent saves
        // from sharing one temp file.
        var temp = target + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temp, ciphertext);
            File.Move(temp, target, overwrite: true);
        }
        finally
        {
            // Runs on both outcomes: after a successful move the temp file is already gone, and
            // after a failed write or move the leftover ciphertext is removed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Only checks that the file is present; it may still fail to load, which TryLoadWindowsUnlock
    /// reports as null.
    /// </summary>
    public bool HasWindowsUnlock(string keystorePath) =>
        File.Exists(DpapiPath(keystorePath));

    public string? TryLoadWindowsUnlock(string keystorePath)
    {
        var path = DpapiPath(keystorePath);
        if (!File.Exists(path)) return null;
        try
        {
            return WindowsDpapiVault.UnprotectForCurrentUser(File.ReadAllBytes(path), keystorePath);
        }
        catch
        {
            // Corrupt/foreign-user cache is simply unavailable; manual passphrase still works.
            return null;
        }
    }

    public void ForgetWindowsUnlock(string keystorePath)
    {
        var path = DpapiPath(keystorePath);
        // Forgetting a keystore with no cache is a no-op.
        if (File.Exists(path)) File.Delete(path);
    }

    private async Task<JsonDocument> RunSanAsync(string[] args, string? stdinSecret, CancellationToken token)
    {
        if (!Available)
            throw new InvalidOperationException("san-layer1 executable is not present in this preview folder.");

        // Standard input is redirected only when a secret is supplied; output and error are always
        // captured, because results arrive as JSON on stdout and failures as text on stderr.
        var psi = new ProcessStartInfo(ExePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = stdinSecret is not null,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // ArgumentList passes each element as its own argument, so paths containing spaces need no
        // manual quoting.
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start san-layer1.");
        // Cancellation kills the tool and its child processes; the try absorbs the race where the
        // process exits between the check and the kill.
        using var cancelRegistration = token.Register(() =>
        {
            try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { /* already exiting */ }
        });

        if (stdinSecret is not null)
        {
            // Feed the secret through stdin so it never appears on the command line.
            await proc.StandardInput.WriteAsync(stdinSecret.AsMemory(), token).ConfigureAwait(false);
            await proc.StandardInput.FlushAsync(token).ConfigureAwait(false);
            // Closing stdin marks the end of input for the tool; the secret text already carries
            // its own newline separators.
            proc.StandardInput.Close();
        }

        // Both streams start draining before the wait, so the tool cannot stall on a full pipe
        // buffer while this method waits for it to exit.
        var stdoutTask = proc.StandardOutput.ReadToEndAsync(token);
        var stderrTask = proc.StandardError.ReadToEndAsync(token);
        await proc.WaitForExitAsync(token).ConfigureAwait(false);
        var stdout = await stdoutTask.ConfigureAwait(false);
        var stderr = await stderrTask.ConfigureAwait(false);

        // Trimmed stderr becomes the exception message; when stderr is blank the exit code is
        // reported instead, for example "san-layer1 exited with code 2."
        if (proc.ExitCode != 0)
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(stderr) ? $"san-layer1 exited with code {proc.ExitCode}." : stderr.Trim());

        // Nesting deeper than 64 levels makes parsing throw; the caller owns the returned document
        // and disposes it.
        return JsonDocument.Parse(stdout, new JsonDocumentOptions { MaxDepth = 64 });
    }

    public async Task<CreatedWalletInfo> CreateWalletAsync(
        string keystorePath, string passphrase, string network = "san-testnet-1", CancellationToken token = default)
    {
        // The keystore's parent folder is created first, so the tool can write into a new
        // location.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(keystorePath))!);

        // The passphrase is sent as one newline-terminated stdin line; the recovery_backup text
        // from the reply is handed back to the caller and not kept here.
        using var doc = await RunSanAsync(
            ["wallet", "create", "--keystore", keystorePath, "--network", network],
            stdinSecret: passphrase + "\n",
            token).ConfigureAwait(false);
        var root = doc.RootElement;
        return new CreatedWalletInfo(
            Network: root.GetProperty("network").GetString()!,
            Address: root.GetProperty("address").GetString()!,
            KeystorePath: keystorePath,
            RecoveryBackup: root.GetProperty("recovery_backup").GetString()!);
    }

    public async Task<string> RestoreWalletAsync(
        string keystorePath, string recoveryBackup, string passphrase, string network = "san-testnet-1", CancellationToken token = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(keystorePath))!);
        // The tool receives two stdin lines in this order: the recovery backup, then the
        // passphrase.
        using var doc = await RunSanAsync(
            ["wallet", "restore", "--keystore", keystorePath, "--network", network],
            recoveryBackup + "\n" + passphrase + "\n",
            token).ConfigureAwait(false);
        return doc.RootElement.GetProperty("address").GetString()!;
    }

    public async Task<(string Network, string Address)> ReadAddressAsync(string keystorePath, CancellationToken token = default)
    {
        // Reading the address needs no secret, so stdin is not redirected.
        using var doc = await RunSanAsync(
            ["wallet", "address", "--keystore", keystorePath],
            stdinSecret: null,
            token).ConfigureAwait(false);
        var root = doc.RootElement;
        return (root.GetProperty("network").GetString()!, root.GetProperty("address").GetString()!);
    }

    public async Task<SignedTxResult> SignTransactionAsync(
        string keystorePath, string genesisPath, string toAddress, string amountSan, ulong nonce,
        string passphrase, CancellationToken token = default)
    {
        Directory.CreateDirectory(VaultDirectory);
        // Each signing writes a freshly named package file into the vault directory; its path and
        // full text are both returned, and nothing here deletes it.
        var outPath = Path.Combine(VaultDirectory, $"tx-{Guid.NewGuid():N}.json");
        using var doc = await RunSanAsync(
            ["wallet", "sign-tx",
             "--keystore", keystorePath,
             "--genesis", genesisPath,
             "--to", toAddress,
             "--amount", amountSan,
             "--nonce", nonce.ToString(),
             "--out", outPath],
            stdinSecret: passphrase + "\n",
            token).ConfigureAwait(false);
        var root = doc.RootElement;
        // The package file is read only after the tool exited with code zero, since a failed run
        // has already thrown inside RunSanAsync.
        var packageJson = await File.ReadAllTextAsync(outPath, token).ConfigureAwait(false);
        return new SignedTxResult(
            TxId: root.GetProperty("txid").GetString()!,
            ChainId: root.GetProperty("chain_id").GetString()!,
            From: root.GetProperty("from").GetString()!,
            To: root.GetProperty("to").GetString()!,
            AmountNanos: root.GetProperty("amount_nanos").GetUInt64(),
            AmountSan: root.GetProperty("amount_san").GetString()!,
            FeeNanos: root.GetProperty("fee_nanos").GetUInt64(),
            FeeSan: root.GetProperty("fee_san").GetString()!,
            Nonce: root.GetProperty("nonce").GetUInt64(),
            OutPath: outPath,
            TxJson: packageJson);
    }

    public async Task<(string SolverAddress, string Signature)> SignJobSolutionAsync(
        string keystorePath, string jobId, long[] sortedOutput, string passphrase,
        CancellationToken token = default)
    {
        // The values become one comma-separated argument in invariant-culture form, so [3, -1, 7]
        // becomes "3,-1,7"; nothing here sorts them, so their order is the caller's.
        var output = string.Join(",", sortedOutput.Select(x => x.ToString(CultureInfo.InvariantCulture)));
        using var doc = await RunSanAsync(
            ["wallet", "sign-job", "--keystore", keystorePath, "--job-id", jobId, "--output", output],
            stdinSecret: passphrase + "\n",
            token).ConfigureAwait(false);
        var root = doc.RootElement;
        return (root.GetProperty("solver_address").GetString()!, root.GetProperty("signature").GetString()!);
    }

    public async Task<VerifiedTestnetBalance> QueryTestnetBalanceAsync(
        string storePath, string genesisPath, string address, int limit = 50,
        CancellationToken token = default)
    {
        // Works from a store path and genesis file rather than a keystore, so no passphrase is
        // involved.
        using var document = await RunSanAsync(
            ["wallet", "balance", "--store", storePath, "--genesis", genesisPath,
             "--address", address, "--limit", limit.ToString()],
            stdinSecret: null,
            token).ConfigureAwait(false);
        var root = document.RootElement;
        var account = root.GetProperty("account");
        var items = new List<TestnetAccountItem>();
        // Height, kind, direction and both amounts are required in each history entry; txid and
        // counterparty become null when absent or not strings, such as a JSON null.
        foreach (var item in account.GetProperty("history").EnumerateArray())
            items.Add(new TestnetAccountItem(
                item.GetProperty("height").GetUInt64(),
                item.GetProperty("kind").GetString()!,
                item.GetProperty("direction").GetString()!,
                item.TryGetProperty("txid", out var txid) && txid.ValueKind == JsonValueKind.String ? txid.GetString() : null,
                item.TryGetProperty("counterparty", out var peer) && peer.ValueKind == JsonValueKind.String ? peer.GetString() : null,
                item.GetProperty("amount_nanos").GetUInt64(),
                item.GetProperty("fee_nanos").GetUInt64()));
        // Chain-wide figures come from the root object, and the address, balance and nonce come
        // from its account child.
        return new VerifiedTestnetBalance(
            root.GetProperty("chain_id").GetString()!,
            root.GetProperty("height").GetUInt64(),
            root.GetProperty("tip_hash").GetString()!,
            root.GetProperty("state_root").GetString()!,
            root.GetProperty("total_emitted_nanos").GetUInt64(),
            root.GetProperty("total_burned_nanos").GetUInt64(),
            root.GetProperty("circulating_nanos").GetUInt64(),
            account.GetProperty("address").GetString()!,
            account.GetProperty("balance_nanos").GetUInt64(),
            account.GetProperty("balance_san").GetString()!,
            account.GetProperty("nonce").GetUInt64(),
            items);
    }
}
