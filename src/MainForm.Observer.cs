/*
 * Builds the observer page from LocalObserver's availability, status, code and last verified tip,
 * and starts its two long-running actions, snapshot verification and refresh, through
 * RunCancellable. Cancel on the rebuilt page can then stop them. A button that cannot be used is
 * replaced by a disabled one that carries its reason.
 */
namespace SanDesktop;

/// <summary>
/// The observer page: a snapshot file verified by the operator's bundle, or a refresh from the
/// pinned or invited manifest URL. LocalObserver reports status and code; the page only shows them.
/// </summary>
sealed partial class MainForm
{
    private void Observer(StackPanel p)
    {
        // LastTip is read once, so the height, hash, root and time all come from the same tip
        // object. A null tip shows "None".
        var observer = app.Observer; var tip = observer.LastTip;
        p.Controls.Add(Ui.Text("Observer", 22, Theme.Text, true));
        p.Controls.Add(Ui.Text(Capabilities.ObserverReason, 10));
        p.Controls.Add(Ui.Metrics(
            ("Bundle", observer.Available ? "Present" : "Missing", observer.Available ? "Operator-provisioned verifier bundle in observer/." : "No verifier bundle in observer/ beside the preview."),
            ("Status", observer.Status, observer.Code ?? "No code"),
            ("Tip", tip is null ? "None" : $"Height {tip.Height}", tip is null ? "No snapshot verified yet." : $"Tip hash {tip.Hash}\nState root {tip.Root}\nChecked {tip.CheckedAt:u}")));
        // This one reason text is shared by both bundle-dependent buttons.
        const string missing = "Requires the operator-provisioned verifier bundle in observer/.";
        // RunCancellable sets running before it rebuilds, so while a verify or refresh runs the
        // page shows a live Cancel.
        p.Controls.Add(Ui.Actions(
            !observer.Available ? Ui.Disabled("Verify snapshot file…", missing) : new ActionButton("Verify snapshot file…", VerifySnapshot, true),
            !observer.Available ? Ui.Disabled("Refresh", missing) : new ActionButton("Refresh", () => RunCancellable(observer.RefreshAsync)),
            running is null ? Ui.Disabled("Cancel", "Nothing is running.") : new ActionButton("Cancel", running.Cancel)));
    }

    private void VerifySnapshot()
    {
        using var dialog = new OpenFileDialog { Filter = "Snapshot (*.json)|*.json|All files|*.*" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The path is copied to a local because the task keeps it, while the dialog is disposed
        // when this method returns.
        var path = dialog.FileName;
        RunCancellable(token => app.Observer.VerifyAsync(path, token));
    }
}
