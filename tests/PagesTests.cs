/*
 * Exercises the wallet, network, node and settings dialogs, along with diagnostics export, the
 * About page and the hardware catalogue, against a controller built in a temporary folder. Each
 * dialog is filled through Submit, which writes texts into the dialog's text boxes in order. The
 * test then checks the controller state, the saved preferences or the error line the dialog shows.
 * A dialog whose submission fails stays usable, so the same instance is filled again with
 * corrected values.
 */
namespace SanDesktop.Tests;

public class PagesTests
{
    private static bool Submit(EditorDialog dialog, params string[] texts)
    {
        var fields = dialog.Body.Controls.OfType<TextBox>().ToArray();
        // Only the first texts.Length boxes are written and later ones keep their defaults, which
        // is how an edit passes just a new name.
        for (var i = 0; i < texts.Length; i++) fields[i].Text = texts[i];
        return dialog.TrySubmit();
    }

    [Fact]
    public void WalletsAreAddedPickedByLabelAndRemoved()
    {
        var app = OverviewTests.NewApp();
        Assert.True(Submit(Dialogs.Wallet(app), "First", DesktopController.DemoAddress));
        var first = app.Wallet!.Id;
        Assert.True(Submit(Dialogs.Wallet(app), "Second", DesktopController.DemoPeer));
        var duplicate = Dialogs.Wallet(app);
        // The same address on the same network under a different label is refused, and the
        // dialog's error line says why.
        Assert.False(Submit(duplicate, "Again", DesktopController.DemoPeer));
        Assert.Equal("This address is already configured for this network.", duplicate.Error.Text);
        Assert.False(Submit(Dialogs.Wallet(app), "Off curve", RulesTests.OffCurve));

        using var form = OverviewTests.Form(app);
        form.Show();
        OverviewTests.Click(form, "Wallets");
        var picker = OverviewTests.All(form).OfType<ComboBox>().Single();
        // Each choice prints as label, a middle dot, then address, in the order the wallets were
        // added.
        Assert.Equal(["First · " + DesktopController.DemoAddress, "Second · " + DesktopController.DemoPeer], picker.Items.Cast<ProfileChoice>().Select(x => x.ToString()));
        app.SelectWallet(first);
        // Remove acts on the selected wallet, so selecting the first beforehand leaves the second
        // as current.
        OverviewTests.Click(form, "Remove");
        Assert.Equal("Second", app.Wallet!.Name);
        Assert.Throws<ArgumentException>(() => app.SelectWallet(first));
        app.RemoveWallet();
        Assert.Null(app.Prefs.WalletId);
    }

    [Fact]
    public void NetworksAndNodesAreAddedEditedAndCapped()
    {
        var app = OverviewTests.NewApp();
        Assert.True(Submit(Dialogs.Network(app), "Pilot", "https://observer.example/v1"));
        var id = app.Network!.Id;
        // Passing the current profile turns the dialog into an edit: the id stays the same and no
        // second profile is added.
        Assert.True(Submit(Dialogs.Network(app, app.Network), "Pilot renamed"));
        Assert.Equal(id, app.Network!.Id);
        Assert.Single(app.Prefs.Networks);
        var refused = Dialogs.Network(app);
        Assert.False(Submit(refused, "Plain", "http://observer.example"));
        Assert.StartsWith("Use an HTTPS endpoint", refused.Error.Text);

        Assert.True(Submit(Dialogs.Node(app), "Desk", "https://node.example"));
        var node = app.Node!;
        Assert.True(Submit(Dialogs.Node(app, node), "Desk two"));
        // Only a name and an endpoint were given when the node was added, so role and platform
        // come from the dialog's defaults and survive the rename.
        Assert.Equal(("Desk two", "Observer", "Windows x64"), (app.Node!.Name, app.Node.Role, app.Node.Platform));

        // One profile exists already, so 49 more bring the count to the cap of 50.
        for (var i = 1; i < 50; i++) app.UpsertNetwork(new(Guid.NewGuid().ToString("N"), "Net " + i, "san-devnet-1", "https://observer.example"));
        Assert.Equal("The preview supports up to 50 network profiles.", Assert.Throws<ArgumentException>(() => app.UpsertNetwork(new(Guid.NewGuid().ToString("N"), "One more", "san-devnet-1", "https://observer.example"))).Message);
        app.UpsertNetwork(app.Prefs.Networks[0] with { Name = "Replaced at the cap" });
        // Updating an existing id at the cap is allowed, and the updated profile ends up last, at
        // index 49.
        Assert.Equal("Replaced at the cap", app.Prefs.Networks[49].Name);
    }

