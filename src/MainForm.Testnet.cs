/*
 * Holds the testnet session in fields (invite code, relay status, manifest, verified balance, job
 * listing, read address and chosen job) and rebuilds the relay, chain, wallet, balance and
 * work-pool cards from them. Relay calls go through a fresh TestnetClient. Key operations go
 * through WalletVault, using the active keystore path and a passphrase. Every action runs under
 * RunCancellable and ends in a rebuild. The steps depend on one another in order: download the
 * snapshot and read the address before querying the balance, query the balance before sending, and
 * fetch jobs before solving.
 */
namespace SanDesktop;

/// <summary>
/// The testnet page: relay status and snapshot through TestnetClient, and the wallet, balance,
/// send and work-pool jobs through san-layer1 (WalletVault). The desktop itself holds no key.
/// </summary>
sealed partial class MainForm
{
    /// <summary>
    /// The textbox writes here on every change, so the code survives the rebuild that disposes the
    /// box after each action.
    /// </summary>
    private string inviteCode = "";
    /// <summary>
    /// These hold the results of the last relay or vault call. Null means not fetched yet, or
    /// cleared after a change, and the page hides or disables whatever depends on them.
    /// </summary>
    private TestnetStatus? status;
    private TestnetManifest? manifest;
    private VerifiedTestnetBalance? balance;
    private WorkPoolListing? jobs;
    private string? address, jobId;
    /// <summary>
    /// All testnet files live in a testnet folder under the store's directory. Each snapshot
    /// download overwrites both files there.
    /// </summary>
    private string TestnetFolder => Path.Combine(app.Store.DirectoryPath, "testnet");
    private string SnapshotPath => Path.Combine(TestnetFolder, "snapshot.json");
    private string GenesisPath => Path.Combine(TestnetFolder, "genesis.json");
    /// <summary>
    /// This is null when no keystore name is saved. Otherwise the bare name is joined to the vault
    /// directory, so every key action works on a file there.
    /// </summary>
    private string? Keystore => app.Prefs.ActiveKeystoreName is { } name ? Path.Combine(vault.VaultDirectory, name) : null;
    /// <summary>
    /// A new client per call, so a changed relay URL or invite code takes effect at once; the
    /// constructor's refusal becomes the notice.
    /// </summary>
    private TestnetClient Relay() => new(app.Prefs.TestnetRelayUrl!, inviteCode);
    /// <summary>
    /// A reason passed in wins over "Another action is running.", so a button says why it cannot
    /// run at all before it says it must wait.
    /// </summary>
    private Control Busy(string text, Action action, string? unavailable = null) =>
        unavailable is not null ? Ui.Disabled(text, unavailable) : running is not null ? Ui.Disabled(text, "Another action is running.") : new ActionButton(text, action);

