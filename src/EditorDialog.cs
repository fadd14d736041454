/*
 * Builds modal editor forms. EditorDialog is a scrolling form whose Body stacks labelled inputs
 * above a docked Save/Close bar, and Dialogs fills it for invites, wallets, network and node
 * profiles, send drafts, settings and info notes. Each factory adds fields and then sets Submit to
 * a validator that returns null to accept or a message to reject. Save or Enter runs TrySubmit,
 * which shows a message in the Error label or, on success, sets DialogResult to OK and closes,
 * unless CloseOnSuccess is off.
 */
using System.ComponentModel;

namespace SanDesktop;
/// <summary>
/// Callers add fields to Body after construction and before showing; FitBody keeps Body's width
/// matched to the scroll panel.
/// </summary>
sealed class EditorDialog : Form
{
    /// <summary>
    /// Validation callback that returns null to accept or an error message to display. A null
    /// delegate also counts as success.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)] public Func<string?>? Submit { get; set; }
    public ActionButton SaveButton { get; }
    public StackPanel Body { get; } = new();
    /// <summary>
    /// Starts empty and is appended to Body only when the form is shown, so it sits below every
    /// field added by callers.
    /// </summary>
    public Label Error { get; } = Ui.Text("", 10, Theme.Amber);
    /// <summary>
    /// When false, a successful submit keeps the dialog open so its content can show a result, as
    /// SendDraft does.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)] public bool CloseOnSuccess { get; set; } = true;

    public EditorDialog(string title, string description, string saveText = "Save profile")
    {
        Text = $"{title} | SAN Desktop"; BackColor = Theme.Background; ForeColor = Theme.Text;
        Font = Theme.Font(); AutoScaleDimensions = new(96f, 96f); AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new(680, 680); MinimumSize = new(560, 480); StartPosition = FormStartPosition.CenterParent;
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new(24) }; Body.Location = new(24, 24);
        // Each resize of the scroll panel re-pins Body's width, so the content follows the visible
        // area.
        scroll.Controls.Add(Body); scroll.Resize += (_, _) => FitBody(scroll);
        Body.Controls.Add(Ui.Text(title, 22, Theme.Text, true));
        Body.Controls.Add(Ui.Text(description, 10));
        SaveButton = new(saveText, () => TrySubmit(), true);
        // Its Cancel result and CancelButton let Esc close without running Submit, while
        // AcceptButton makes Enter act as Save.
        var close = new ActionButton("Close", () => Close()) { DialogResult = DialogResult.Cancel };
        var actions = Ui.Actions(SaveButton, close); actions.Dock = DockStyle.Bottom; actions.Padding = new(24, 8, 16, 8); actions.BackColor = Theme.Surface;
        Controls.Add(scroll); Controls.Add(actions); CancelButton = close; AcceptButton = SaveButton;
        // This is deferred to Shown because fields are added after the constructor returns. The
        // Contains check keeps Error from being added twice.
        Shown += (_, _) => { if (!Body.Controls.Contains(Error)) Body.Controls.Add(Error); FitBody(scroll); };
    }
    /// <summary>
    /// A returned message lands in Error and yields false. Null clears Error and yields true,
    /// closing with OK when CloseOnSuccess is set. An ArgumentException shows its own message, and
    /// any other exception shows a fixed save-failure note; neither closes the dialog.
    /// </summary>
    public bool TrySubmit()
    {
        try
        {
            var result = Submit?.Invoke();
            Error.Text = result ?? "";
            if (result is null && CloseOnSuccess) { DialogResult = DialogResult.OK; Close(); }
            return result is null;
        }
        catch (ArgumentException exception) { Error.Text = exception.Message; return false; }
        catch { Error.Text = "The local change could not be saved. Check that the preview folder is writable."; return false; }
    }
    /// <summary>
    /// Pins Body to the scroll panel's client width minus 64 pixels scaled for DPI, never below
    /// 260. For example, a 600-pixel client at 144 DPI gives 600 − 96 = 504, and a 300-pixel client
    /// at 96 DPI gives 236, which is raised to 260.
    /// </summary>
    void FitBody(Panel scroll)
    {
        var width = Math.Max(260, scroll.ClientSize.Width - (int)(64 * Ui.ScreenDpi / 96f));
        Body.MinimumSize = new(width, 0);
        // A zero height in both limits leaves the height unconstrained, so only the width is fixed
        // and Body can still grow downward.
        Body.MaximumSize = new(width, 0);
        Body.Width = width;
    }
    /// <summary>
    /// Field, Choice and Number each append a bold label and then the control to Body, so call
    /// order is display order. The control is returned so Submit can read it.
    /// </summary>
    public TextBox Field(string label, string initial = "", int max = 2048)
    {
        Body.Controls.Add(Ui.Text(label, 9, Theme.Text, true)); var control = Ui.Input(label, initial, max); Body.Controls.Add(control); return control;
    }
    public ComboBox Choice(string label, IEnumerable<string> values, string? selected = null)
    {
        // A preselection is applied only when the value is among the items; an unknown saved value
        // is ignored.
        Body.Controls.Add(Ui.Text(label, 9, Theme.Text, true)); var control = Ui.Choice(label, values); if (selected is not null && control.Items.Contains(selected)) control.SelectedItem = selected; Body.Controls.Add(control); return control;
    }
    public NumericUpDown Number(string label, int min, int max, int value)
    {
        Body.Controls.Add(Ui.Text(label, 9, Theme.Text, true)); var control = Ui.Number(label, min, max, value); Body.Controls.Add(control); return control;
    }
}

