/*
 * Keeps the app's preferences in one JSON file, and checks them on every load and save.
 * DesktopController owns the Preferences loaded at construction. Its Select and Upsert methods
 * change the selected wallet, network and node, and save after each change. Each change of context
 * bumps a revision counter, so an async configuration check whose context has moved on drops its
 * result. The adapter here never contacts anything; it only validates the profile. The static
 * helpers load optional bundled files and return empty or null when a load fails.
 */
using System.Diagnostics;
using System.Drawing;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SanDesktop;

/// <summary>
/// Reads and writes preferences.json in a directory made absolute at construction. Warning is set
/// when Load fell back to defaults, and Save reads it to decide whether to keep a copy of the
/// unreadable file first.
/// </summary>
internal sealed class PreferenceStore
{
    /// <summary>
    /// With Disallow, any JSON property that does not map onto Preferences fails deserialization,
    /// so a file with an unknown field goes down Load's fallback path.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
        { WriteIndented = true, MaxDepth = 16, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    public PreferenceStore(string directory) => DirectoryPath = Path.GetFullPath(directory);
    public string DirectoryPath { get; }
    private string FilePath => Path.Combine(DirectoryPath, "preferences.json");
    public string? Warning { get; private set; }

    public Preferences Load()
    {
        // A missing file is the first-run case: defaults are returned and Warning stays null, so
        // the next Save makes no backup copy.
        if (!File.Exists(FilePath)) return new Preferences();
        try
        {
            // Files larger than 262144 bytes (256 KiB) are rejected before reading, and the throw
            // lands in the same catch as parse and validation failures.
            if (new FileInfo(FilePath).Length > 262144) throw new InvalidDataException();
            var prefs = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FilePath), Options) ?? throw new InvalidDataException();
            Validate(prefs);
            return prefs;
        }
        catch
        {
            // Oversize, malformed JSON, a null result and a failed Validate all end here with
            // defaults, and the file on disk is left as it was.
            Warning = "Saved preferences could not be read. Safe defaults are active; the previous file will be preserved when you next save.";
            return new Preferences();
        }
    }

    public void Save(Preferences prefs)
    {
        // Validating first means an invalid object throws before any backup or temporary file is
        // created.
        Validate(prefs);
        Directory.CreateDirectory(DirectoryPath);
        if (Warning is not null && File.Exists(FilePath))
        {
            // Preserve unreadable user data before replacing it with a defaulted profile.
            var unreadable = Path.Combine(DirectoryPath, "preferences-unreadable-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".json");
            // With overwrite false, a name clash throws instead of replacing an earlier backup. A
            // throw here stops Save before writing, so Warning stays set.
            File.Copy(FilePath, unreadable, false);
        }
        // The data is written to a fresh temporary name beside the target, flushed through to
        // disk, then moved over preferences.json. The old file is therefore replaced only after a
        // complete copy exists. CreateNew fails if the name already exists.
        var temp = FilePath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { JsonSerializer.Serialize(stream, prefs, Options); stream.Flush(true); }
            File.Move(temp, FilePath, true);
            // Warning is cleared only after the move succeeds, so later saves make no further
            // backup copies.
            Warning = null;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Rejects the whole object unless Schema is exactly 1, each list is present with at most 50
    /// entries, and each entry passes its InputRules check. RefreshSeconds must lie in 15..3600
    /// inclusive and TimeoutSeconds in 2..60, so 14 or 3601 fails.
    /// </summary>
    private static void Validate(Preferences prefs)
    {
        if (prefs.Schema != 1 || prefs.Wallets is null || prefs.Networks is null || prefs.Nodes is null ||
            prefs.Wallets.Count > 50 || prefs.Networks.Count > 50 || prefs.Nodes.Count > 50 ||
            prefs.RefreshSeconds is < 15 or > 3600 || prefs.TimeoutSeconds is < 2 or > 60 ||
            prefs.Wallets.Any(x => InputRules.WalletError(x.Name, x.Address, x.Network) != null) ||
            prefs.Networks.Any(x => InputRules.NetworkError(x) != null) || prefs.Nodes.Any(x => InputRules.NodeError(x) != null))
            throw new InvalidDataException();
        // Ids from all three lists are pooled, so a wallet and a node sharing an id also fail.
        // Each id must be 32 hex digits in Guid "N" form.
        var ids = prefs.Wallets.Select(x => x.Id).Concat(prefs.Networks.Select(x => x.Id)).Concat(prefs.Nodes.Select(x => x.Id)).ToList();
        if (ids.Any(x => !Guid.TryParseExact(x, "N", out _)) || ids.Distinct().Count() != ids.Count) throw new InvalidDataException();
        // A null selected id means nothing is selected; a non-null one must name an entry of its
        // own list.
        if (prefs.WalletId is not null && prefs.Wallets.All(x => x.Id != prefs.WalletId) ||
            prefs.NetworkId is not null && prefs.Networks.All(x => x.Id != prefs.NetworkId) ||
            prefs.NodeId is not null && prefs.Nodes.All(x => x.Id != prefs.NodeId) ||
            !InputRules.TestnetRelayUrlValid(prefs.TestnetRelayUrl) || !InputRules.SafeKeystoreFilename(prefs.ActiveKeystoreName))
            throw new InvalidDataException();
    }
}

/// <summary>
/// Never reaches an endpoint. A profile that passes NetworkError yields Unavailable with the
/// observer reason, and any other profile yields Failed with the validation message.
/// </summary>
internal sealed class UnavailableObserverAdapter : IConnectionAdapter
{
    public async Task<(ConnectionState, string)> CheckAsync(NetworkProfile profile, CancellationToken token)
    {
        // Yielding makes the call return to its caller before the cancellation check and
        // validation run.
        await Task.Yield();
        token.ThrowIfCancellationRequested();
        var error = InputRules.NetworkError(profile);
        return error == null
            ? (ConnectionState.Unavailable, Capabilities.ObserverReason)
            : (ConnectionState.Failed, error);
    }
}

/// <summary>
/// Holds the selection context and the session state shown to the user. Wallet, Network and Node
/// look up the selected id on every access, so they follow edits to Prefs.
/// </summary>
internal sealed class DesktopController
{
    public const string DemoAddress = "d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a";
    public const string DemoPeer = "3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c";
    private readonly IConnectionAdapter adapter;
    /// <summary>
    /// Incremented by every ResetContext and every check start. An in-flight check compares it with
    /// the value it captured to tell whether its result is still wanted.
    /// </summary>
    private long contextRevision;

    public DesktopController(PreferenceStore store, LocalObserver observer, IConnectionAdapter adapter) =>
        (Store, Observer, this.adapter, Prefs) = (store, observer, adapter, store.Load());

    public PreferenceStore Store { get; }
    public LocalObserver Observer { get; }
    public Preferences Prefs { get; }
    public bool Demo { get; private set; }
    public ConnectionState State { get; private set; } = ConnectionState.Disconnected;
    public LedgerView? Ledger { get; private set; }
    public string? LastNotice { get; private set; }
    public bool LastNoticeIsError { get; private set; }
    public string? LastCheckCode { get; private set; }
    public List<string> Activity { get; } = [];
    public WatchAccount? Wallet => Prefs.Wallets.FirstOrDefault(x => x.Id == Prefs.WalletId);
    public NetworkProfile? Network => Prefs.Networks.FirstOrDefault(x => x.Id == Prefs.NetworkId);
    public NodeProfile? Node => Prefs.Nodes.FirstOrDefault(x => x.Id == Prefs.NodeId);
    public void Save() => Store.Save(Prefs);
    /// <summary>
    /// Activity holds the newest notice first. Inserting a thirteenth entry removes index 12, the
    /// oldest, so at most 12 remain.
    /// </summary>
    public void Notice(string message, bool error = false)
    {
        LastNotice = message; LastNoticeIsError = error;
        Activity.Insert(0, message);
        if (Activity.Count > 12) Activity.RemoveAt(12);
    }

    /// <summary>
    /// Resetting before installing the demo ledger means closing the demo clears it too. The demo
    /// neither changes Prefs nor saves.
    /// </summary>
    public void SetDemo(bool enabled)
    { Demo = enabled; ResetContext(); if (enabled) Ledger = new LedgerView("DEMO", DemoAddress, 123_456_789_012UL, 42, new DateTimeOffset(2026, 11, 1, 12, 0, 0, TimeSpan.Zero), "Demo"); Notice(enabled ? "Demo selected. All balances, history and node values are fictional and separate from saved accounts." : "Demo closed. Saved account context restored; balances remain unavailable."); }
    /// <summary>
    /// An unknown non-null id throws before anything changes, and null clears the selection. Each
    /// Select resets context and then saves, so a Save exception surfaces after the in-memory
    /// selection has already changed.
    /// </summary>
    public void SelectWallet(string? id) { if (id is not null && !Prefs.Wallets.Any(x => x.Id == id)) throw new ArgumentException(); Prefs.WalletId = id; ResetContext(); Save(); }
    public void SelectNetwork(string? id) { if (id is not null && !Prefs.Networks.Any(x => x.Id == id)) throw new ArgumentException(); Prefs.NetworkId = id; ResetContext(); Save(); }
    public void SelectNode(string? id) { if (id is not null && !Prefs.Nodes.Any(x => x.Id == id)) throw new ArgumentException(); Prefs.NodeId = id; ResetContext(); Save(); }
    private void ResetContext() { contextRevision++; Ledger = null; State = ConnectionState.Disconnected; LastCheckCode = null; }

    public void AddWallet(WatchAccount item)
    {
        var error = InputRules.WalletError(item.Name, item.Address, item.Network);
        if (error != null) throw new ArgumentException(error);
        // A duplicate means the same address on the same network; the same address on another
        // network is accepted. Validation runs before the duplicate check, and the cap of 50 is
        // checked last.
        if (Prefs.Wallets.Any(x => x.Address == item.Address && x.Network == item.Network))
            throw new ArgumentException("This address is already configured for this network.");
        if (Prefs.Wallets.Count >= 50) throw new ArgumentException("The preview supports up to 50 watch-only profiles.");
        Prefs.Wallets.Add(item); SelectWallet(item.Id); Notice("Watch-only configuration saved locally. Ownership and balance are not verified.");
    }
    /// <summary>
    /// Removes the selected wallet, then selects the first one left, or null when the list is
    /// empty.
    /// </summary>
    public void RemoveWallet() { Prefs.Wallets.RemoveAll(x => x.Id == Prefs.WalletId); SelectWallet(Prefs.Wallets.FirstOrDefault()?.Id); Notice("Local watch-only configuration removed. No funds or keys were changed."); }
    public void UpsertNetwork(NetworkProfile item)
    {
        var error = InputRules.NetworkError(item);
        if (error != null) throw new ArgumentException(error);
        // The cap applies only to ids not yet present, so editing an existing profile still works
        // at 50. An edit removes the old entry and appends the new one, which moves the profile to
        // the end of the list.
        if (Prefs.Networks.Count >= 50 && Prefs.Networks.All(x => x.Id != item.Id)) throw new ArgumentException("The preview supports up to 50 network profiles.");
        Prefs.Networks.RemoveAll(x => x.Id == item.Id); Prefs.Networks.Add(item); SelectNetwork(item.Id); Notice("Network profile saved locally. No endpoint was contacted.");
    }

    public void UpsertNode(NodeProfile item)
    {
        var error = InputRules.NodeError(item);
        if (error != null) throw new ArgumentException(error);
        if (Prefs.Nodes.Count >= 50 && Prefs.Nodes.All(x => x.Id != item.Id))
            throw new ArgumentException("The preview supports up to 50 node profiles.");
        Prefs.Nodes.RemoveAll(x => x.Id == item.Id);
        Prefs.Nodes.Add(item); SelectNode(item.Id);
        Notice("Node profile saved locally. No device action was performed.");
    }

    /// <summary>
    /// Neither demo mode nor a missing network selection reaches the adapter; each only posts a
    /// notice.
    /// </summary>
    public async Task CheckConfigurationAsync(CancellationToken token)
    {
        if (Demo) { Notice("Demo is fictional. No configuration or network check was performed."); return; }
        var selected = Network;
        if (selected is null) { Notice("Add and select a network profile first."); return; }
        // Captures this check's revision. Any selection change, demo toggle, disconnect or newer
        // check bumps the counter and makes this result stale.
        var revision = ++contextRevision;
        Ledger = null;
        State = ConnectionState.Connecting;
        try
        {
            var (final, message) = await adapter.CheckAsync(selected, token);
            // The result is dropped if the context changed, the selected network changed, or demo
            // was turned on during the await.
            if (contextRevision != revision || Network?.Id != selected.Id || Demo) return;
            // Verified is shown as Connected, and every state except Unavailable records the code
            // CONFIGURATION_CHECK_ONLY.
            State = final == ConnectionState.Verified ? ConnectionState.Connected : final;
            LastCheckCode = State == ConnectionState.Unavailable ? "OBSERVER_ADAPTER_UNAVAILABLE" : "CONFIGURATION_CHECK_ONLY";
            Ledger = null;
            Notice(message);
        }
        catch (OperationCanceledException) { if (contextRevision == revision && Network?.Id == selected.Id) { State = ConnectionState.Disconnected; Notice("Configuration check cancelled."); } }
        catch { if (contextRevision == revision) { State = ConnectionState.Failed; LastCheckCode = "ADAPTER_FAILURE"; Ledger = null; Notice("The configuration check failed. Diagnostics contain a bounded error code only.", true); } }
    }

    public void Disconnect() { ResetContext(); Notice("Disconnected. Any previous values have been cleared."); }
    /// <summary>
    /// A view is accepted only outside demo, with a wallet and network selected, and only when its
    /// account and network match them. Otherwise the ledger is cleared and WrongNetwork is
    /// reported.
    /// </summary>
    internal void AcceptFixture(LedgerView view)
    {
        if (Demo || Wallet is null || Network is null || view.Account != Wallet.Address || view.Network != Network.Network)
        { Ledger = null; State = ConnectionState.WrongNetwork; return; }
        Ledger = view; State = ConnectionState.Verified;
    }
    internal void RefreshFailed()
    {
        // An expired view is not current, but it is still retained as last-known.
        // Never upgrade it solely because a manual refresh attempt failed.
        if (Ledger is not null) Ledger = Ledger with { Status = "Stale" };
        // With no last-known view a failed refresh reads Failed; with one it reads Stale.
        State = Ledger is null ? ConnectionState.Failed : ConnectionState.Stale;
    }

    /// <summary>
    /// HideBalances takes precedence over everything, including demo mode.
    /// </summary>
    public string BalanceText => Prefs.HideBalances ? "Hidden" : Ledger is null ? "Unavailable" : InputRules.FormatAmount(Ledger.Nanos) + " SAN";
    /// <summary>
    /// Precedence: demo first, then a missing ledger, then a Stale status; anything else reads
    /// Verified.
    /// </summary>
    public string BalanceStatus => Demo ? "Demo · fictional" : Ledger is null ? "Awaiting verified balance adapter" : Ledger.Status == "Stale" ? "Stale · last known" : "Verified";
    /// <summary>
    /// Outside demo the list is empty. The demo amounts add up to the demo balance: 20_000_000_001
    /// + 103_956_789_011 − 500_000_000 = 123_456_789_012.
    /// </summary>
    public IReadOnlyList<TransactionView> Transactions => Demo ? new[] {
        new TransactionView("demo-tx-003", "Received", 20_000_000_001UL, "Demo", 42, new DateTimeOffset(2026, 11, 1, 12, 0, 0, TimeSpan.Zero), DemoPeer),
        new TransactionView("demo-tx-002", "Sent", 500_000_000UL, "Demo", 41, new DateTimeOffset(2026, 11, 1, 11, 30, 0, TimeSpan.Zero), DemoPeer),
        new TransactionView("demo-tx-001", "Received", 103_956_789_011UL, "Demo", 40, null, DemoPeer) } : Array.Empty<TransactionView>();

    /// <summary>
    /// Writes only counts, states and fixed capability values, replacing any existing file at path,
    /// and returns path as given.
    /// </summary>
    public string ExportDiagnostics(string path)
    {
        var bundle = new
        {
            product = "SAN Desktop", version = BuildInfo.Version, scope = "Local preview diagnostics",
            demo = Demo, state = State.ToString(), last_code = LastCheckCode,
            wallets = Prefs.Wallets.Count, networks = Prefs.Networks.Count, nodes = Prefs.Nodes.Count,
            balance_state = BalanceStatus, observer_transport = Capabilities.ObserverTransport, signing = Capabilities.Signing,
            runtime = Environment.Version.ToString(),
            assets_present = BrandAssets.Required.All(x => File.Exists(BrandAssets.PathFor(x))),
            privacy = "Allowlisted fields only; no names, addresses, endpoints, paths, keys, balances or log bodies"
        };
        File.WriteAllText(path, JsonSerializer.Serialize(bundle, new JsonSerializerOptions { WriteIndented = true }));
        return path;
    }
}

/// <summary>
/// A missing file, a file over 65_536 bytes or any parse error gives an empty list. Property names
/// match regardless of case.
/// </summary>
internal static class HardwareCatalogue
{
    public static IReadOnlyList<HardwareItem> Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "assets", "catalog", "hardware.json");
        if (!File.Exists(path) || new FileInfo(path).Length > 65_536) return [];
        try { return JsonSerializer.Deserialize<List<HardwareItem>>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? []; }
        catch { return []; }
    }
}

