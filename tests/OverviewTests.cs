/*
 * Builds a desktop controller and main form over a fresh temporary folder and drives them as a
 * user would, clicking buttons found by their text and reading labels back. NewApp, Form, All and
 * Click are shared with the other test classes. The assembly-wide switch runs every test one at a
 * time, which the static Theme.TextScale and the shipped catalogue file that tests change depend
 * on.
 */
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SanDesktop.Tests;

public class OverviewTests
{
    internal static DesktopController NewApp(string? folder = null)
    {
        folder ??= RulesTests.Temp();
        return new DesktopController(new PreferenceStore(Path.Combine(folder, "data")), new LocalObserver(Path.Combine(folder, "observer"), Path.Combine(folder, "data", "observer")), new UnavailableObserverAdapter());
    }

    internal static MainForm Form(DesktopController app) => new(app, new WalletVault(Path.Combine(app.Store.DirectoryPath, "san-layer1.exe"), Path.Combine(app.Store.DirectoryPath, "wallets")));

    /// <summary>
    /// Walks the control tree depth first, yielding each control before its children.
    /// </summary>
    internal static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    internal static void Click(Form form, string text)
    {
        All(form).OfType<ActionButton>().First(b => b.Text == text).PerformClick();
        // Pumps pending window messages so the click's effects are on screen before the assertions
        // read them.
        Application.DoEvents();
    }

    [Fact]
    public void DemoShowsTheDemoBalanceAndTransactions()
    {
        var app = NewApp();
        using var form = Form(app);
        form.Show();
        Assert.Contains(All(form), c => c.Text == "Unavailable");
        Click(form, "Open demo");
        Assert.Contains(All(form), c => c.Text == "123.456789012 SAN");
        Assert.Equal(3, All(form).Count(c => c.Text.Contains("demo-tx-")));
        app.Prefs.HideBalances = true;
        Click(form, "Close demo");
        Assert.Contains(All(form), c => c.Text == "Hidden");
    }

    [Fact]
    public void SendDraftShowsExactNanoUnitsAndRefusesAnEmptyRecipient()
    {
        using var dialog = Dialogs.SendDraft(false);
        var fields = dialog.Body.Controls.OfType<TextBox>().ToArray();
        fields[1].Text = "1.5";
        Assert.False(dialog.TrySubmit());
        Assert.Equal("Enter a valid SAN public recipient address.", dialog.Error.Text);
        fields[0].Text = DesktopController.DemoPeer;
        Assert.True(dialog.TrySubmit());
        Assert.Contains(dialog.Body.Controls.OfType<Label>(), l => l.Text.Contains("Base units: 1500000000 nanoSAN"));
    }
}