/// <summary>
/// ObserverInvite shows its dialog modally and disposes it. The other factories return an unshown
/// dialog that the caller shows and owns.
/// </summary>
static class Dialogs
{
    /// <summary>
    /// Returns the invite only when Submit accepted it, because only then does TrySubmit set
    /// DialogResult to OK. Closing or cancelling yields null.
    /// </summary>
    public static ObserverAccess? ObserverInvite()
    {
        using var dialog = new EditorDialog("Open your SAN invite", "Paste the manifest URL and invite code from the SAN pilot operator.", "Verify snapshot")
        { StartPosition = FormStartPosition.CenterScreen, ClientSize = new(610, 390), MinimumSize = new(540, 380) };
        var endpoint = dialog.Field("Manifest URL");
        var code = dialog.Field("Invite code", max: 64); code.UseSystemPasswordChar = true;
        ObserverAccess? access = null;
        dialog.Submit = () =>
        {
            var value = endpoint.Text.Trim(); Uri uri;
            try { uri = LocalObserver.ManifestUri(value); }
            catch (ObserverFailure) { return "Enter the full HTTPS manifest URL from your invite."; }
            // The URL must use its default port and a host of exactly one label under
            // .trycloudflare.com. For example, abc.trycloudflare.com has two dots and passes,
            // while a.b.trycloudflare.com has three and fails.
            if (!uri.IsDefaultPort || !uri.Host.EndsWith(".trycloudflare.com", StringComparison.Ordinal) || uri.Host.Count(static c => c == '.') != 2)
                return "Enter the manifest URL from the temporary SAN pilot.";
            if (!LocalObserver.Digest(code.Text.Trim())) return "Paste the 64-character invite code.";
            // Assigned only after every check has passed, and both stored values are the trimmed
            // texts.
            access = new(value, code.Text.Trim(), true);
            return null;
        };
        return dialog.ShowDialog() == DialogResult.OK ? access : null;
    }
    public static EditorDialog Wallet(DesktopController app)
    {
        var dialog = new EditorDialog("Set up a wallet", "1  Choose watch-only     2  Enter a public account     3  Save locally\nWatch-only profiles show an account without collecting a seed or signing key.", "Save watch-only account");
        // Create and import appear only as disabled placeholders, so Save can record only a
        // watch-only public account.
        dialog.Body.Controls.Add(Ui.Actions(Ui.Disabled("Create wallet · planned", "Requires a reviewed wallet key implementation."), Ui.Disabled("Import / restore · unavailable", "Requires reviewed custody and recovery standards.")));
        dialog.Body.Controls.Add(Ui.Text("Create, import and restore are unavailable. Do not enter a private key or seed phrase anywhere in this preview.", 9, Theme.Amber));
        var name = dialog.Field("Wallet name", max: 60);
        var address = dialog.Field("Public account address (64 lowercase hex characters)", max: 64);
        var network = dialog.Choice("Network association", new[] { "san-devnet-1" });
        dialog.Body.Controls.Add(Ui.Text("Encoding follows the SAN wallet CLI: a lowercase 32-byte Ed25519 public key. A valid encoding does not verify ownership. Wallet accounts are separate from validator identities.", 9));
        dialog.Submit = () =>
        {
            // The raw, untrimmed texts go to WalletError. The account is added only when it
            // returns null, under a fresh 32-digit GUID without hyphens.
            var error = InputRules.WalletError(name.Text, address.Text, network.Text); if (error is not null) return error;
            app.AddWallet(new(Guid.NewGuid().ToString("N"), name.Text, address.Text, network.Text)); return null;
        };
        return dialog;
    }
    public static EditorDialog Network(DesktopController app, NetworkProfile? profile = null)
    {
        var dialog = new EditorDialog(profile is null ? "Add network profile" : "Edit network profile", "Store a future observer connection locally. Configuration checks do not contact an endpoint or establish cryptographic trust.", "Save profile");
        var name = dialog.Field("Profile name", profile?.Name ?? "", 60);
        var chain = dialog.Choice("Network / chain", new[] { "san-devnet-1" });
        dialog.Body.Controls.Add(Ui.Text("Connection type: Observer HTTPS · planned", 9, Theme.Amber));
        var endpoint = dialog.Field("HTTPS origin / observer path", profile?.Endpoint ?? "");
        // An edit starts from the profile's timeout, and a new profile starts from the default in
        // preferences.
        var timeout = dialog.Number("Connection timeout (seconds)", 2, 60, profile?.TimeoutSeconds ?? app.Prefs.TimeoutSeconds);
        var retries = dialog.Number("Maximum bounded retries", 0, 3, profile?.Retries ?? 0);
        var genesis = dialog.Field("Expected genesis hash (optional, public)", profile?.GenesisHash ?? "", 64);
        var checkpoint = dialog.Field("Expected checkpoint digest (optional, public)", profile?.CheckpointDigest ?? "", 64);
        var set = dialog.Field("Expected validator-set hash (optional, public)", profile?.ValidatorSetHash ?? "", 64);
        dialog.Body.Controls.Add(Ui.Text("These editable references cannot authorise verification. A future reviewed observer configuration must bind the full checkpoint, epoch, set, origin and verifier executable. Empty references remain unconfigured.", 9));
        dialog.Submit = () =>
        {
            // Reusing the existing Id ties an edit to the same profile, while a new one gets a
            // fresh GUID. The spinners' decimal values are cast to int.
            var value = new NetworkProfile(profile?.Id ?? Guid.NewGuid().ToString("N"), name.Text, chain.Text, endpoint.Text, (int)timeout.Value, (int)retries.Value, genesis.Text, checkpoint.Text, set.Text);
            var error = InputRules.NetworkError(value); if (error is not null) return error;
            app.UpsertNetwork(value); return null;
        };
        return dialog;
    }
    public static EditorDialog Node(DesktopController app, NodeProfile? profile = null)
    {
        var dialog = new EditorDialog(profile is null ? "Add node profile" : "Edit node profile", "Record a node for future read-only integration. A saved role is descriptive and grants no authority.", "Save profile");
        var name = dialog.Field("Node name", profile?.Name ?? "", 60);
        var endpoint = dialog.Field("Observer HTTPS endpoint", profile?.Endpoint ?? "");
        // A saved role or platform is reselected only if it still appears in these lists.
        var role = dialog.Choice("Intended role", new[] { "Observer", "Full node (planned)", "Validator (unavailable)" }, profile?.Role);
        var platform = dialog.Choice("Platform", new[] { "Windows x64", "Raspberry Pi ARM64", "Android ARM64", "Linux (planned)", "ESP32 CYD (planned)" }, profile?.Platform);
        var version = dialog.Field("Reported version (optional, unverified)", profile?.Version ?? "", 60);
        var identity = dialog.Field("Public identity (optional, unverified)", profile?.PublicIdentity ?? "", 64);
        dialog.Body.Controls.Add(Ui.Text("No SSH, ADB, process control or validator activation is performed. Existing device signer material must stay on its owning device.", 9, Theme.Amber));
        dialog.Submit = () =>
        {
            // The profile is built from the current texts and passed to UpsertNode only when
            // NodeError finds nothing.
            var value = new NodeProfile(profile?.Id ?? Guid.NewGuid().ToString("N"), name.Text, endpoint.Text, role.Text, platform.Text, version.Text, identity.Text);
            var error = InputRules.NodeError(value); if (error is not null) return error;
            app.UpsertNode(value); return null;
        };
        return dialog;
    }
    public static EditorDialog SendDraft(bool demo)
    {
        var dialog = new EditorDialog("Prepare a send draft", demo ? "DEMO · Draft review only. No signing or submission is available." : "Read-only preparation. No signing or submission is available.", "Review draft")
        { CloseOnSuccess = false };
        var recipient = dialog.Field("Recipient public address", max: 64);
        var amount = dialog.Field("Amount (SAN, up to 9 decimal places)", max: 40);
        var review = Ui.Text("Enter a recipient and amount to review exact base units.");
        dialog.Body.Controls.Add(review);
        dialog.Body.Controls.Add(Ui.Text("Fee: unavailable until the transaction/fee adapter is reviewed. Available funds cannot be checked. This draft is never stored or submitted.", 9, Theme.Amber));
        dialog.Body.Controls.Add(Ui.Actions(Ui.Disabled("Sign & submit · unavailable", "Requires reviewed wallet signing, verified balance and fee policy.")));
        // Any edit replaces a previous review, so a stale amount never sits beside changed inputs.
        recipient.TextChanged += (_, _) => review.Text = "Draft changed. Review again.";
        amount.TextChanged += (_, _) => review.Text = "Draft changed. Review again.";
        dialog.Submit = () =>
        {
            if (!InputRules.PublicAddress(recipient.Text)) return "Enter a valid SAN public recipient address.";
            // The recipient is checked first, so an invalid address hides amount errors.
            if (!InputRules.TryAmount(amount.Text, out var units)) return "Use a positive SAN amount with at most 9 decimal places, within the uint64 nanoSAN limit.";
            // Success only updates the review label. Nothing is stored or sent, and returning null
            // clears Error.
            review.Text = $"DRAFT ONLY\nAmount: {InputRules.FormatAmount(units)} SAN\nBase units: {units} nanoSAN\nFee: unavailable\nResult: not signed or submitted";
            return null;
        };
        return dialog;
    }
    public static EditorDialog Settings(DesktopController app)
    {
        var prefs = app.Prefs;
        var dialog = new EditorDialog("Settings", "Saved locally in preferences.json beside the preview.", "Save settings");
        // Creates a check box and appends it to Body in call order.
        CheckBox check(string text, bool value) { var box = Ui.Check(text, value); dialog.Body.Controls.Add(box); return box; }
        var hide = check("Hide balances", prefs.HideBalances);
        var large = check("Large text", prefs.LargeText);
        var notifications = check("Show notifications", prefs.Notifications);
        var focus = check("Strong focus outline", prefs.StrongFocus);
        var refresh = dialog.Number("Refresh interval (seconds)", 15, 3600, prefs.RefreshSeconds);
        var timeout = dialog.Number("Default connection timeout (seconds)", 2, 60, prefs.TimeoutSeconds);
        var relay = dialog.Field("Testnet relay URL (HTTPS, or HTTP on loopback)", prefs.TestnetRelayUrl ?? "");
        var keystore = dialog.Field("Active keystore file name", prefs.ActiveKeystoreName ?? "", 120);
        dialog.Submit = () =>
        {
            // Empty text clears the setting; the rules accept an absent value.
            string? relayUrl = relay.Text.Length == 0 ? null : relay.Text, keystoreName = keystore.Text.Length == 0 ? null : keystore.Text;
            // Both checks run before any preference is assigned, so a rejected submit leaves prefs
            // unchanged.
            if (!InputRules.TestnetRelayUrlValid(relayUrl)) return "Use an HTTPS relay URL, or HTTP only on a loopback host, without credentials, query or fragment.";
            if (!InputRules.SafeKeystoreFilename(keystoreName)) return "Use a bare keystore file name ending in .keystore.json.";
            (prefs.HideBalances, prefs.LargeText, prefs.Notifications, prefs.StrongFocus) = (hide.Checked, large.Checked, notifications.Checked, focus.Checked);
            (prefs.RefreshSeconds, prefs.TimeoutSeconds, prefs.TestnetRelayUrl, prefs.ActiveKeystoreName) = ((int)refresh.Value, (int)timeout.Value, relayUrl, keystoreName);
            // Persists only after all assignments, then posts a notice; TrySubmit then closes the
            // dialog.
            app.Save(); app.Notice("Settings saved locally.");
            return null;
        };
        return dialog;
    }
    /// <summary>
    /// Submit always returns null, so Done closes the dialog with OK.
    /// </summary>
    public static EditorDialog Info(string title, string description) =>
        new(title, description, "Done") { Submit = () => null };
}