internal static class BrandAssets
{
    /// <summary>
    /// ExportDiagnostics reports assets_present as true only when every file named here exists
    /// under assets/brand.
    /// </summary>
    public static readonly string[] Required = [
        "SAN_Logo_Horizontal_Dark.png", "SAN_Logo_Horizontal_Dark.svg",
        "SAN_Logo_Icon_Mark_Color.png", "SAN_Logo_Icon_Mark_Color.svg", "SAN_Logo_Icon_Mark_Color.ico",
        "san_design_tokens.json"];
    public static string PathFor(string name) => Path.Combine(AppContext.BaseDirectory, "assets", "brand", name);
    public static Image? LoadImage(string name)
    {
        // Copying into a new Bitmap lets the using dispose the image loaded from disk, which
        // Image.FromFile keeps open. Any failure returns null.
        try { using var image = Image.FromFile(PathFor(name)); return new Bitmap(image); }
        catch { return null; }
    }
    public static Icon? LoadIcon()
    {
        try { return new Icon(PathFor("SAN_Logo_Icon_Mark_Color.ico")); }
        catch { return null; }
    }
    /// <summary>
    /// Returns the SHA-256 of SanDesktop.exe in the app base directory as 64 lowercase hex
    /// characters. Unlike the loaders above, it lets exceptions propagate.
    /// </summary>
    public static string ExecutableHash()
    {
        using var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "SanDesktop.exe"));
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
