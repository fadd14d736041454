/*
 * Exercises the local observer against a pilot fixture shared through the "pilot" test collection.
 * Each test builds a bundle folder from the fixture, gets snapshot bytes or files from it, and
 * checks the status and code the observer reports. The first test verifies snapshots read from
 * disk, then feeds in rolled-back, rewritten, ambiguous and tampered inputs. The second drives
 * refresh through an in-memory HTTP handler that answers both the manifest request and the
 * snapshot request. The third fills in the invite dialog from an idle handler and collects the
 * errors it shows.
 */
using System.Net;
using System.Text.Json;

namespace SanDesktop.Tests;

[Collection("pilot")]
public class ObserverTests(Pilot pilot)
{
    /// <summary>
    /// Every observer reads the same observer folder but gets its own data folder, named by a new
    /// GUID.
    /// </summary>
    private static LocalObserver Observer(string folder, Func<HttpMessageHandler>? transport = null, ObserverAccess? access = null) =>
        new(Path.Combine(folder, "observer"), Path.Combine(folder, "data", Guid.NewGuid().ToString("N")), transport, access);

    /// <summary>
    /// A test transport that answers every request synchronously from the given function, with no
    /// network involved.
    /// </summary>
    private sealed class Serve(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => Task.FromResult(answer(request));
    }

    [Fact]
    public async Task SnapshotsThatExtendVerifyAndRewrittenHistoryConflicts()
    {
        var folder = pilot.Bundle();
        await pilot.EarnAsync();
        var first = await pilot.SnapshotAsync(folder, "first.json");
        var observer = Observer(folder);
        await observer.VerifyAsync(first, default);
        Assert.Equal(("Verified local snapshot", null), (observer.Status, observer.Code));
        // The height after the first snapshot; after one more EarnAsync, the second snapshot is
        // expected to be exactly one higher.
        var height = observer.LastTip!.Height;
        await pilot.EarnAsync();
        var second = await pilot.SnapshotAsync(folder, "second.json");
        await observer.VerifyAsync(second, default);
        Assert.Equal(("Verified local snapshot", height + 1), (observer.Status, observer.LastTip!.Height));

        // Re-verifying the older first snapshot after the second one is expected to be reported as
        // a rollback.
        await observer.VerifyAsync(first, default);
        Assert.Equal(("Conflict", "ROLLBACK"), (observer.Status, observer.Code));
        using (var doc = JsonDocument.Parse(File.ReadAllBytes(second)))
        {
            // Overwrites the first file with the second's contents, but with the first record's
            // txid replaced by 64 zeros, so its history disagrees with what was already verified.
            var txid = doc.RootElement.GetProperty("records")[0].GetProperty("txid").GetString()!;
            File.WriteAllText(first, File.ReadAllText(second).Replace(txid, new string('0', 64)));
        }
        await observer.VerifyAsync(first, default);
        Assert.Equal(("Conflict", "HISTORY_CONFLICT"), (observer.Status, observer.Code));
        // An empty .bak file next to the second snapshot is expected to make that snapshot
        // ambiguous.
        File.WriteAllText(second + ".bak", "");
        await observer.VerifyAsync(second, default);
        Assert.Equal("AMBIGUOUS_SNAPSHOT", observer.Code);
        // Appending one space changes the bytes of set.json, which a new observer over this folder
        // must report as a trust mismatch.
        File.AppendAllText(Path.Combine(folder, "observer", "set.json"), " ");
        var tampered = Observer(folder);
        await tampered.VerifyAsync(first, default);
        Assert.Equal(("Conflict", "TRUST_MISMATCH"), (tampered.Status, tampered.Code));
    }

