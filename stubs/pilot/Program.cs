// Stand-in for the pilot's servers: the testnet relay (plain HTTP on loopback) and the observer publisher
// (HTTPS), both over one chain whose state (genesis, producer key, records, jobs) lives in the --state folder.
// Usage: PILOT_INVITE=<64 hex> dotnet pilot.dll --state DIR [--relay-port N] [--cert PEM --key PEM [--publisher-port N]]
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using SanStubs;

var opt = Enumerable.Range(0, args.Length / 2).ToDictionary(i => args[2 * i].TrimStart('-'), i => args[2 * i + 1]);
var invite = Environment.GetEnvironmentVariable("PILOT_INVITE");
if (!Chain.IsKey(invite) || !opt.ContainsKey("state")) { Console.Error.WriteLine("pilot: needs PILOT_INVITE (64 lowercase hex) and --state DIR"); return 2; }
var node = Node.Open(opt["state"]);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, int.Parse(opt.GetValueOrDefault("relay-port", "0")));
    if (opt.TryGetValue("cert", out var cert))
        k.Listen(IPAddress.Loopback, int.Parse(opt.GetValueOrDefault("publisher-port", "443")), l => l.UseHttps(X509Certificate2.CreateFromPemFile(cert, opt["key"])));
});
var app = builder.Build();
// Both listeners want the invite code; the HTTPS one (publisher) serves only the observer paths.
app.Use((ctx, next) =>
{
    if (ctx.Request.Headers.Authorization != "Bearer " + invite) ctx.Response.StatusCode = 401;
    else if (ctx.Request.IsHttps && !ctx.Request.Path.StartsWithSegments("/observer/v1")) ctx.Response.StatusCode = 404;
    else return next();
    return Task.CompletedTask;
});
app.MapGet("/testnet/v1/status", node.Status);
app.MapGet("/testnet/v1/genesis", () => Results.Bytes(node.GenesisBytes, "application/json"));
app.MapGet("/observer/v1/manifest", (HttpRequest r) => node.Manifest(r.IsHttps));
app.MapGet("/observer/v1/snapshots/{sha}.json", (string sha) => node.Snapshot(sha) is { } bytes ? Results.Bytes(bytes, "application/json") : Results.NotFound());
app.MapPost("/testnet/v1/tx", (Tx tx) => node.Submit(tx));
app.MapGet("/testnet/v1/jobs", node.Jobs);
app.MapPost("/testnet/v1/jobs/{id}/submit", (string id, Solution s) => node.Settle(id, s));
await app.StartAsync();
foreach (var url in app.Urls) Console.WriteLine((url.StartsWith("https") ? "publisher " : "relay ") + url);
await app.WaitForShutdownAsync();
return 0;

sealed record Job(string Id, string Tier, long[] Input, ulong RewardNanos, string Status, string? Solver = null);
sealed record Solution(string SolverAddress, long[] Output, string Signature);

sealed class Node
{
    const ulong Supply = 1_000_000 * Chain.Nano, Fee = Chain.Nano / 1000, Reward = 10 * Chain.Nano;
    const int StarterCap = 5, OpenJobs = 3, JobSize = 16;
    public readonly byte[] GenesisBytes;
    readonly string dir; readonly byte[] producer; readonly Genesis genesis; readonly Ledger ledger; readonly List<Job> jobs;
    // Every published snapshot stays fetchable, so a manifest read just before a new record still resolves.
    readonly Dictionary<string, byte[]> published = [];
    (string Sha, byte[] Bytes, DateTimeOffset At) current;

