using System.Diagnostics;
using System.Security.Cryptography;

namespace SanDesktop.Tests;

/// <summary>
/// Starts the pilot stand-in once (a new chain in a temporary folder) for the observer and testnet
/// tests, and earns rewards on it through the program's own WalletVault and TestnetClient.
/// </summary>
public sealed class Pilot : IDisposable
{
    internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/out"));
    internal const string ManifestUrl = "https://pilot-test.trycloudflare.com/observer/v1/manifest";
    internal readonly string State = RulesTests.Temp(), Invite = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)), Url;
    private readonly Process process;

    public Pilot()
    {
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var part in new[] { Path.Combine(Stubs, "pilot", "pilot.dll"), "--state", State, "--relay-port", "0" }) start.ArgumentList.Add(part);
        start.Environment["PILOT_INVITE"] = Invite;
        process = Process.Start(start)!;
        Url = process.StandardOutput.ReadLine()!.Split(' ')[1];
    }

    public void Dispose() => process.Kill();

    internal TestnetClient Client(string? code = null) => new(Url, code ?? Invite);
    internal static WalletVault Vault(string folder) => new(Path.Combine(Stubs, "san-layer1", "san-layer1.exe"), folder);

    /// <summary>A folder holding an operator bundle for this chain in observer/.</summary>
    internal string Bundle()
    {
        var folder = RulesTests.Temp();
        var start = new ProcessStartInfo("mono") { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var part in new[] { Path.Combine(Stubs, "san-layer1", "san-layer1.exe"), "node", "observer", "bundle", "--genesis", Path.Combine(State, "genesis.json"), "--manifest-url", ManifestUrl, "--out", Path.Combine(folder, "observer") }) start.ArgumentList.Add(part);
        using var bundle = Process.Start(start)!;
        bundle.StandardOutput.ReadToEnd(); bundle.WaitForExit();
        return folder;
    }

    /// <summary>Creates a wallet and has it solve one job, so the chain grows by one record.</summary>
    internal async Task<(WalletVault Vault, string Keystore, string Address, string Payout)> EarnAsync()
    {
        var vault = Vault(RulesTests.Temp()); var keystore = Path.Combine(vault.VaultDirectory, "solver.keystore.json");
        var created = await vault.CreateWalletAsync(keystore, "solver passphrase");
        var job = (await Client().FetchJobsAsync()).Jobs.First(x => x.Status == "open");
        var output = TestnetClient.SolveSortInt64(job.Input);
        var (solver, signature) = await vault.SignJobSolutionAsync(keystore, job.Id, output, "solver passphrase");
        return (vault, keystore, created.Address, await Client().SubmitJobSolutionAsync(job.Id, solver, output, signature));
    }

    /// <summary>Downloads the current snapshot and genesis into the folder; returns the snapshot's path.</summary>
    internal async Task<string> SnapshotAsync(string folder, string name = "snapshot.json")
    {
        var client = Client();
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, await client.FetchVerifiedSnapshotAsync(await client.FetchManifestAsync()));
        File.WriteAllBytes(Path.Combine(folder, "genesis.json"), await client.FetchGenesisAsync());
        return path;
    }
}

[CollectionDefinition("pilot")]
public class PilotCollection : ICollectionFixture<Pilot>;
