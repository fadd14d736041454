namespace SanDesktop;

/// <summary>
/// The main window: a navigation column and one scrolling page that is rebuilt from the
/// controller's state after every action, so nothing on screen outlives the state it shows.
/// </summary>
sealed partial class MainForm : Form
{
    private readonly DesktopController app;
    private readonly WalletVault vault;
    private readonly StackPanel page = new() { Location = new(32, 24) };
    private Action<StackPanel> current;

    public MainForm(DesktopController app, WalletVault vault)
    {
        (this.app, this.vault, current) = (app, vault, Overview);
        // Text scale and focus style must be set before any control below takes its font.
        ApplyTheme(app.Prefs);
        Text = "SAN Desktop"; BackColor = Theme.Background; ForeColor = Theme.Text; Font = Theme.Font();
        ClientSize = new(1180, 780); MinimumSize = new(900, 600); StartPosition = FormStartPosition.CenterScreen;
        Icon = BrandAssets.LoadIcon() ?? Icon;
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        scroll.Controls.Add(page); scroll.Resize += (_, _) => FitPage(scroll);
        var nav = new StackPanel { AutoSize = false, Dock = DockStyle.Left, Width = 240, Padding = new(20), BackColor = Theme.Surface };
        nav.Controls.Add(Ui.Brand("SAN_Logo_Horizontal_Dark.png", 56));
        foreach (var (name, build) in new (string, Action<StackPanel>)[] { ("Overview", Overview), ("Wallets", Wallets), ("Networks", Networks), ("Nodes", Nodes), ("Settings", Settings), ("Observer", Observer), ("Testnet", Testnet), ("About", About), ("Hardware", Hardware) })
            nav.Controls.Add(new ActionButton(name, () => { current = build; Rebuild(); }));
        Controls.Add(scroll); Controls.Add(nav);
        Rebuild();
    }

    internal static void ApplyTheme(Preferences prefs) { Theme.TextScale = prefs.LargeText ? 1.25f : 1; Theme.StrongFocus = prefs.StrongFocus; }

    private static void FitPage(Panel scroll)
    {
        var width = Math.Max(320, scroll.ClientSize.Width - 64);
        scroll.Controls[0].MinimumSize = new(width, 0); scroll.Controls[0].MaximumSize = new(width, 0);
    }

    /// <summary>
    /// Runs a user action; a refusal (ArgumentException, or a tool or relay failure) becomes an
    /// error notice. The page is rebuilt afterwards, outside the click that started it.
    /// </summary>
    private void Act(Action action)
    {
        try { action(); }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or IOException or ObserverFailure) { app.Notice(e.Message, true); }
        BeginInvoke(new Action(Rebuild));
    }

    private async void ActAsync(Func<Task> action)
    {
        try { await action(); }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or IOException or ObserverFailure or HttpRequestException or TaskCanceledException) { app.Notice(e.Message, true); }
        if (!IsDisposed) Rebuild();
    }

    /// <summary>
    /// The one long-running action at a time (a check, a verification, a relay or tool call); its
    /// page offers Cancel while it runs.
    /// </summary>
    private CancellationTokenSource? running;

    private void RunCancellable(Func<CancellationToken, Task> action) => ActAsync(async () =>
    {
        using var source = running = new CancellationTokenSource();
        Rebuild();
        try { await action(source.Token); }
        finally { running = null; }
    });

    private void Rebuild()
    {
        ApplyTheme(app.Prefs);
        page.SuspendLayout();
        foreach (var control in page.Controls.Cast<Control>().ToList()) control.Dispose();
        if (app.Store.Warning is not null) page.Controls.Add(Ui.Text(app.Store.Warning, 10, Theme.Amber));
        if (app.Prefs.Notifications && app.LastNotice is not null) page.Controls.Add(Ui.Text(app.LastNotice, 10, app.LastNoticeIsError ? Theme.Amber : Theme.Cyan));
        current(page);
        page.ResumeLayout();
    }

    private void Overview(StackPanel p)
    {
        p.Controls.Add(Ui.Text("Overview", 22, Theme.Text, true));
        p.Controls.Add(Ui.Metrics(
            ("Balance", app.BalanceText, app.BalanceStatus),
            ("Connection", app.State.ToString(), app.LastCheckCode ?? "No check has run."),
            ("Account", app.Demo ? "Demo" : app.Wallet?.Name ?? "None", app.Demo ? DesktopController.DemoAddress : app.Wallet?.Address ?? "Add a watch-only wallet.")));
        p.Controls.Add(Ui.Actions(
            new ActionButton(app.Demo ? "Close demo" : "Open demo", () => Act(() => app.SetDemo(!app.Demo)), true),
            new ActionButton("Send draft…", () => { using var dialog = Dialogs.SendDraft(app.Demo); dialog.ShowDialog(this); })));
        var transactions = Ui.Card("Transactions", app.Transactions.Count == 0 ? "No transactions to show." : null);
        foreach (var t in app.Transactions)
            transactions.Controls.Add(Ui.Text($"{t.Direction} {InputRules.FormatAmount(t.Nanos)} SAN · height {t.Height} · {t.Time?.ToString("u") ?? "time unknown"} · {t.Status}\n{t.Identifier} · {t.Counterparty}", 9));
        p.Controls.Add(transactions);
        var activity = Ui.Card("Activity", app.Activity.Count == 0 ? "No activity yet." : null);
        foreach (var line in app.Activity) activity.Controls.Add(Ui.Text(line, 9));
        p.Controls.Add(activity);
    }
}
