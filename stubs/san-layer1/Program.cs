// Stand-in for san-layer1, the chain's node/wallet tool: the wallet commands WalletVault runs, the
// observer verifier LocalObserver runs, and `node observer bundle`, which writes an operator bundle for a local run.
using System.Globalization;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using SanStubs;

try
{
    Console.Out.Write(Tool.Run(args) + "\n");
    return 0;
}
catch (Exception e)
{
    // Every refusal (bad argument, missing file, wrong passphrase, failed verification) ends here.
    Console.Error.WriteLine("san-layer1: " + e.Message);
    return 1;
}

/// Keystore file: the Ed25519 seed under AES-256-GCM with a PBKDF2-SHA256 key; the address is the AAD, so it can't be swapped.
sealed record Keystore(int Version, string Network, string Address, int Iterations, string Salt, string Iv, string Ciphertext);

static class Tool
{
    public static string Run(string[] a) => (a.Length >= 2 ? a[0] + " " + a[1] + (a[0] == "node" && a.Length >= 3 ? " " + a[2] : "") : "") switch
    {
        "wallet create" => Create(Flags(a, 2, "keystore", "network"), Chain.NewSeed(), false),
        "wallet restore" => Create(Flags(a, 2, "keystore", "network"), Chain.Unhex(Line("recovery backup").Trim(), 32), true),
        "wallet address" => Address(Flags(a, 2, "keystore")),
        "wallet sign-tx" => SignTx(Flags(a, 2, "keystore", "genesis", "to", "amount", "nonce", "out")),
        "wallet sign-job" => SignJob(Flags(a, 2, "keystore", "job-id", "output")),
        "wallet balance" => Balance(Flags(a, 2, "store", "genesis", "address", "limit")),
        "node observer verify" => Verify(Flags(a, 3, "store", "set", "pin", "producer")),
        "node observer bundle" => Bundle(Flags(a, 3, "genesis", "manifest-url", "out")),
        _ => throw new ArgumentException("usage: san-layer1 wallet create|restore|address|sign-tx|sign-job|balance | node observer verify|bundle [--flag value]..."),
    };

    /// Every listed flag is required exactly once; anything else is a bad argument.
    static Dictionary<string, string> Flags(string[] a, int skip, params string[] names)
    {
        var flags = new Dictionary<string, string>();
        for (var i = skip; i < a.Length; i += 2)
        {
            var name = a[i].StartsWith("--", StringComparison.Ordinal) ? a[i].Substring(2) : "";
            if (!names.Contains(name) || i + 1 >= a.Length || flags.ContainsKey(name)) throw new ArgumentException($"bad argument '{a[i]}'");
            flags[name] = a[i + 1];
        }
        return names.FirstOrDefault(n => !flags.ContainsKey(n)) is { } missing ? throw new ArgumentException($"missing --{missing}") : flags;
    }
    static string Line(string what) => Console.In.ReadLine() ?? throw new ArgumentException($"expected the {what} on standard input");

