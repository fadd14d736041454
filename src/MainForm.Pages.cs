/*
 * Builds the wallet, network, node, settings, about and hardware pages from the controller's
 * preferences and state. A selection goes through Picker and then Act. An edit opens an
 * EditorDialog through ShowEditor. Both paths end in a rebuild, so the page shows the saved
 * result. The configuration check runs under RunCancellable, and its button turns into a cancel
 * button while any cancellable action runs.
 */
namespace SanDesktop;

/// <summary>
/// Profile, settings, about and hardware pages. Every change goes through DesktopController, so
/// the same rules apply here as in the dialogs.
/// </summary>
sealed partial class MainForm
{
    /// <summary>
    /// The dialog is disposed first. The page is then rebuilt whatever the dialog returned, so a
    /// saved edit and a cancelled one both show the current preferences.
    /// </summary>
    private void ShowEditor(EditorDialog dialog) { using (dialog) dialog.ShowDialog(this); Rebuild(); }

    /// <summary>
    /// A picker of saved profiles. Items are ProfileChoice, so the list shows labels and hands
    /// back ids.
    /// </summary>
    private static Control Picker(string label, IEnumerable<ProfileChoice> items, string? selected, Action<string> select, Action<Action> act)
    {
        // The combo is created empty and filled on the next line, so its entries are ProfileChoice
        // objects rather than plain strings.
        var combo = Ui.Choice(label, []);
        combo.Items.AddRange([.. items]);
        // The item is matched by id. If selected is null or no longer in the list, FirstOrDefault
        // gives null and nothing is selected.
        combo.SelectedItem = combo.Items.Cast<ProfileChoice>().FirstOrDefault(x => x.Id == selected);
        // SelectionChangeCommitted fires only on a user change, not on the SelectedItem assignment
        // above, so building the page never calls select. The call goes through act, which turns a
        // refusal into a notice and rebuilds.
        combo.SelectionChangeCommitted += (_, _) => { if (combo.SelectedItem is ProfileChoice choice) act(() => select(choice.Id)); };
        var panel = new StackPanel { Margin = new(0), BackColor = Color.Transparent };
        panel.Controls.Add(Ui.Text(label, 9, Theme.Text, true)); panel.Controls.Add(combo);
        return panel;
    }

    private void Wallets(StackPanel p)
    {
        p.Controls.Add(Ui.Text("Wallets", 22, Theme.Text, true));
        p.Controls.Add(Ui.Text("Watch-only accounts are saved locally. Ownership and balance are not verified.", 10));
        // Each label joins a name and an address, while the picker hands the wallet id to
        // SelectWallet.
        p.Controls.Add(Picker("Saved watch-only accounts", app.Prefs.Wallets.Select(x => new ProfileChoice(x.Id, $"{x.Name} · {x.Address}")), app.Prefs.WalletId, app.SelectWallet, Act));
        // Remove is disabled with its reason while app.Wallet is null, so RemoveWallet only runs
        // when a wallet is selected.
        p.Controls.Add(Ui.Actions(
            new ActionButton("Add watch-only wallet…", () => ShowEditor(Dialogs.Wallet(app)), true),
            app.Wallet is null ? Ui.Disabled("Remove", "No wallet is selected.") : new ActionButton("Remove", () => Act(app.RemoveWallet))));
    }

    private void Networks(StackPanel p)
    {
        p.Controls.Add(Ui.Text("Networks", 22, Theme.Text, true));
        p.Controls.Add(Picker("Saved network profiles", app.Prefs.Networks.Select(x => new ProfileChoice(x.Id, $"{x.Name} · {x.Endpoint}")), app.Prefs.NetworkId, app.SelectNetwork, Act));
        p.Controls.Add(Ui.Metrics(("State", app.State.ToString(), app.LastCheckCode ?? "No check has run."), ("Profile", app.Network?.Name ?? "None", app.Network?.Network ?? "Add a network profile.")));
        // Whenever running is set, Check configuration becomes Cancel check, and that button
        // cancels whichever cancellable action is current, even one started on another page.
        p.Controls.Add(Ui.Actions(
            new ActionButton("Add network…", () => ShowEditor(Dialogs.Network(app)), true),
            app.Network is null ? Ui.Disabled("Edit…", "No network is selected.") : new ActionButton("Edit…", () => ShowEditor(Dialogs.Network(app, app.Network))),
            running is null ? new ActionButton("Check configuration", () => RunCancellable(app.CheckConfigurationAsync)) : new ActionButton("Cancel check", running.Cancel),
            new ActionButton("Disconnect", () => Act(app.Disconnect))));
    }