    /// A folder without genesis.json starts a new chain: fresh producer and work-pool keys, the whole supply in the pool.
    public static Node Open(string dir)
    {
        Directory.CreateDirectory(dir);
        if (!File.Exists(Path.Combine(dir, "genesis.json")))
        {
            var seed = Chain.NewSeed(); var pool = Chain.PublicKey(Chain.NewSeed());
            File.WriteAllText(Path.Combine(dir, "producer.key"), Chain.Hex(seed));
            File.WriteAllText(Path.Combine(dir, "records.jsonl"), "");
            File.WriteAllText(Path.Combine(dir, "jobs.json"), Chain.Ser(Enumerable.Range(0, OpenJobs).Select(_ => NewJob()).ToList()));
            // Written last and moved into place: genesis.json marks a complete folder (run.sh waits for it).
            File.WriteAllText(Path.Combine(dir, "genesis.tmp"), Chain.Ser(new Genesis("san-devnet-1", 1, Chain.PublicKey(seed), pool, Fee, [new(pool, Supply)], DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))));
            File.Move(Path.Combine(dir, "genesis.tmp"), Path.Combine(dir, "genesis.json"));
        }
        return new Node(dir);
    }
    Node(string dir)
    {
        this.dir = dir;
        producer = Chain.Unhex(File.ReadAllText(Path.Combine(dir, "producer.key")).Trim(), 32);
        GenesisBytes = File.ReadAllBytes(Path.Combine(dir, "genesis.json")); genesis = Chain.De<Genesis>(GenesisBytes);
        ledger = Ledger.Start(GenesisBytes);
        foreach (var line in File.ReadLines(Path.Combine(dir, "records.jsonl")).Where(l => l.Length > 0)) ledger.Apply(Chain.De<Rec>(line), genesis.Producer);
        jobs = Chain.De<List<Job>>(File.ReadAllBytes(Path.Combine(dir, "jobs.json")));
        Publish();
    }
    static Job NewJob() => new(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)), "starter",
        Enumerable.Range(0, JobSize).Select(_ => Random.Shared.NextInt64(long.MinValue, long.MaxValue)).ToArray(), Reward, "open");
    void Publish()
    {
        var bytes = Encoding.UTF8.GetBytes(ledger.Snapshot());
        current = (Chain.Hex(Chain.Sha256(bytes)), bytes, DateTimeOffset.UtcNow);
        published[current.Sha] = bytes;
    }
    ulong Pool => ledger.Of(genesis.WorkPoolAddress).Balance;
    int Count(string status) => jobs.Count(j => j.Status == status);
    static IResult Refuse(string why, int status = 400) => Results.Json(new { error = why }, statusCode: status);

    public IResult Status() { lock (this) return Results.Json(new
    {
        chain_id = genesis.ChainId, height = ledger.Height, tip_hash = ledger.Tip, state_root = ledger.Root,
        total_emitted_nanos = ledger.Emitted, total_burned_nanos = ledger.Burned, circulating_nanos = ledger.Emitted - ledger.Burned,
        // One producer, and it is this process: the quorum is online whenever the relay answers.
        quorum = new { status = "online", offline_roles = Array.Empty<string>(), updated_utc = current.At.ToString("O") },
        work_pool = new { open_jobs = Count("open"), settled_jobs = Count("settled"), slashed_jobs = Count("slashed"), work_pool_balance_san = Chain.San(Pool) },
    }); }

    /// The relay's manifest (TestnetClient shape) or the publisher's (LocalObserver's 13 members), for the same snapshot.
    public IResult Manifest(bool publisher) { lock (this) return Results.Json(publisher
        ? new
        {
            protocol_version = "1.0", network_id = genesis.ChainId, genesis_hash = ledger.Checkpoint.GenesisHash, checkpoint_digest = ledger.CheckpointDigest, epoch = genesis.Epoch,
            validator_set_hash = ledger.Checkpoint.ValidatorSetHash, tip_height = ledger.Height, tip_hash = ledger.Tip, state_root = ledger.Root,
            snapshot_sha256 = current.Sha, snapshot_bytes = current.Bytes.Length, snapshot_path = $"/observer/v1/snapshots/{current.Sha}.json", published_at = current.At.ToString("O"),
        }
        : (object)new
        {
            chain_id = genesis.ChainId, genesis_hash = ledger.Checkpoint.GenesisHash, height = ledger.Height, tip_hash = ledger.Tip, state_root = ledger.Root,
            total_emitted_nanos = ledger.Emitted, total_burned_nanos = ledger.Burned, circulating_nanos = ledger.Emitted - ledger.Burned, tx_burn_fee_nanos = genesis.TxBurnFeeNanos,
            work_pool_address = genesis.WorkPoolAddress, snapshot_path = $"/observer/v1/snapshots/{current.Sha}.json", snapshot_sha256 = current.Sha, snapshot_bytes = current.Bytes.Length,
        }); }
    public byte[]? Snapshot(string sha) { lock (this) return published.GetValueOrDefault(sha); }

    public IResult Jobs() { lock (this) return Results.Json(new
    {
        chain_id = genesis.ChainId, work_pool_address = genesis.WorkPoolAddress, work_pool_balance_san = Chain.San(Pool), starter_cap_per_wallet = StarterCap,
        jobs = jobs.Where(j => j.Status == "open").Select(j => new { id = j.Id, tier = j.Tier, input = j.Input, reward_san = Chain.San(j.RewardNanos), reward_nanos = j.RewardNanos.ToString(CultureInfo.InvariantCulture), collateral_nanos = "0", status = j.Status }),
    }); }

    /// Signature, nonce and balance are checked by the ledger as it applies the record; chain and fee here.
    public IResult Submit(Tx tx)
    {
        lock (this)
        {
            if (tx.ChainId != genesis.ChainId || tx.FeeNanos != genesis.TxBurnFeeNanos) return Refuse($"wrong chain or fee (this chain: {genesis.ChainId}, fee {genesis.TxBurnFeeNanos} nanos)");
            return Commit(() => ledger.Seal("transfer", tx.Txid, tx.From, tx.To, tx.AmountNanos, tx.FeeNanos, tx.Nonce, tx.Signature, producer), r => new { txid = r.Txid });
        }
    }
    public IResult Settle(string id, Solution s)
    {
        lock (this)
        {
            var i = jobs.FindIndex(j => j.Id == id && j.Status == "open");
            if (i < 0) return Refuse("no open job with this id", 404);
            var job = jobs[i];
            if (s.Output is null || !s.Output.SequenceEqual(job.Input.OrderBy(x => x))) return Refuse("output is not the input sorted ascending");
            if (!Chain.IsKey(s.SolverAddress) || !Chain.Verify(s.SolverAddress, s.Signature, Chain.JobMessage(id, string.Join(",", s.Output.Select(x => x.ToString(CultureInfo.InvariantCulture))))))
                return Refuse("solver signature invalid");
            if (jobs.Count(j => j.Solver == s.SolverAddress) >= StarterCap) return Refuse("starter cap reached for this wallet", 409);
            var txid = Chain.HexSha($"san-payout|{genesis.ChainId}|{id}|{s.SolverAddress}|{job.RewardNanos}");
            return Commit(() => ledger.Seal("job_payout", txid, genesis.WorkPoolAddress, s.SolverAddress, job.RewardNanos, 0, 0, "", producer), r =>
            {
                jobs[i] = job with { Status = "settled", Solver = s.SolverAddress };
                jobs.Add(NewJob());
                File.WriteAllText(Path.Combine(dir, "jobs.json"), Chain.Ser(jobs));
                return new { payout_txid = r.Txid };
            });
        }
    }
    /// Seals a record (refused ones leave the ledger untouched), stores it and publishes the grown snapshot.
    IResult Commit(Func<Rec> seal, Func<Rec, object> reply)
    {
        Rec r;
        try { r = seal(); } catch (InvalidDataException e) { return Refuse(e.Message, 409); }
        File.AppendAllText(Path.Combine(dir, "records.jsonl"), Chain.Ser(r) + "\n");
        var body = reply(r);
        Publish();
        return Results.Json(body);
    }
}
