/*
 * Wraps the relay's HTTP endpoints for status, manifest, genesis, snapshot, transaction submission
 * and work-pool jobs, and turns their JSON replies into record types. Every request passes through
 * SendBoundedAsync, which attaches the bearer header, builds a fresh HttpClient, maps 401 and 403
 * to an access-denied failure and caps the body size while reading. The constructor checks the
 * base URL and token once, so later calls only join relative paths to that base. The snapshot
 * fetch takes a manifest from FetchManifestAsync and checks length and digest after download, and
 * SolveSortInt64 produces the ascending output that SubmitJobSolutionAsync posts.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SanDesktop;

/// Bounded HTTP client for the relay's testnet and observer endpoints.
/// Bearer material is sent only in the Authorization header.
internal sealed class TestnetClient
{
	/// <summary>
	/// Ceiling of 64 MiB (67,108,864 bytes) for a snapshot. It also serves as the HttpClient buffer
	/// limit and as the largest size a manifest may declare.
	/// </summary>
	private const int MaxSnapshotBytes = 64 * 1048576;
	/// <summary>
	/// 512 KiB cap for transaction, job listing and job submission replies. Status and manifest
	/// replies use a smaller inline 64 KiB cap.
	/// </summary>
	private const int MaxApiBytes = 512 * 1024;
	private readonly Uri baseUri;
	private readonly AuthenticationHeaderValue auth;
	/// <summary>
	/// Optional handler source. When it returns null, CreateClient falls back to the default
	/// handler.
	/// </summary>
	private readonly Func<HttpMessageHandler?>? transportFactory;

	public TestnetClient(string baseUrl, string inviteToken, Func<HttpMessageHandler?>? transportFactory = null)
	{
		if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? parsed) ||
			((parsed.Scheme != "https" && (parsed.Scheme != "http" || !parsed.IsLoopback)) || parsed.UserInfo.Length != 0
			|| parsed.Query.Length != 0 || parsed.Fragment.Length != 0))
			throw new ArgumentException("Relay URL must be HTTPS (or loopback HTTP for local tests) without credentials/query.");
		// Uses the same helper that checks the snapshot digest in FetchVerifiedSnapshotAsync.
		if (!LocalObserver.Digest(inviteToken))
			throw new ArgumentException("Invite token must be 64 lowercase hexadecimal characters.");
		baseUri = parsed;
		// Built once here and reused on every request.
		auth = new AuthenticationHeaderValue("Bearer", inviteToken);
		this.transportFactory = transportFactory;
	}

	/// <summary>
	/// Builds a new client and handler for each request, and SendBoundedAsync disposes both
	/// afterwards, so no connection or cookie state carries over between calls.
	/// </summary>
	private HttpClient CreateClient()
	{
		HttpMessageHandler? handler = transportFactory?.Invoke();
		if (handler is null)
		{
			HttpClientHandler h = new();
			// With redirects off, a 3xx reply comes back as-is and fails the success check. With
			// decompression off, the size cap applies to the bytes as sent.
			h.AllowAutoRedirect = false; h.AutomaticDecompression = System.Net.DecompressionMethods.None;
			h.UseCookies = false; h.UseDefaultCredentials = false;
			handler = h;
		}
		return new HttpClient(handler)
		{
			Timeout = TimeSpan.FromSeconds(30),
			MaxResponseContentBufferSize = MaxSnapshotBytes
		};
	}

	private async Task<byte[]> SendBoundedAsync(HttpRequestMessage request, int maxBytes, CancellationToken token)
	{
		// Set on each request rather than as a client default, because every call builds its own
		// client.
		request.Headers.Authorization = auth;
		using HttpClient client = CreateClient();
		using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
		// Checked before the general status test, so denied access surfaces as its own failure
		// code instead of the generic HTTP error.
		if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
			throw new ObserverFailure("INVITE_ACCESS_DENIED");
		if (!response.IsSuccessStatusCode)
		{
			string body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
			throw new InvalidOperationException($"Relay returned HTTP {(int)response.StatusCode}: {body}");
		}
		// A declared Content-Length above the cap fails before any body is read. The loop below
		// still enforces the cap when the header is missing or understates the body.
		if (response.Content.Headers.ContentLength is long length && length > maxBytes) throw new ObserverFailure("INPUT_SIZE");
		using Stream input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
		using MemoryStream ms = new();
		byte[] buffer = new byte[16 * 1024];
		int count;
		while ((count = await input.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
		{
			// Checked before each write. With maxBytes 65536 and 16 KiB reads, a 65,537-byte body
			// throws on the fifth read, so the buffer never exceeds the cap.
			if (ms.Length + count > maxBytes) throw new ObserverFailure("INPUT_SIZE");
			ms.Write(buffer, 0, count);
		}
		// An empty body yields an empty array.
		return ms.ToArray();
	}

	public async Task<TestnetStatus> FetchStatusAsync(CancellationToken token = default)
	{
		using HttpRequestMessage req = new(HttpMethod.Get, new Uri(baseUri, "/testnet/v1/status"));
		using JsonDocument doc = LocalObserver.Parse(await SendBoundedAsync(req, 65536, token).ConfigureAwait(false));
		JsonElement r = doc.RootElement;
		TestnetQuorumStatus? quorum = null;
		// quorum and work_pool are optional. When either is absent or not an object, the record
		// gets null for it.
		if (r.TryGetProperty("quorum", out JsonElement qe) && qe.ValueKind == JsonValueKind.Object)
		{
			// A non-array offline_roles gives an empty list, and null or empty strings inside the
			// array are dropped.
			string[] offline = qe.TryGetProperty("offline_roles", out JsonElement ro) && ro.ValueKind == JsonValueKind.Array
				? ro.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray()
				: Array.Empty<string>();
			// Once quorum is present, status is required and a missing one throws
			// KeyNotFoundException. The two counts default to 0.
			quorum = new TestnetQuorumStatus(
				qe.GetProperty("status").GetString(),
				offline,
				qe.TryGetProperty("pause_count", out JsonElement pc) ? pc.GetInt32() : 0,
				qe.TryGetProperty("resume_count", out JsonElement rc) ? rc.GetInt32() : 0,
				qe.TryGetProperty("updated_utc", out JsonElement uu) && uu.ValueKind == JsonValueKind.String ? uu.GetString() : null);
		}
		TestnetWorkPoolSummary? workPool = null;
		if (r.TryGetProperty("work_pool", out JsonElement wp) && wp.ValueKind == JsonValueKind.Object)
		{
			// Each count defaults to 0. The balance stays a string and defaults to "0" when
			// missing or not a string.
			workPool = new TestnetWorkPoolSummary(
				wp.TryGetProperty("open_jobs", out JsonElement o) ? o.GetInt32() : 0,
				wp.TryGetProperty("settled_jobs", out JsonElement s1) ? s1.GetInt32() : 0,
				wp.TryGetProperty("slashed_jobs", out JsonElement s2) ? s2.GetInt32() : 0,
				wp.TryGetProperty("work_pool_balance_san", out JsonElement b) && b.ValueKind == JsonValueKind.String
					? b.GetString() : "0");
		}
		// Every top-level field except mempool_pending is required. A missing one throws
		// KeyNotFoundException, and a wrong JSON kind makes the getter throw.
		return new TestnetStatus(
			r.GetProperty("chain_id").GetString(),
			r.GetProperty("height").GetUInt64(),
			r.GetProperty("tip_hash").GetString(),
			r.GetProperty("state_root").GetString(),
			r.GetProperty("total_emitted_nanos").GetUInt64(),
			r.GetProperty("total_burned_nanos").GetUInt64(),
			r.GetProperty("circulating_nanos").GetUInt64(),
			r.TryGetProperty("mempool_pending", out JsonElement mp) ? mp.GetInt32() : 0,
			quorum,
			workPool);
	}

	public async Task<TestnetManifest> FetchManifestAsync(CancellationToken token = default)
	{
		using HttpRequestMessage req = new(HttpMethod.Get, new Uri(baseUri, "/observer/v1/manifest"));
		using JsonDocument doc = LocalObserver.Parse(await SendBoundedAsync(req, 65536, token).ConfigureAwait(false));
		JsonElement r = doc.RootElement;
		// Every field is required. snapshot_bytes is read as Int32, so a declared size above
		// int.MaxValue throws FormatException here, before the 64 MiB check runs.
		return new TestnetManifest(
			r.GetProperty("chain_id").GetString(),
			r.GetProperty("genesis_hash").GetString(),
			r.GetProperty("height").GetUInt64(),
			r.GetProperty("tip_hash").GetString(),
			r.GetProperty("state_root").GetString(),
			r.GetProperty("total_emitted_nanos").GetUInt64(),
			r.GetProperty("total_burned_nanos").GetUInt64(),
			r.GetProperty("circulating_nanos").GetUInt64(),
			r.GetProperty("tx_burn_fee_nanos").GetUInt64(),
			r.GetProperty("work_pool_address").GetString(),
			r.GetProperty("snapshot_path").GetString(),
			r.GetProperty("snapshot_sha256").GetString(),
			r.GetProperty("snapshot_bytes").GetInt32());
	}

	/// Fetch the chain's genesis.json.
	public async Task<byte[]> FetchGenesisAsync(CancellationToken token = default)
	{
		using HttpRequestMessage req = new(HttpMethod.Get, new Uri(baseUri, "/testnet/v1/genesis"));
		// Returns raw bytes without parsing, capped at 256 KiB.
		return await SendBoundedAsync(req, 256 * 1024, token).ConfigureAwait(false);
	}

	/// Fetch the canonical snapshot and verify exact length + SHA-256 before use.
	public async Task<byte[]> FetchVerifiedSnapshotAsync(TestnetManifest manifest, CancellationToken token = default)
	{
		// The manifest is validated before any request: the declared size must be 1 byte to 64
		// MiB, and the snapshot path must resolve to the relay's own scheme, host and port.
		Uri target = new(baseUri, manifest.SnapshotPath);
		// An absolute URL in snapshot_path replaces the base entirely, which is why the
		// scheme-and-server comparison is needed. The declared digest must also pass the same
		// check as the invite token.
		if (!LocalObserver.Digest(manifest.SnapshotSha256) || manifest.SnapshotBytes <= 0 || manifest.SnapshotBytes > MaxSnapshotBytes
			|| Uri.Compare(target, baseUri, UriComponents.SchemeAndServer, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) != 0)
			throw new ObserverFailure("MANIFEST_INVALID");
		using HttpRequestMessage req = new(HttpMethod.Get, target);
		// The declared size doubles as the read cap, so a body longer than declared fails with
		// INPUT_SIZE before hashing.
		byte[] bytes = await SendBoundedAsync(req, manifest.SnapshotBytes, token).ConfigureAwait(false);
		// A shorter body gets past the read cap, so its length is compared again here. The hash is
		// formatted as lowercase hex so it can be compared to the declared digest by exact string
		// equality.
		if (bytes.Length != manifest.SnapshotBytes ||
			Convert.ToHexStringLower(SHA256.HashData(bytes)) != manifest.SnapshotSha256) throw new ObserverFailure("SNAPSHOT_DIGEST");
		return bytes;
	}

	/// Submit a prebuilt signed transaction; response is input acceptance only.
	public async Task<string> SubmitTransactionAsync(string signedTxJson, CancellationToken token = default)
	{
		using HttpRequestMessage req = new(HttpMethod.Post, new Uri(baseUri, "/testnet/v1/tx"))
		{
			Content = new StringContent(signedTxJson, Encoding.UTF8, "application/json")
		};
		using JsonDocument doc = LocalObserver.Parse(await SendBoundedAsync(req, MaxApiBytes, token).ConfigureAwait(false));
		// A missing or non-string txid yields the literal "queued".
		return doc.RootElement.TryGetProperty("txid", out JsonElement id) && id.ValueKind == JsonValueKind.String ? id.GetString()! : "queued";
	}

	/// GET the open inverse-shortfall jobs (machine-readable feed).
	public async Task<WorkPoolListing> FetchJobsAsync(CancellationToken token = default)
	{
		using HttpRequestMessage req = new(HttpMethod.Get, new Uri(baseUri, "/testnet/v1/jobs"));
		using JsonDocument doc = LocalObserver.Parse(await SendBoundedAsync(req, MaxApiBytes, token).ConfigureAwait(false));
		JsonElement r = doc.RootElement;
		List<WorkPoolJob> jobs = new();
		// An empty jobs array gives an empty listing. Each input element must be an integer that
		// fits in Int64, or GetInt64 throws.
		foreach (JsonElement j in r.GetProperty("jobs").EnumerateArray())
		{
			long[] input = j.GetProperty("input").EnumerateArray().Select(x => x.GetInt64()).ToArray();
			jobs.Add(new WorkPoolJob(
				j.GetProperty("id").GetString()!,
				j.GetProperty("tier").GetString()!,
				input,
				j.GetProperty("reward_san").GetString()!,
				j.GetProperty("reward_nanos").GetString()!,
				j.GetProperty("collateral_nanos").GetString()!,
				j.GetProperty("status").GetString()!));
		}
		return new WorkPoolListing(
			r.GetProperty("chain_id").GetString()!,
			r.GetProperty("work_pool_address").GetString()!,
			r.GetProperty("work_pool_balance_san").GetString()!,
			r.GetProperty("starter_cap_per_wallet").GetInt32(),
			jobs);
	}

	/// POST the canonical sorted ascending output; returns the settled payout txid.
	public async Task<string> SubmitJobSolutionAsync(
		string jobId, string solverAddress, long[] output, string signatureHex, CancellationToken token = default)
	{
		// The anonymous type's member names become the JSON keys as written, giving
		// {"solver_address":...,"output":[...],"signature":...}.
		string body = JsonSerializer.Serialize(
			new { solver_address = solverAddress, output, signature = signatureHex });
		using HttpRequestMessage req = new(HttpMethod.Post, new Uri(baseUri, "/testnet/v1/jobs/" + jobId + "/submit"))
		{
			Content = new StringContent(body, Encoding.UTF8, "application/json")
		};
		using JsonDocument doc = LocalObserver.Parse(await SendBoundedAsync(req, MaxApiBytes, token).ConfigureAwait(false));
		JsonElement r = doc.RootElement;
		// payout_txid is required, and a missing one throws KeyNotFoundException.
		return r.GetProperty("payout_txid").GetString()!;
	}

	/// Canonical reference solve: ascending deterministic sort of int64.
	public static long[] SolveSortInt64(long[] input)
	{
		// Cloned so the caller's array stays unchanged. For example, [3, -1, 2] returns [-1, 2,
		// 3].
		long[] copy = (long[])input.Clone();
		Array.Sort(copy);
		return copy;
	}
}
