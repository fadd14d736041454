namespace SanDesktop;

internal static class Program
{
    /// <summary>
    /// Everything lives under the preview folder: data/ for preferences and observer state,
    /// observer/ for the operator's verifier bundle.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var root = AppContext.BaseDirectory;
        var observer = new LocalObserver(Path.Combine(root, "observer"), Path.Combine(root, "data", "observer"), access: ObserverAccess.TakeFromEnvironment());
        var app = new DesktopController(new PreferenceStore(Path.Combine(root, "data")), observer, new UnavailableObserverAdapter());
        Application.Run(new MainForm(app));
    }
}