    static string Create(Dictionary<string, string> f, byte[] seed, bool restore)
    {
        var passphrase = Line("passphrase");
        byte[] salt = Chain.NewSeed(), iv = Chain.NewSeed().Take(12).ToArray();
        var (network, address) = (f["network"], Chain.PublicKey(seed));
        var store = new Keystore(1, network, address, 100_000, Chain.Hex(salt), Chain.Hex(iv), Chain.Hex(Gcm(true, Kek(passphrase, salt, 100_000), iv, address, seed)));
        using (var file = new FileStream(f["keystore"], FileMode.CreateNew)) file.Write(Encoding.UTF8.GetBytes(Chain.Ser(store)));
        return restore ? Chain.Ser(new { address }) : Chain.Ser(new { network, address, recovery_backup = Chain.Hex(seed) });
    }
    static string Address(Dictionary<string, string> f) { var k = Load(f["keystore"]); return Chain.Ser(new { network = k.Network, address = k.Address }); }
    static Keystore Load(string path) => Chain.De<Keystore>(File.ReadAllBytes(path));
    static byte[] Unlock(string path)
    {
        var k = Load(path); var passphrase = Line("passphrase");
        byte[] seed;
        try { seed = Gcm(false, Kek(passphrase, Chain.Unhex(k.Salt, 32), k.Iterations), Chain.Unhex(k.Iv, 12), k.Address, Chain.Unhex(k.Ciphertext, 48)); }
        catch (InvalidCipherTextException) { throw new UnauthorizedAccessException("wrong passphrase for this keystore"); }
        return Chain.PublicKey(seed) == k.Address ? seed : throw new InvalidDataException("keystore address does not match its key");
    }
    static byte[] Kek(string passphrase, byte[] salt, int iterations)
    {
        var kdf = new Pkcs5S2ParametersGenerator(new Sha256Digest());
        kdf.Init(Encoding.UTF8.GetBytes(passphrase), salt, iterations);
        return ((KeyParameter)kdf.GenerateDerivedMacParameters(256)).GetKey();
    }
    static byte[] Gcm(bool encrypt, byte[] key, byte[] iv, string address, byte[] input)
    {
        var gcm = new GcmBlockCipher(AesUtilities.CreateEngine());
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(key), 128, iv, Encoding.UTF8.GetBytes(address)));
        var output = new byte[gcm.GetOutputSize(input.Length)];
        gcm.DoFinal(output, gcm.ProcessBytes(input, 0, input.Length, output, 0));
        return output;
    }

    static string SignTx(Dictionary<string, string> f)
    {
        var g = Chain.De<Genesis>(File.ReadAllBytes(f["genesis"]));
        var (to, amount, nonce) = (Chain.IsKey(f["to"]) ? f["to"] : throw new ArgumentException("--to must be a 64-hex address"), Chain.Nanos(f["amount"]), ulong.Parse(f["nonce"], NumberStyles.None, CultureInfo.InvariantCulture));
        var seed = Unlock(f["keystore"]); var from = Chain.PublicKey(seed);
        var m = Chain.TxMessage(g.ChainId, from, to, amount, g.TxBurnFeeNanos, nonce);
        var tx = new Tx(g.ChainId, from, to, amount, g.TxBurnFeeNanos, nonce, Chain.Hex(m), Chain.Sign(seed, m));
        File.WriteAllText(f["out"], Chain.Ser(tx));
        return Chain.Ser(new { txid = tx.Txid, chain_id = tx.ChainId, from, to, amount_nanos = amount, amount_san = Chain.San(amount), fee_nanos = tx.FeeNanos, fee_san = Chain.San(tx.FeeNanos), nonce });
    }
    static string SignJob(Dictionary<string, string> f)
    {
        // Re-joined from parsed values so the signed text is exactly what the relay rebuilds from the posted array.
        var output = string.Join(",", f["output"].Split(',').Select(x => long.Parse(x, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)));
        var seed = Unlock(f["keystore"]);
        return Chain.Ser(new { solver_address = Chain.PublicKey(seed), signature = Chain.Sign(seed, Chain.JobMessage(f["job-id"], output)) });
    }

    static string Balance(Dictionary<string, string> f)
    {
        var genesis = File.ReadAllBytes(f["genesis"]);
        var (address, limit) = (Chain.IsKey(f["address"]) ? f["address"] : throw new ArgumentException("--address must be a 64-hex address"), int.Parse(f["limit"], NumberStyles.None, CultureInfo.InvariantCulture));
        var l = Ledger.Replay(File.ReadAllBytes(f["store"]), Chain.De<Genesis>(genesis).Producer);
        if (l.CheckpointDigest != Ledger.Start(genesis).CheckpointDigest) throw new InvalidDataException("snapshot does not start from this genesis");
        var (balance, nonce) = l.Of(address);
        var history = l.Records.Where(r => r.From == address || r.To == address).Reverse().Take(limit).Select(r =>
        {
            var direction = r.From == r.To ? "self" : r.From == address ? "out" : "in";
            return new { height = r.Height, kind = r.Kind, direction, txid = r.Txid, counterparty = direction == "in" ? r.From : r.To, amount_nanos = r.AmountNanos, fee_nanos = direction == "in" ? 0 : r.FeeNanos };
        });
        return Chain.Ser(new
        {
            chain_id = l.Checkpoint.ChainId, height = l.Height, tip_hash = l.Tip, state_root = l.Root, total_emitted_nanos = l.Emitted, total_burned_nanos = l.Burned, circulating_nanos = l.Emitted - l.Burned,
            account = new { address, balance_nanos = balance, balance_san = Chain.San(balance), nonce, history },
        });
    }

    static string Verify(Dictionary<string, string> f)
    {
        using var set = JsonDocument.Parse(File.ReadAllBytes(f["set"]));
        var s = set.RootElement; var producer = f["producer"];
        var validators = s.GetProperty("validators").EnumerateArray().Select(v => v.GetString() ?? "").ToArray();
        if (!validators.Contains(producer)) throw new InvalidDataException("producer is not in the validator set");
        var l = Ledger.Replay(File.ReadAllBytes(f["store"]), producer);
        var cp = l.Checkpoint;
        if (l.CheckpointDigest != File.ReadAllText(f["pin"]).Trim()) throw new InvalidDataException("checkpoint does not match the pin");
        if (cp.ChainId != s.GetProperty("chain_id").GetString() || cp.GenesisHash != s.GetProperty("genesis_hash").GetString() || cp.Epoch != s.GetProperty("epoch").GetUInt64() || cp.ValidatorSetHash != Chain.SetHash(validators))
            throw new InvalidDataException("checkpoint does not match the validator set");
        return Chain.Ser(new
        {
            status = "verified", simulation_only = true, network_id = cp.ChainId, checkpoint_digest = l.CheckpointDigest, epoch = cp.Epoch, validator_set_hash = cp.ValidatorSetHash,
            validators = validators.Length, certified_records = l.Records.Count, height = l.Height, tip_hash = l.Tip, state_root = l.Root,
        });
    }

    /// Copies this verifier (exe, config, dlls) into --out and writes set.json and observer-bundle.json pinning it, the set and the checkpoint.
    static string Bundle(Dictionary<string, string> f)
    {
        var genesis = File.ReadAllBytes(f["genesis"]); var g = Chain.De<Genesis>(genesis); var cp = Ledger.Start(genesis);
        var dir = Directory.CreateDirectory(f["out"]).FullName;
        foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(p => p.EndsWith(".dll") || p.EndsWith(".exe") || p.EndsWith(".exe.config")))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
        var set = Encoding.UTF8.GetBytes(Chain.Ser(new { chain_id = g.ChainId, genesis_hash = cp.Checkpoint.GenesisHash, epoch = g.Epoch, validators = new[] { g.Producer } }));
        File.WriteAllBytes(Path.Combine(dir, "set.json"), set);
        // PascalCase members, exactly ObserverBundle's (LocalObserver refuses unknown ones).
        var bundle = JsonSerializer.Serialize(new
        {
            Version = 1, SimulationOnly = true, VerifierSha256 = Chain.Hex(Chain.Sha256(File.ReadAllBytes(Path.Combine(dir, "san-layer1.exe")))), SetSha256 = Chain.Hex(Chain.Sha256(set)),
            CheckpointDigest = cp.CheckpointDigest, g.Producer, cp.Checkpoint.GenesisHash, cp.Checkpoint.ValidatorSetHash, g.Epoch, ManifestUrl = f["manifest-url"],
        }, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(Path.Combine(dir, "observer-bundle.json"), bundle);
        return bundle;
    }
}