    private void Testnet(StackPanel p)
    {
        p.Controls.Add(Ui.Text("Testnet", 22, Theme.Text, true));
        // The page stops here without a relay URL, because every relay call reads that URL.
        if (app.Prefs.TestnetRelayUrl is null) { p.Controls.Add(Ui.Text("Set a testnet relay URL in Settings first.", 10, Theme.Amber)); return; }
        var relay = Ui.Card("Relay", app.Prefs.TestnetRelayUrl);
        var code = Ui.Input("Invite code", inviteCode, 64); code.UseSystemPasswordChar = true; code.TextChanged += (_, _) => inviteCode = code.Text;
        relay.Controls.Add(Ui.Text("Invite code (64 lowercase hexadecimal characters)", 9, Theme.Text, true)); relay.Controls.Add(code);
        // Status is stored before the notice, so the chain metrics appear on the rebuild that
        // follows.
        relay.Controls.Add(Ui.Actions(Busy("Relay status", () => RunCancellable(async token => { status = await Relay().FetchStatusAsync(token); app.Notice($"Relay status read at height {status.Height}."); })),
            Busy("Download snapshot", () => RunCancellable(DownloadSnapshotAsync)), running is null ? Ui.Disabled("Cancel", "Nothing is running.") : new ActionButton("Cancel", running.Cancel)));
        // manifest is set only after the snapshot and genesis have been written, so this line
        // implies both files exist.
        if (manifest is { } m) relay.Controls.Add(Ui.Text($"Snapshot at height {m.Height} ({m.SnapshotBytes} bytes, SHA-256 {m.SnapshotSha256}) and genesis stored in data/testnet.", 9));
        p.Controls.Add(relay);
        // A missing quorum or work-pool section shows "Not reported.", and the pool balance falls
        // back to "0".
        if (status is { } s) p.Controls.Add(Ui.Metrics(
            ("Chain", $"Height {s.Height}", $"{s.ChainId}\nTip {s.TipHash}\nRoot {s.StateRoot}"),
            ("Supply", InputRules.FormatAmount(s.CirculatingNanos) + " SAN", $"Circulating. Emitted {InputRules.FormatAmount(s.TotalEmittedNanos)} · burned {InputRules.FormatAmount(s.TotalBurnedNanos)} · mempool {s.MempoolPending}"),
            ("Quorum", s.Quorum?.Status ?? "Unknown", s.Quorum is null ? "Not reported." : $"Offline roles: {(s.Quorum.OfflineRoles.Length == 0 ? "none" : string.Join(", ", s.Quorum.OfflineRoles))}\nPauses {s.Quorum.PauseCount} · resumes {s.Quorum.ResumeCount}"),
            ("Work pool", (s.WorkPool?.WorkPoolBalanceSan ?? "0") + " SAN", s.WorkPool is null ? "Not reported." : $"Open {s.WorkPool.OpenJobs} · settled {s.WorkPool.SettledJobs} · slashed {s.WorkPool.SlashedJobs}")));

        // This reason is passed to every button that needs a keystore, keeping them disabled until
        // a name is active.
        var noKeystore = Keystore is null ? "Select or create a keystore first." : null;
        var wallet = Ui.Card("Wallet", "Keys stay in san-layer1 keystores in data/wallets; the desktop never signs.");
        // Keystores appear by file name, which serves as both id and label.
        wallet.Controls.Add(Picker("Active keystore", vault.ListKeystores().Select(x => Path.GetFileName(x)).Select(x => new ProfileChoice(x, x)), app.Prefs.ActiveKeystoreName, SelectKeystore, Act));
        if (address is not null) wallet.Controls.Add(Ui.ReadOnly(address, "Wallet address"));
        // Reading the address needs only a keystore. The stored address then feeds the address box
        // and the balance query. Forget is offered only when the vault reports a remembered unlock
        // for this keystore.
        wallet.Controls.Add(Ui.Actions(Busy("Create wallet…", () => WalletDialog(false)), Busy("Restore wallet…", () => WalletDialog(true)),
            Busy("Read address", () => RunCancellable(async token => address = (await vault.ReadAddressAsync(Keystore!, token)).Address), noKeystore),
            Keystore is not null && vault.HasWindowsUnlock(Keystore) ? new ActionButton("Forget remembered unlock", () => Act(() => { vault.ForgetWindowsUnlock(Keystore); app.Notice("Remembered unlock forgotten on this computer."); })) : Ui.Disabled("Forget remembered unlock", "No unlock is remembered for this keystore.")));
        p.Controls.Add(wallet);

        var account = Ui.Card("Balance and history", balance is null ? "Download the snapshot, then query the active wallet's balance." : null);
        if (balance is { } b)
        {
            // With HideBalances on, the main figure reads "Hidden".
            account.Controls.Add(Ui.Text(app.Prefs.HideBalances ? "Hidden" : b.BalanceSan + " SAN", 19, Theme.Text, true));
            account.Controls.Add(Ui.Text($"{b.Address} · nonce {b.Nonce} · height {b.Height}", 9));
            foreach (var item in b.History)
                account.Controls.Add(Ui.Text($"{item.Direction} {item.Kind} {InputRules.FormatAmount(item.AmountNanos)} SAN (fee {InputRules.FormatAmount(item.FeeNanos)}) · height {item.Height}\n{item.TxId} · {item.Counterparty}", 9));
        }
        // The address check comes first, so when both an address and a snapshot are missing, the
        // user is told to read the address.
        var noAddress = address is null ? "Read the active wallet's address first." : !File.Exists(SnapshotPath) ? "Download the snapshot first." : null;
        // The query result replaces the cached balance. Send needs a keystore and a cached
        // balance, because the nonce it signs is that balance's Nonce. The keystore reason is
        // shown first.
        account.Controls.Add(Ui.Actions(Busy("Query balance", () => RunCancellable(async token => balance = await vault.QueryTestnetBalanceAsync(SnapshotPath, GenesisPath, address!, token: token)), noAddress),
            Busy("Send SAN…", SendDialog, noKeystore ?? (balance is null ? "Query the balance first: the next nonce comes from it." : null))));
        p.Controls.Add(account);

        var pool = Ui.Card("Work pool", "Solve a job (sort the input ascending), sign the solution with san-layer1 and submit it for the reward.");
        if (jobs is { } listing)
        {
            pool.Controls.Add(Ui.Text($"Pool balance {listing.WorkPoolBalanceSan} SAN · starter cap per wallet {listing.StarterCapPerWallet}", 9));
            // Picking a job only sets jobId and makes no relay call.
            pool.Controls.Add(Picker("Jobs", listing.Jobs.Select(x => new ProfileChoice(x.Id, $"{x.Id} · {x.Tier} · {x.RewardSan} SAN · {x.Status} · {x.Input.Length} values")), jobId, id => jobId = id, Act));
        }
        // A fetch replaces the listing and preselects the first job. An empty list leaves jobId
        // null, which keeps Solve disabled.
        pool.Controls.Add(Ui.Actions(Busy("Fetch jobs", () => RunCancellable(async token => { jobs = await Relay().FetchJobsAsync(token); jobId = jobs.Jobs.FirstOrDefault()?.Id; })),
            Busy("Solve and submit…", SolveJob, noKeystore ?? (jobId is null ? "Fetch the jobs and pick one first." : null))));
        p.Controls.Add(pool);
    }

