namespace SanDesktop;

internal static class Program
{
    /// <summary>
    /// Everything lives under the preview folder: data/ for preferences, wallets and observer
    /// state, observer/ for the operator's verifier bundle.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var root = AppContext.BaseDirectory;
        var store = new PreferenceStore(Path.Combine(root, "data"));
        // Text scale and focus style are set before the first control, the invite dialog, is built.
        MainForm.ApplyTheme(store.Load());
        var (bundle, observerData) = (Path.Combine(root, "observer"), Path.Combine(root, "data", "observer"));
        // An invite from the environment is taken once; without one, a present bundle asks for it.
        var access = ObserverAccess.TakeFromEnvironment();
        if (access is null && new LocalObserver(bundle, observerData).Available) access = Dialogs.ObserverInvite();
        var app = new DesktopController(store, new LocalObserver(bundle, observerData, access: access), new UnavailableObserverAdapter());
        Application.Run(new MainForm(app, new WalletVault(Path.Combine(root, "san-layer1.exe"), Path.Combine(root, "data", "wallets"))));
    }
}