    [Fact]
    public async Task RefreshFetchesThroughTheInviteAndRefusesWhatDoesNotMatch()
    {
        var folder = pilot.Bundle();
        var path = await pilot.SnapshotAsync(folder);
        var local = Observer(folder);
        await local.VerifyAsync(path, default);
        var (tip, snapshot) = (local.LastTip!, File.ReadAllBytes(path));
        var bundle = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(folder, "observer", "observer-bundle.json"))).RootElement;
        var digest = LocalObserver.Hash(snapshot);
        // Builds the manifest by hand from the bundle's pinned values and the verified tip, so the
        // refresh cases differ only in the served snapshot bytes, the status code or the URL.
        var manifest = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["protocol_version"] = "1.0", ["network_id"] = "san-devnet-1", ["genesis_hash"] = bundle.GetProperty("GenesisHash").GetString()!,
            ["checkpoint_digest"] = bundle.GetProperty("CheckpointDigest").GetString()!, ["epoch"] = bundle.GetProperty("Epoch").GetUInt64(),
            ["validator_set_hash"] = bundle.GetProperty("ValidatorSetHash").GetString()!, ["tip_height"] = tip.Height, ["tip_hash"] = tip.Hash,
            ["state_root"] = tip.Root, ["snapshot_sha256"] = digest, ["snapshot_bytes"] = snapshot.Length,
            ["snapshot_path"] = "/observer/v1/snapshots/" + digest + ".json", ["published_at"] = DateTimeOffset.UtcNow,
        });
        // The handler answers 401 unless the bearer parameter equals the invite; otherwise it uses
        // the given code, serves the manifest for paths ending in /manifest and the given bytes
        // for any other path.
        async Task<LocalObserver> Refresh(byte[] served, HttpStatusCode code = HttpStatusCode.OK, string url = Pilot.ManifestUrl)
        {
            var observer = Observer(folder, () => new Serve(request => new HttpResponseMessage(
                request.Headers.Authorization?.Parameter != pilot.Invite ? HttpStatusCode.Unauthorized : code)
                { Content = new ByteArrayContent(request.RequestUri!.AbsolutePath.EndsWith("/manifest") ? System.Text.Encoding.UTF8.GetBytes(manifest) : served) }), new ObserverAccess(url, pilot.Invite));
            await observer.RefreshAsync(default);
            return observer;
        }

        var good = await Refresh(snapshot);
        Assert.Equal(("Verified local snapshot", tip.Hash), (good.Status, good.LastTip?.Hash));
        // The altered bytes no longer match the manifest's snapshot_sha256, which is expected to
        // give SNAPSHOT_DIGEST.
        var altered = (byte[])snapshot.Clone(); altered[^1] = (byte)' ';
        Assert.Equal("SNAPSHOT_DIGEST", (await Refresh(altered)).Code);
        // A 403 returned even with the correct invite is expected to map to INVITE_ACCESS_DENIED,
        // and an access URL on another host to INVITE_ORIGIN_MISMATCH.
        Assert.Equal("INVITE_ACCESS_DENIED", (await Refresh(snapshot, HttpStatusCode.Forbidden)).Code);
        Assert.Equal("INVITE_ORIGIN_MISMATCH", (await Refresh(snapshot, url: "https://other.trycloudflare.com/observer/v1/manifest")).Code);
    }

    [Fact]
    public void InviteDialogRefusesAnotherHostAndAShortCode()
    {
        var errors = new List<string>();
        // Acts on the first idle message once the dialog is open and unhooks itself so it runs
        // only once. It then tries three URL and code pairs: another host, a six-character code,
        // and the valid pair. Only the first two should fail, and their error texts are collected
        // in order.
        void Answer(object? sender, EventArgs e)
        {
            if (Application.OpenForms.OfType<EditorDialog>().FirstOrDefault() is not { } dialog) return;
            Application.Idle -= Answer;
            var (url, code) = (dialog.Body.Controls.OfType<TextBox>().First(), dialog.Body.Controls.OfType<TextBox>().Last());
            foreach (var (u, c) in new[] { ("https://observer.example/observer/v1/manifest", pilot.Invite), (Pilot.ManifestUrl, "abc123"), (Pilot.ManifestUrl, pilot.Invite) })
            { (url.Text, code.Text) = (u, c); if (!dialog.TrySubmit()) errors.Add(dialog.Error.Text); }
        }
        // Registered before the call below so the handler can reach the dialog while that call is
        // still running.
        Application.Idle += Answer;
        var access = Dialogs.ObserverInvite();
        Assert.Equal(["Enter the manifest URL from the temporary SAN pilot.", "Paste the 64-character invite code."], errors);
        // The returned access is expected to hold an entry for the accepted manifest URL.
        Assert.NotNull(access!.For(Pilot.ManifestUrl));
    }
}