    /// <summary>
    /// The manifest is fetched first, then the snapshot checked against it, then the genesis.
    /// Nothing is written until all three have arrived.
    /// </summary>
    private async Task DownloadSnapshotAsync(CancellationToken token)
    {
        var client = Relay();
        var next = await client.FetchManifestAsync(token);
        var snapshot = await client.FetchVerifiedSnapshotAsync(next, token);
        var genesis = await client.FetchGenesisAsync(token);
        // CreateDirectory does nothing when the folder already exists. An IOException from the
        // writes becomes an error notice through ActAsync, and manifest keeps its earlier value.
        Directory.CreateDirectory(TestnetFolder);
        File.WriteAllBytes(SnapshotPath, snapshot); File.WriteAllBytes(GenesisPath, genesis);
        manifest = next;
        app.Notice($"Snapshot at height {next.Height} verified against the manifest and stored with the genesis.");
    }

    private void SelectKeystore(string name)
    {
        // The choice is saved at once, and the address and balance are cleared because they
        // belonged to the previous keystore.
        app.Prefs.ActiveKeystoreName = name; app.Save();
        (address, balance) = (null, null);
    }

    /// <summary>
    /// Every secret field is masked and is given 1024 as its limit.
    /// </summary>
    private static TextBox Secret(EditorDialog dialog, string label, string initial = "") { var box = dialog.Field(label, initial, 1024); box.UseSystemPasswordChar = true; return box; }
    /// <summary>
    /// The check box goes straight into the dialog body, and value sets whether it starts ticked.
    /// </summary>
    private static CheckBox Remember(EditorDialog dialog, bool value) { var box = Ui.Check("Remember on this computer", value); dialog.Body.Controls.Add(box); return box; }

    /// <summary>
    /// Create or restore a keystore in data/wallets. A created wallet's recovery backup is shown
    /// once and kept nowhere by the desktop.
    /// </summary>
    private void WalletDialog(bool restore)
    {
        using var dialog = new EditorDialog(restore ? "Restore a testnet wallet" : "Create a testnet wallet", "san-layer1 keeps the key in a keystore encrypted under your passphrase.", restore ? "Restore wallet" : "Create wallet");
        var name = dialog.Field("Keystore file name (ends in .keystore.json)", "wallet.keystore.json", 120);
        // Only a restore has a backup box. On create, backup stays null, and both Submit and the
        // restore branch below rely on that.
        var backup = restore ? Secret(dialog, "Recovery backup") : null;
        var passphrase = Secret(dialog, "Passphrase");
        var remember = Remember(dialog, false);
        // Submit returns the first failing message, or null when all checks pass. On create,
        // backup?.Text.Length == 0 compares null with 0, which is false, so the backup check is
        // skipped.
        dialog.Submit = () => name.Text.Length == 0 || !InputRules.SafeKeystoreFilename(name.Text) ? "Use a bare keystore file name ending in .keystore.json."
            : backup?.Text.Length == 0 ? "Paste the recovery backup." : passphrase.Text.Length == 0 ? "Enter a passphrase." : null;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The values are copied out because the async work runs on after this method returns and
        // disposes the dialog.
        var (file, secret, keep, recovery) = (name.Text, passphrase.Text, remember.Checked, backup?.Text);
        RunCancellable(async token =>
        {
            // The cached relay status is reused when present. Otherwise it is fetched and kept, so
            // the chain metrics also appear after this action.
            var path = Path.Combine(vault.VaultDirectory, file);
            // The keystore is made for the relay's own chain id.
            var chain = (status ??= await Relay().FetchStatusAsync(token)).ChainId;
            CreatedWalletInfo? created = null;
            // A restore returns the address itself. A create returns CreatedWalletInfo, whose
            // Address is used. created stays null on restore, which picks the notice text and
            // skips the backup dialog.
            address = recovery is not null ? await vault.RestoreWalletAsync(path, recovery, secret, chain, token) : (created = await vault.CreateWalletAsync(path, secret, chain, token)).Address;
            // The unlock is remembered only after the vault call has succeeded, so a failed create
            // or restore stores nothing.
            if (keep) vault.SaveWindowsUnlock(path, secret);
            // The new keystore becomes active, and any balance from the previous one is dropped.
            app.Prefs.ActiveKeystoreName = file; app.Save(); balance = null;
            app.Notice((created is null ? "Wallet restored: " : "Wallet created: ") + address);
            if (created is null) return;
            // The backup dialog appears only for a created wallet, after its notice.
            using var shown = Dialogs.Info("Recovery backup", "Write this backup down now and keep it offline. It is shown once; anyone who has it can spend from this wallet.");
            shown.Body.Controls.Add(Ui.ReadOnly(created.RecoveryBackup, "Recovery backup"));
            shown.ShowDialog(this);
        });
    }

