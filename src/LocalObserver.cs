/*
 * Verifies a chain snapshot, taken from a local file or downloaded from a provisioned HTTPS
 * endpoint, by running the bundled verifier executable on it, then stores the accepted bytes as
 * the last verified snapshot. ExecuteAsync lets one run proceed at a time, adds a 30-second limit,
 * and turns each outcome into Status and Code. VerifyCore checks the bundle config, the verifier's
 * hash and the validator set. It then stages the inputs in a per-attempt directory while holding a
 * lock file, re-verifies the previous snapshot, and requires the new one to extend it. Fetch
 * checks a manifest against the config, then downloads the snapshot it names and checks its length
 * and hash.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace SanDesktop;

internal sealed class LocalObserver
{
    /// <summary>
    /// Unknown members make deserialization throw, so a bundle with extra fields fails; that
    /// exception is not an ObserverFailure and ends as LOCAL_OBSERVER_FAILURE.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow, MaxDepth = 64 };
    private readonly string bundle, data;
    private readonly ObserverAccess? access;
    private readonly Func<HttpMessageHandler>? transport;
    /// <summary>
    /// 64 MiB (64 × 1024 × 1024) caps local snapshot files, previous state, HTTP buffering and the
    /// manifest's declared snapshot size.
    /// </summary>
    private const int MaxSnapshot = 67_108_864;
    /// <summary>
    /// Has a single slot; ExecuteAsync takes it with a zero wait, so an overlapping call returns at
    /// once and leaves Status and Code untouched.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    public LocalObserver(string bundleDirectory, string dataDirectory, Func<HttpMessageHandler>? testTransport = null, ObserverAccess? access = null) => (bundle, data, transport, this.access, Status) = (bundleDirectory, dataDirectory, testTransport, access, "Not checked");
    public ObserverTip? LastTip { get; private set; }
    public string Status { get; private set; }
    public string? Code { get; private set; }
    public bool Available => File.Exists(Path.Combine(bundle, "observer-bundle.json"));
    internal static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, the form Hash produces; uppercase hex and null
    /// both give false.
    /// </summary>
    internal static bool Digest(string? value) => value?.Length == 64 && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// The caller owns and must dispose the returned document; if the duplicate-name check throws,
    /// the document is disposed here before rethrowing.
    /// </summary>
    internal static JsonDocument Parse(byte[] bytes)
    {
        var doc = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 64 });
        try { Unique(doc.RootElement); return doc; } catch { doc.Dispose(); throw; }
    }
    /// <summary>
    /// Walks the whole tree and rejects any object that repeats a property name, compared
    /// ordinally, so "a" and "A" count as different names.
    /// </summary>
    private static void Unique(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var p in element.EnumerateObject()) { if (!names.Add(p.Name)) throw new ObserverFailure("DUPLICATE_FIELD"); Unique(p.Value); }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var child in element.EnumerateArray()) Unique(child);
    }
    /// <summary>
    /// Rejects empty files and files larger than max before allocating; ReadExactly throws if the
    /// file gets shorter than its reported length during the read.
    /// </summary>
    private static byte[] Read(string path, int max)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > max || stream.Length == 0) throw new ObserverFailure("INPUT_SIZE");
        var buffer = new byte[checked((int)stream.Length)]; stream.ReadExactly(buffer); return buffer;
    }
    /// <summary>
    /// Collects at most 32768 characters: with 32000 already read, a full 1024-character chunk
    /// makes 33024 and throws VERIFIER_OUTPUT_LIMIT.
    /// </summary>
    private static async Task<string> Output(StreamReader reader, CancellationToken token)
    {
        var result = new StringBuilder(); var chunk = new char[1024]; int n;
        while ((n = await reader.ReadAsync(chunk.AsMemory(), token).ConfigureAwait(false)) != 0)
        {
            if (result.Length + n > 32768) throw new ObserverFailure("VERIFIER_OUTPUT_LIMIT");
            result.Append(chunk, 0, n);
        }
        return result.ToString();
    }
    /// <summary>
    /// The checkpoint and legacy values must match as raw JSON text, and records may only grow by
    /// appending: with 3 old records, the new array needs at least 3 entries whose first 3 match
    /// exactly, or it fails as ROLLBACK or HISTORY_CONFLICT.
    /// </summary>
    internal static void RequireExtension(JsonElement previous, JsonElement next)
    {
        foreach (var field in new[] { "checkpoint", "legacy" })
            if (previous.GetProperty(field).GetRawText() != next.GetProperty(field).GetRawText()) throw new ObserverFailure("HISTORY_CONFLICT");
        var old = previous.GetProperty("records"); var current = next.GetProperty("records");
        if (current.GetArrayLength() < old.GetArrayLength()) throw new ObserverFailure("ROLLBACK");
        for (var i = 0; i < old.GetArrayLength(); i++) if (old[i].GetRawText() != current[i].GetRawText()) throw new ObserverFailure("HISTORY_CONFLICT");
    }
    public Task VerifyAsync(string snapshot, CancellationToken cancellation) => ExecuteAsync(snapshot, cancellation);
    public Task RefreshAsync(CancellationToken cancellation) => ExecuteAsync(null, cancellation);
    private async Task ExecuteAsync(string? snapshot, CancellationToken cancellation)
    {
        // Code is cleared up front so that a successful run leaves it null.
        if (!await gate.WaitAsync(0, cancellation)) return; Status = "Verifying"; Code = null;
        try
        {
            // The linked source trips on caller cancellation or after 30 seconds, and the catch
            // below tells the two apart by checking the caller's token.
            using var limited = CancellationTokenSource.CreateLinkedTokenSource(cancellation); limited.CancelAfter(TimeSpan.FromSeconds(30));
            LastTip = await Task.Run(() => VerifyCore(snapshot, limited.Token), limited.Token); Status = "Verified local snapshot";
        }
        catch (OperationCanceledException) { Status = LastTip is null ? "Offline" : "Stale"; Code = cancellation.IsCancellationRequested ? "CANCELLED" : "TIMEOUT"; }
        catch (ObserverFailure failure)
        {
            // Rollback, history, refusal and trust failures always count as Conflict; other
            // failures keep any earlier tip and report Stale, or Unavailable when there is none.
            Status = failure.Message is "ROLLBACK" or "HISTORY_CONFLICT" or "VERIFIER_REFUSED" or "TRUST_MISMATCH" ? "Conflict" : LastTip is null ? "Unavailable" : "Stale";
            Code = failure.Message;
        }
        catch { Status = LastTip is null ? "Unavailable" : "Stale"; Code = "LOCAL_OBSERVER_FAILURE"; }
        finally { gate.Release(); }
    }
    private async Task<ObserverTip> VerifyCore(string? snapshot, CancellationToken token)
    {
        var configBytes = Read(Path.Combine(bundle, "observer-bundle.json"), 16 * 1024);
        using var configDoc = Parse(configBytes);
        // Deserialization fills absent properties with defaults, so the raw document is checked
        // below for each required name as well.
        var config = JsonSerializer.Deserialize<ObserverBundle>(configBytes, Options) ?? throw new ObserverFailure("BUNDLE_INVALID");
        foreach (var required in new[] { "Version", "SimulationOnly", "VerifierSha256", "SetSha256", "CheckpointDigest", "Producer", "GenesisHash", "ValidatorSetHash", "Epoch" })
            if (!configDoc.RootElement.TryGetProperty(required, out _)) throw new ObserverFailure("BUNDLE_INVALID");
        if (config.Version != 1 || !config.SimulationOnly || new[] { config.VerifierSha256, config.SetSha256, config.CheckpointDigest, config.Producer, config.GenesisHash, config.ValidatorSetHash }.Any(static x => !Digest(x))) throw new ObserverFailure("BUNDLE_INVALID");
        // A bundle returned by access is used for fetching and for naming the state directory; the
        // digest and epoch checks below still use config.
        var effectiveConfig = access?.Provision(config) ?? config;
        // The stream stays open while the file is hashed and run, and its FileShare.Read setting
        // stops other handles opening the executable for writing in that time.
        var exe = Path.GetFullPath(Path.Combine(bundle, "san-layer1.exe")); using var executableLock = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (Convert.ToHexStringLower(SHA256.HashData(executableLock)) != config.VerifierSha256) throw new ObserverFailure("VERIFIER_IDENTITY");
        var set = Read(Path.Combine(bundle, "set.json"), 16 * 1024); if (Hash(set) != config.SetSha256) throw new ObserverFailure("TRUST_MISMATCH");
        using var setDoc = Parse(set); var root = setDoc.RootElement;
        if (root.GetProperty("chain_id").GetString() != "san-devnet-1" || root.GetProperty("genesis_hash").GetString() != config.GenesisHash || root.GetProperty("epoch").GetUInt64() != config.Epoch) throw new ObserverFailure("TRUST_MISMATCH");
        // A leftover sibling such as "x.json.bak" or "x.publish-lock" for snapshot "x.json" makes
        // the file's state unclear, so verification stops.
        if (snapshot is not null && (File.Exists(Path.ChangeExtension(snapshot, "json.bak")) || File.Exists(Path.ChangeExtension(snapshot, "publish-lock")))) throw new ObserverFailure("AMBIGUOUS_SNAPSHOT");
        var download = snapshot is null ? await Fetch(effectiveConfig, token) : null;
        var bytes = download?.Bytes ?? Read(snapshot!, MaxSnapshot);
        using var doc = Parse(bytes);
        Directory.CreateDirectory(data);
        FileStream _lease;
        // FileShare.None makes a second concurrent observer on the same data directory fail to
        // open the file, which is reported as OBSERVER_BUSY.
        try { _lease = new FileStream(Path.Combine(data, "observer.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); } catch (IOException) { throw new ObserverFailure("OBSERVER_BUSY"); }
        using var lease = _lease;
        var identity = effectiveConfig == config ? configBytes : JsonSerializer.SerializeToUtf8Bytes(effectiveConfig);
        // The state directory is named by the SHA-256 of the config identity, so different bundles
        // keep separate last-verified histories.
        var state = Path.Combine(data, Hash(identity)); Directory.CreateDirectory(state);
        var lastVerified = Path.Combine(state, "last-verified.json"); var attempt = Path.Combine(state, "attempt-" + Guid.NewGuid().ToString("N"));
        // Staged copies give the verifier fixed paths inside the attempt directory, and the
        // finally block deletes them along with the directory.
        Directory.CreateDirectory(attempt); File.WriteAllBytes(Path.Combine(attempt, "set.json"), set); File.WriteAllText(Path.Combine(attempt, "pin.txt"), config.CheckpointDigest); File.WriteAllBytes(Path.Combine(attempt, "snapshot.json"), bytes);
        try
        {
            if (File.Exists(lastVerified))
            {
                var previous = Read(lastVerified, MaxSnapshot); using var old = Parse(previous); File.WriteAllBytes(Path.Combine(attempt, "previous.json"), previous);
                // The stored snapshot is verified again first and becomes LastTip, so a later
                // failure can still report a known tip as Stale.
                LastTip = await Check("previous.json"); RequireExtension(old.RootElement, doc.RootElement);
            }
            var next = await Check("snapshot.json"); token.ThrowIfCancellationRequested();
            // A downloaded snapshot must produce the height, tip and root that the manifest
            // claimed.
            if (download is not null && (next.Height != download.Height || next.Hash != download.Tip || next.Root != download.Root)) throw new ObserverFailure("TRUST_MISMATCH");
            // Flushing to disk before the overwriting move means last-verified.json is replaced in
            // a single step by fully written bytes.
            using (var output = new FileStream(Path.Combine(attempt, "accepted.json"), FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes); output.Flush(true); }
            File.Move(Path.Combine(attempt, "accepted.json"), lastVerified, true);
            return next;
        }
        finally { foreach (var name in new[] { "set.json", "pin.txt", "snapshot.json", "previous.json", "accepted.json" }) if (File.Exists(Path.Combine(attempt, name))) File.Delete(Path.Combine(attempt, name)); Directory.Delete(attempt); }
        async Task<ObserverTip> Check(string file)
        {
            var start = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = attempt };
            // ArgumentList passes each path as its own argument, so spaces in paths need no
            // quoting.
            foreach (var part in new[] { "node", "observer", "verify", "--store", Path.Combine(attempt, file), "--set", Path.Combine(attempt, "set.json"), "--pin", Path.Combine(attempt, "pin.txt"), "--producer", config.Producer }) start.ArgumentList.Add(part);
            using var process = Process.Start(start) ?? throw new ObserverFailure("VERIFIER_START");
            // Cancellation or the 30-second limit kills the verifier's whole process tree;
            // InvalidOperationException from a process that has already ended is ignored.
            using var cancel = token.Register(() => { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } });
            // If reading a stream fails, for example on the output limit, the process is killed so
            // it cannot stay blocked on a full pipe.
            async Task<string> Drain(Task<string> task)
            {
                try { return await task.ConfigureAwait(false); }
                catch { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } throw; }
            }
            var output = Drain(Output(process.StandardOutput, token)); var error = Drain(Output(process.StandardError, token));
            var text = await Task.WhenAll(output, error).ConfigureAwait(false);
            // A nonzero exit code or any text at all on standard error is treated as a refusal,
            // which ExecuteAsync reports as Conflict.
            await process.WaitForExitAsync(token).ConfigureAwait(false); token.ThrowIfCancellationRequested(); if (process.ExitCode != 0 || text[1].Length != 0) throw new ObserverFailure("VERIFIER_REFUSED");
            using var result = Parse(Encoding.UTF8.GetBytes(text[0]));
            var value = result.RootElement; var allowed = new HashSet<string> { "status", "simulation_only", "network_id", "checkpoint_digest", "epoch", "validator_set_hash", "validators", "certified_records", "height", "tip_hash", "state_root" };
            // Each output name must remove one entry from allowed; an unexpected name makes Remove
            // return false, and any leftover entry means a field is missing.
            if (value.EnumerateObject().Any(p => !allowed.Remove(p.Name)) || allowed.Count != 0 || value.GetProperty("status").GetString() != "verified" || !value.GetProperty("simulation_only").GetBoolean() || value.GetProperty("network_id").GetString() != "san-devnet-1" || value.GetProperty("checkpoint_digest").GetString() != config.CheckpointDigest || value.GetProperty("validator_set_hash").GetString() != config.ValidatorSetHash || value.GetProperty("epoch").GetUInt64() != config.Epoch) throw new ObserverFailure("TRUST_MISMATCH");
            var tip = value.GetProperty("tip_hash").GetString(); var root = value.GetProperty("state_root").GetString(); if (!Digest(tip) || !Digest(root)) throw new ObserverFailure("VERIFIER_RESULT");
            // The tip also records the current UTC time.
            return new ObserverTip(value.GetProperty("height").GetUInt64(), tip!, root!, DateTimeOffset.UtcNow);
        }
    }
    internal static Uri ManifestUri(string? url)
    {
        // Accepts only an absolute https URL with no user info, query or fragment, no surrounding
        // whitespace or control characters, at most 2048 characters, whose path is exactly
        // /observer/v1/manifest.
        if (url is null || url.Length > 2048 || url != url.Trim() || url.Any(char.IsControl) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.AbsolutePath != "/observer/v1/manifest") throw new ObserverFailure("ENDPOINT_NOT_PROVISIONED");
        return uri;
    }
    private async Task<Download> Fetch(ObserverBundle config, CancellationToken token)
    {
        var uri = ManifestUri(config.ManifestUrl); var authorization = access?.For(config.ManifestUrl);
        // Redirects, decompression, cookies and default credentials are all turned off, so each
        // request goes only to the checked URL and the bytes that get hashed are the raw body.
        var handler = transport?.Invoke() ?? new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None, UseCookies = false, UseDefaultCredentials = false };
        // The client timeout is disabled because the 30-second limit already comes through the
        // token.
        using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan, MaxResponseContentBufferSize = MaxSnapshot };
        // Rejects a declared Content-Length above max early, then counts streamed bytes too, since
        // a response may omit or misstate that length.
        async Task<byte[]> GetBounded(Uri target, int max)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, target); request.Headers.Authorization = authorization;
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new ObserverFailure("INVITE_ACCESS_DENIED");
            // Any Content-Encoding is refused because the body would otherwise arrive still
            // compressed.
            if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentEncoding.Count != 0) throw new ObserverFailure("HTTP_REFUSED");
            if (response.Content.Headers.ContentLength > max) throw new ObserverFailure("INPUT_SIZE");
            using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using var output = new MemoryStream();
            var buffer = new byte[16 * 1024]; int n;
            while ((n = await input.ReadAsync(buffer, token).ConfigureAwait(false)) != 0) { if (output.Length + n > max) throw new ObserverFailure("INPUT_SIZE"); output.Write(buffer, 0, n); }
            return output.ToArray();
        }
        var manifestBytes = await GetBounded(uri, 16 * 1024); var document = Parse(manifestBytes);
        try
        {
            var m = document.RootElement;
            var fields = new HashSet<string> { "protocol_version", "network_id", "genesis_hash", "checkpoint_digest", "epoch", "validator_set_hash", "tip_height", "tip_hash", "state_root", "snapshot_sha256", "snapshot_bytes", "snapshot_path", "published_at" };
            // Requires exactly these thirteen fields and matches their identity values against
            // config, so a manifest for another network or checkpoint is refused.
            if (m.EnumerateObject().Any(p => !fields.Remove(p.Name)) || fields.Count != 0 || m.GetProperty("protocol_version").GetString() != "1.0" || m.GetProperty("network_id").GetString() != "san-devnet-1" || m.GetProperty("genesis_hash").GetString() != config.GenesisHash || m.GetProperty("checkpoint_digest").GetString() != config.CheckpointDigest || m.GetProperty("validator_set_hash").GetString() != config.ValidatorSetHash || m.GetProperty("epoch").GetUInt64() != config.Epoch) throw new ObserverFailure("TRUST_MISMATCH");
            var digest = m.GetProperty("snapshot_sha256").GetString(); var length = m.GetProperty("snapshot_bytes").GetInt32(); var tip = m.GetProperty("tip_hash").GetString(); var root = m.GetProperty("state_root").GetString();
            // The published path must be derived from the digest itself, for example
            // "/observer/v1/snapshots/" + digest + ".json", and published_at must parse as a
            // timestamp.
            if (!Digest(digest) || !Digest(tip) || !Digest(root) || length is <= 0 or > MaxSnapshot || m.GetProperty("snapshot_path").GetString() != "/observer/v1/snapshots/" + digest + ".json" || !m.GetProperty("published_at").TryGetDateTimeOffset(out _)) throw new ObserverFailure("MANIFEST_INVALID");
            // Resolving an absolute path against the manifest URI keeps its scheme and host, and
            // the declared length becomes the download limit.
            var payload = await GetBounded(new Uri(uri, "/observer/v1/snapshots/" + digest + ".json"), length);
            // Length and SHA-256 must both match the manifest, which ties the payload to what the
            // manifest declared.
            if (payload.Length != length || Hash(payload) != digest) throw new ObserverFailure("SNAPSHOT_DIGEST");
            return new Download(payload, m.GetProperty("tip_height").GetUInt64(), tip!, root!);
        }
        finally { document.Dispose(); }
    }
    /// <summary>
    /// Carries the payload together with the manifest's claimed tip, which VerifyCore compares
    /// against the verifier's result.
    /// </summary>
    private sealed record Download(byte[] Bytes, ulong Height, string Tip, string Root);
}
