/*
 * Runs against one pilot relay shared by the whole collection. It covers relay status, manifest
 * and snapshot checks, wallet creation and restore, a job payout followed by a transfer, and the
 * remembered unlock bound to a keystore path. The tests expect ObserverFailure with a short code
 * as its message for refused content, and InvalidOperationException for an HTTP error status.
 */
using System.Net;
using System.Security.Cryptography;

namespace SanDesktop.Tests;

[Collection("pilot")]
public class TestnetTests(Pilot pilot)
{
    [Fact]
    public async Task RelayStatusAndSnapshotAreCheckedAgainstTheirLimits()
    {
        var status = await pilot.Client().FetchStatusAsync();
        Assert.Equal("san-devnet-1", status.ChainId);
        Assert.NotNull(status.Quorum);
        Assert.Equal("INVITE_ACCESS_DENIED", (await Assert.ThrowsAsync<ObserverFailure>(() => pilot.Client(new string('0', 64)).FetchStatusAsync())).Message);
        // A malformed invite code is refused when the client is built, before any request.
        Assert.Throws<ArgumentException>(() => pilot.Client("abc"));
        var manifest = await pilot.Client().FetchManifestAsync();
        // Each altered manifest field yields its own code: a digest mismatch, a byte count one
        // short, and a snapshot path pointing at another host.
        Assert.Equal("SNAPSHOT_DIGEST", (await Assert.ThrowsAsync<ObserverFailure>(() => pilot.Client().FetchVerifiedSnapshotAsync(manifest with { SnapshotSha256 = new string('0', 64) }))).Message);
        Assert.Equal("INPUT_SIZE", (await Assert.ThrowsAsync<ObserverFailure>(() => pilot.Client().FetchVerifiedSnapshotAsync(manifest with { SnapshotBytes = manifest.SnapshotBytes - 1 }))).Message);
        Assert.Equal("MANIFEST_INVALID", (await Assert.ThrowsAsync<ObserverFailure>(() => pilot.Client().FetchVerifiedSnapshotAsync(manifest with { SnapshotPath = "http://127.0.0.1:1" + manifest.SnapshotPath }))).Message);
        // The third argument supplies the message handler, here one that answers every request
        // with the given status.
        var failing = new TestnetClient(pilot.Url, pilot.Invite, () => new Serve(HttpStatusCode.BadGateway));
        Assert.StartsWith("Relay returned HTTP 502", (await Assert.ThrowsAsync<InvalidOperationException>(() => failing.FetchStatusAsync())).Message);
    }

    private sealed class Serve(HttpStatusCode code) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => Task.FromResult(new HttpResponseMessage(code) { Content = new StringContent("down") });
    }

    [Fact]
    public async Task WalletsAreCreatedRestoredAndGuardedByTheirPassphrase()
    {
        var vault = Pilot.Vault(RulesTests.Temp());
        var keystore = Path.Combine(vault.VaultDirectory, "main.keystore.json");
        var created = await vault.CreateWalletAsync(keystore, "correct horse");
        Assert.True(InputRules.PublicAddress(created.Address));
        Assert.Equal([keystore], vault.ListKeystores());
        var restored = Path.Combine(vault.VaultDirectory, "copy.keystore.json");
        // Restoring from the recovery backup under a new passphrase yields the same address.
        Assert.Equal(created.Address, await vault.RestoreWalletAsync(restored, created.RecoveryBackup, "another passphrase"));
        Assert.Equal(created.Address, (await vault.ReadAddressAsync(restored)).Address);
        // A wrong passphrase fails at signing time.
        await Assert.ThrowsAsync<InvalidOperationException>(() => vault.SignJobSolutionAsync(keystore, "job", [1, 2], "wrong horse"));
    }

    [Fact]
    public async Task AJobPaysTheSolverWhoSendsPartOfItOn()
    {
        var (vault, keystore, solver, payout) = await pilot.EarnAsync();
        Assert.True(LocalObserver.Digest(payout));
        var folder = RulesTests.Temp();
        var snapshot = await pilot.SnapshotAsync(folder);
        var genesis = Path.Combine(folder, "genesis.json");
        var earned = await vault.QueryTestnetBalanceAsync(snapshot, genesis, solver);
        Assert.Equal("job_payout", Assert.Single(earned.History).Kind);

        var signed = await vault.SignTransactionAsync(keystore, genesis, DesktopController.DemoPeer, "1.5", earned.Nonce, "solver passphrase");
        Assert.Equal(signed.TxId, await pilot.Client().SubmitTransactionAsync(signed.TxJson));
        // Downloading again overwrites snapshot.json in the same folder, so the next query sees
        // the transfer.
        await pilot.SnapshotAsync(folder);
        var sent = await vault.QueryTestnetBalanceAsync(snapshot, genesis, solver);
        // The sender loses the amount plus the fee: 1.5 SAN is 1,500,000,000 nanoSAN, taken along
        // with signed.FeeNanos.
        Assert.Equal(earned.BalanceNanos - 1_500_000_000 - signed.FeeNanos, sent.BalanceNanos);
        Assert.Equal(1_500_000_000UL, (await vault.QueryTestnetBalanceAsync(snapshot, genesis, DesktopController.DemoPeer)).BalanceNanos);
        // Submitting the same signed transaction a second time is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pilot.Client().SubmitTransactionAsync(signed.TxJson));
    }

    [Fact]
    public void RememberedUnlockRoundTripsAndIsBoundToTheKeystorePath()
    {
        var vault = Pilot.Vault(RulesTests.Temp());
        var keystore = Path.Combine(vault.VaultDirectory, "main.keystore.json");
        vault.SaveWindowsUnlock(keystore, "correct horse");
        Assert.Equal("correct horse", vault.TryLoadWindowsUnlock(keystore));
        var moved = Path.Combine(vault.VaultDirectory, "moved", "main.keystore.json");
        // The protected blob is tied to the keystore path, so unprotecting it for a moved path
        // throws.
        Assert.Throws<CryptographicException>(() => WindowsDpapiVault.UnprotectForCurrentUser(WindowsDpapiVault.ProtectForCurrentUser("correct horse", keystore), moved));
        vault.ForgetWindowsUnlock(keystore);
        // After forgetting, loading returns null instead of throwing.
        Assert.Null(vault.TryLoadWindowsUnlock(keystore));
    }
}