    [Fact]
    public async Task ConfigurationCheckReportsUnavailableFailedAndCancelled()
    {
        var app = OverviewTests.NewApp();
        app.UpsertNetwork(new(Guid.NewGuid().ToString("N"), "Pilot", "san-devnet-1", "https://observer.example"));
        await app.CheckConfigurationAsync(CancellationToken.None);
        Assert.Equal((ConnectionState.Unavailable, "OBSERVER_ADAPTER_UNAVAILABLE"), (app.State, app.LastCheckCode));
        app.Disconnect();
        Assert.Equal((ConnectionState.Disconnected, null), (app.State, app.LastCheckCode));
        using var cancelled = new CancellationTokenSource();
        // The token is cancelled before the call, so the check stops with a notice instead of a
        // code and the state stays Disconnected.
        cancelled.Cancel();
        await app.CheckConfigurationAsync(cancelled.Token);
        Assert.Equal((ConnectionState.Disconnected, "Configuration check cancelled."), (app.State, app.LastNotice));
        // A profile that no longer meets the rules, as an older file might hold, fails the check.
        var stale = new NetworkProfile(Guid.NewGuid().ToString("N"), "Old", "san-devnet-1", "http://observer.example");
        app.Prefs.Networks.Add(stale); app.Prefs.NetworkId = stale.Id;
        await app.CheckConfigurationAsync(CancellationToken.None);
        Assert.Equal((ConnectionState.Failed, "CONFIGURATION_CHECK_ONLY"), (app.State, app.LastCheckCode));
    }

    [Fact]
    public void SettingsAreSavedAndRefusedByTheRules()
    {
        var folder = RulesTests.Temp();
        var app = OverviewTests.NewApp(folder);
        var dialog = Dialogs.Settings(app);
        Assert.False(Submit(dialog, "http://relay.example"));
        Assert.StartsWith("Use an HTTPS relay URL", dialog.Error.Text);
        // A loopback http relay passes here, so this refusal comes from the parent-directory
        // keystore name.
        Assert.False(Submit(dialog, "http://127.0.0.1:8787", "../main.keystore.json"));
        dialog.Body.Controls.OfType<CheckBox>().First(x => x.Text == "Large text").Checked = true;
        Assert.True(Submit(dialog, "http://127.0.0.1:8787", "main.keystore.json"));
        var saved = new PreferenceStore(Path.Combine(folder, "data")).Load();
        Assert.Equal(("http://127.0.0.1:8787", "main.keystore.json", true), (saved.TestnetRelayUrl, saved.ActiveKeystoreName, saved.LargeText));
        using (OverviewTests.Form(app)) Assert.Equal(1.25f, Theme.TextScale);
        // Restores the static scale the form set, so later tests start at 1.
        Theme.TextScale = 1;
    }

    [Fact]
    public void DiagnosticsHoldNoNamesAddressesOrEndpoints()
    {
        var app = OverviewTests.NewApp();
        app.AddWallet(new(Guid.NewGuid().ToString("N"), "Secret name", DesktopController.DemoAddress, "san-devnet-1"));
        app.UpsertNetwork(new(Guid.NewGuid().ToString("N"), "Pilot", "san-devnet-1", "https://private-observer.example"));
        var text = File.ReadAllText(app.ExportDiagnostics(Path.Combine(RulesTests.Temp(), "diagnostics.json")));
        Assert.Contains("\"wallets\": 1", text);
        // Only counts appear; the wallet name, address, endpoint host and network name must not.
        foreach (var secret in new[] { "Secret name", DesktopController.DemoAddress, "private-observer", "Pilot" }) Assert.DoesNotContain(secret, text);
    }

    [Fact]
    public void AboutShowsTheBuildAndTheExecutableHash()
    {
        using var form = OverviewTests.Form(OverviewTests.NewApp());
        form.Show();
        OverviewTests.Click(form, "About");
        Assert.Contains(OverviewTests.All(form), c => c.Text == BuildInfo.Version);
        Assert.Contains(OverviewTests.All(form), c => c is TextBox && c.Text == BrandAssets.ExecutableHash());
    }

    [Fact]
    public void HardwareCatalogueListsEachPlatformAndFailsEmpty()
    {
        var items = HardwareCatalogue.Load();
        // Every catalogue platform name must pass the node rules as a platform value.
        Assert.All(items, x => Assert.Null(InputRules.NodeError(new("id", "Node", "https://node.example", "Observer", x.Name, ""))));
        Assert.Equal(5, items.Count);
        var path = Path.Combine(AppContext.BaseDirectory, "assets", "catalog", "hardware.json");
        var shipped = File.ReadAllText(path);
        // The shipped file is overwritten in place, so the finally block puts its text back
        // whatever fails.
        try
        {
            File.WriteAllText(path, "[{\"Id\": ");
            Assert.Empty(HardwareCatalogue.Load());
            // The padded file still parses as JSON, yet 65,536 extra spaces get it refused like
            // the truncated and missing ones.
            File.WriteAllText(path, shipped + new string(' ', 65_536));
            Assert.Empty(HardwareCatalogue.Load());
            File.Delete(path);
            Assert.Empty(HardwareCatalogue.Load());
        }
        finally { File.WriteAllText(path, shipped); }
    }
}
