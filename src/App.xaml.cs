/*
 * Reads the saved theme name at startup and applies it by swapping out every merged resource
 * dictionary whose source ends in "Theme.xaml" for the one mapped from that name.
 */
using System.Linq;
using System.Windows;
using brimeVel.Client.Core;

namespace brimeVel.Client;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ApplyTheme(SettingsService.Load().Theme);
    }

    /// <summary>
    /// Swaps the active theme dictionary for the one matching the given name.
    /// Unknown names fall back to the boring theme.
    /// </summary>
    public static void ApplyTheme(string themeName)
    {
        // Each theme accepts two names, e.g. "Dark" and "Cartographer (Dark)" both load
        // DarkTheme.xaml.
        var uri = themeName switch
        {
            "Cartographer (Dark)" or "Dark" => new Uri("UI/Themes/DarkTheme.xaml", UriKind.Relative),
            "Ledger (Light)" or "Light" => new Uri("UI/Themes/LightTheme.xaml", UriKind.Relative),
            "Bubblegum (Light)" or "Sam Mode" => new Uri("UI/Themes/BubblegumTheme.xaml", UriKind.Relative),
            _ => new Uri("UI/Themes/BoringTheme.xaml", UriKind.Relative),
        };

        var merged = Current.Resources.MergedDictionaries;
        // Matching by suffix, ignoring case, removes every earlier theme so repeated calls never
        // stack them; dictionaries without a Source stay. ToList copies the matches first, because
        // the collection can't be changed while it is being enumerated.
        var oldThemes = merged
            .Where(d => d.Source != null && d.Source.OriginalString.EndsWith("Theme.xaml", StringComparison.OrdinalIgnoreCase))
            .ToList();
        foreach (var dict in oldThemes)
            merged.Remove(dict);

        merged.Add(new ResourceDictionary { Source = uri });
    }
}