    private void Nodes(StackPanel p)
    {
        p.Controls.Add(Ui.Text("Nodes", 22, Theme.Text, true));
        p.Controls.Add(Picker("Saved node profiles", app.Prefs.Nodes.Select(x => new ProfileChoice(x.Id, $"{x.Name} · {x.Role} · {x.Platform}")), app.Prefs.NodeId, app.SelectNode, Act));
        p.Controls.Add(Ui.Actions(
            new ActionButton("Add node…", () => ShowEditor(Dialogs.Node(app)), true),
            app.Node is null ? Ui.Disabled("Edit…", "No node is selected.") : new ActionButton("Edit…", () => ShowEditor(Dialogs.Node(app, app.Node)))));
    }

    private void Settings(StackPanel p)
    {
        var prefs = app.Prefs;
        p.Controls.Add(Ui.Text("Settings", 22, Theme.Text, true));
        p.Controls.Add(Ui.Metrics(
            ("Display", prefs.LargeText ? "Large text" : "Standard text", $"Hide balances: {(prefs.HideBalances ? "on" : "off")} · strong focus: {(prefs.StrongFocus ? "on" : "off")} · notifications: {(prefs.Notifications ? "on" : "off")}"),
            ("Timing", $"{prefs.RefreshSeconds} s refresh", $"Default timeout: {prefs.TimeoutSeconds} s"),
            ("Testnet", prefs.TestnetRelayUrl ?? "No relay set", $"Active keystore: {prefs.ActiveKeystoreName ?? "none"}")));
        p.Controls.Add(Ui.Actions(new ActionButton("Edit settings…", () => ShowEditor(Dialogs.Settings(app)), true), new ActionButton("Export diagnostics…", ExportDiagnostics)));
    }

    private void ExportDiagnostics()
    {
        using var dialog = new SaveFileDialog { FileName = "san-desktop-diagnostics.json", Filter = "JSON|*.json" };
        // The export runs only after OK. The notice names the path returned by ExportDiagnostics,
        // and Act turns a failure such as an IOException into an error notice.
        if (dialog.ShowDialog(this) == DialogResult.OK) Act(() => app.Notice("Diagnostics exported to " + app.ExportDiagnostics(dialog.FileName)));
    }

    private void About(StackPanel p)
    {
        p.Controls.Add(Ui.Text("About", 22, Theme.Text, true));
        p.Controls.Add(Ui.Metrics(("Version", BuildInfo.Version, BuildInfo.Scope), ("Chain", BuildInfo.Chain, "Watch-only preview")));
        var card = Ui.Card("Capabilities", Capabilities.ObserverReason);
        card.Controls.Add(Ui.Text($"Observer transport: {Capabilities.ObserverTransport}\nSigning: {Capabilities.Signing}\nWallet creation: {Capabilities.WalletCreation}\nDevice management: {Capabilities.DeviceManagement}", 10, Theme.Text));
        p.Controls.Add(card);
        p.Controls.Add(Ui.Text("SanDesktop.exe SHA-256", 9, Theme.Text, true));
        // The hash is taken from BrandAssets.ExecutableHash each time this page is built.
        p.Controls.Add(Ui.ReadOnly(BrandAssets.ExecutableHash(), "SanDesktop.exe SHA-256"));
    }

    private void Hardware(StackPanel p)
    {
        p.Controls.Add(Ui.Text("Hardware", 22, Theme.Text, true));
        // The catalogue is reloaded on every build of this page. An empty list adds an amber line
        // and no cards.
        var items = HardwareCatalogue.Load();
        if (items.Count == 0) p.Controls.Add(Ui.Text("The hardware catalogue is unavailable.", 10, Theme.Amber));
        foreach (var item in items)
            p.Controls.Add(Ui.Card(item.Name, $"{item.Architecture} · {item.Role} · {item.Status}\nRequirements: {item.Requirements}\nInstructions: {item.Instructions}\nPackage: {item.PackageStatus}\nEvidence: {item.Evidence}"));
    }
}
