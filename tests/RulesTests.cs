/*
 * Checks the input rules for addresses, amounts, names, relay URLs and keystore filenames. It also
 * checks the preference store's save, load and recovery from a file it cannot read. Temp gives
 * every caller its own new folder under the system temp path.
 */
namespace SanDesktop.Tests;

public class RulesTests
{
    [Fact]
    public void InputRulesAcceptOnlyWhatTheChainAccepts()
    {
        Assert.True(InputRules.PublicAddress(DesktopController.DemoAddress));
        Assert.False(InputRules.PublicAddress(OffCurve));
        Assert.False(InputRules.PublicAddress(DesktopController.DemoAddress.ToUpperInvariant()));
        // Amounts carry at most nine decimals: 1.123456789 becomes 1,123,456,789 nanoSAN, while a
        // tenth decimal or a zero amount is refused.
        Assert.True(InputRules.TryAmount("1.123456789", out var nanos) && nanos == 1_123_456_789);
        Assert.False(InputRules.TryAmount("1.1234567891", out _));
        Assert.False(InputRules.TryAmount("0.000000000", out _));
        // This is one more than UInt64.MaxValue in nanoSAN, so it overflows and is refused.
        Assert.False(InputRules.TryAmount("18446744073.709551616", out _));
        Assert.Equal("1.000000007", InputRules.FormatAmount(1_000_000_007));
        Assert.False(InputRules.Name(" padded"));
        Assert.False(InputRules.Name(new string('a', 61)));
        Assert.True(InputRules.TestnetRelayUrlValid("http://127.0.0.1:8787"));
        Assert.False(InputRules.TestnetRelayUrlValid("http://relay.example"));
        Assert.False(InputRules.TestnetRelayUrlValid("https://relay.example/?code=1"));
        Assert.True(InputRules.SafeKeystoreFilename("main.keystore.json"));
        Assert.False(InputRules.SafeKeystoreFilename("../main.keystore.json"));
        Assert.False(InputRules.SafeKeystoreFilename("main.json"));
    }

    internal const string OffCurve = "0200000000000000000000000000000000000000000000000000000000000000";

    [Fact]
    public void PreferencesRoundTripAndKeepAnUnreadableFileAside()
    {
        var folder = Temp();
        var store = new PreferenceStore(folder);
        store.Save(new Preferences { HideBalances = true, RefreshSeconds = 120 });
        var loaded = new PreferenceStore(folder).Load();
        Assert.True(loaded.HideBalances);
        Assert.Equal(120, loaded.RefreshSeconds);

        // An unknown property makes the file unreadable: Load falls back to defaults and sets
        // Warning.
        File.WriteAllText(Path.Combine(folder, "preferences.json"), "{\"Unknown\": 1}");
        var broken = new PreferenceStore(folder);
        Assert.False(broken.Load().HideBalances);
        Assert.NotNull(broken.Warning);
        broken.Save(new Preferences());
        Assert.Null(broken.Warning);
        // Saving clears the warning and leaves the unreadable content, unchanged, in a side file.
        Assert.Equal("{\"Unknown\": 1}", File.ReadAllText(Directory.GetFiles(folder, "preferences-unreadable-*.json").Single()));
    }

    internal static string Temp() { var path = Path.Combine(Path.GetTempPath(), "san-tests-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }
}