    /// <summary>
    /// Asks for the keystore passphrase, filled from the remembered unlock when there is one.
    /// </summary>
    private (TextBox Passphrase, CheckBox Remember) Unlock(EditorDialog dialog)
    {
        // A remembered passphrase fills the box and pre-ticks Remember. A null result leaves both
        // empty and unticked.
        var remembered = vault.TryLoadWindowsUnlock(Keystore!);
        return (Secret(dialog, "Keystore passphrase", remembered ?? ""), Remember(dialog, remembered is not null));
    }

    private void SendDialog()
    {
        using var dialog = new EditorDialog("Send testnet SAN", $"san-layer1 signs with {app.Prefs.ActiveKeystoreName}; the relay checks the signature, nonce, balance and fee.", "Sign and submit");
        var to = dialog.Field("Recipient public address", max: 64);
        var amount = dialog.Field("Amount (SAN, up to 9 decimal places)", max: 40);
        var (passphrase, remember) = Unlock(dialog);
        // The parsed amount is discarded, and the original text is what goes to the signer.
        dialog.Submit = () => !InputRules.PublicAddress(to.Text) ? "Enter a valid SAN public recipient address."
            : !InputRules.TryAmount(amount.Text, out _) ? "Use a positive SAN amount with at most 9 decimal places, within the uint64 nanoSAN limit." : null;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The nonce comes from the cached balance at this moment. All values are captured before
        // the dialog is disposed.
        var (keystore, recipient, san, secret, keep, nonce) = (Keystore!, to.Text, amount.Text, passphrase.Text, remember.Checked, balance!.Nonce);
        RunCancellable(async token =>
        {
            var signed = await vault.SignTransactionAsync(keystore, GenesisPath, recipient, san, nonce, secret, token);
            // The unlock is remembered only once signing has succeeded.
            if (keep) vault.SaveWindowsUnlock(keystore, secret);
            var txid = await Relay().SubmitTransactionAsync(signed.TxJson, token);
            // The balance is cleared, so the next send must query again and gets the account's new
            // nonce.
            balance = null;
            app.Notice($"Sent {signed.AmountSan} SAN (fee {signed.FeeSan}) to {signed.To}. Relay txid {txid}.");
        });
    }

    private void SolveJob()
    {
        // jobId is set only from the current listing and is cleared together with it, so First
        // finds the job.
        var job = jobs!.Jobs.First(x => x.Id == jobId);
        using var dialog = new EditorDialog("Solve a work-pool job", $"Job {job.Id}: {job.Input.Length} values sorted ascending, signed by {app.Prefs.ActiveKeystoreName}.", "Sign and submit");
        var (passphrase, remember) = Unlock(dialog);
        // The passphrase is the only field this dialog checks.
        dialog.Submit = () => passphrase.Text.Length == 0 ? "Enter the keystore passphrase." : null;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var (keystore, secret, keep) = (Keystore!, passphrase.Text, remember.Checked);
        RunCancellable(async token =>
        {
            // The output is solved locally, and the same value is signed and submitted, so the
            // signature covers exactly what the relay receives.
            var output = TestnetClient.SolveSortInt64(job.Input);
            var (solver, signature) = await vault.SignJobSolutionAsync(keystore, job.Id, output, secret, token);
            if (keep) vault.SaveWindowsUnlock(keystore, secret);
            // After the payout, the listing, chosen job and balance are all cleared, so the reward
            // shows only after a new fetch and query.
            var payout = await Relay().SubmitJobSolutionAsync(job.Id, solver, output, signature, token);
            (jobs, jobId, balance) = (null, null, null);
            app.Notice($"Job {job.Id} solved. Payout txid {payout}.");
        });
    }
}
