using System.Reflection;
using System.Speech.Synthesis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using brimeVel.Client.Core;
using brimeVel.Client.UI.About;
using brimeVel.Client.UI.Controls;
using brimeVel.Client.UI.Editors;
using brimeVel.Client.UI.Profiles;
using brimeVel.Client.UI.Session;
using brimeVel.Client.UI.Settings;
using brimeVel.Client.UI.Toolbars;

namespace brimeVel.Client.UI;

/// <summary>
/// Host window for brimeVel Client. Owns the tab collection and the user-facing
/// chrome (menu bar, tab control, Help menu). Everything that pertains to a
/// specific MUD connection lives inside a <see cref="SessionTabView"/>;
/// switching tabs is just selection.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The text after '+' (e.g. "1.2.0+abc123" becomes "1.2.0") is stripped from the informational
    /// version. If that attribute is absent, the three-part assembly version is used, then a fixed
    /// fallback.
    /// </summary>
    internal static readonly string AppVersion =
        Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion.Split('+')[0]
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)
        ?? "0.1";

    private SessionTabView? ActiveTab =>
        (SessionTabs.SelectedItem as TabItem)?.Content as SessionTabView;

    /// <summary>All tab views currently in the collection, in tab order.</summary>
    private IEnumerable<SessionTabView> AllTabs => _tabItems.Keys;

    /// <summary>Cached app settings used to seed initial session pools.</summary>
    private ClientSettings _appSettings = SettingsService.Load();

    // --- Tab bookkeeping ---

    private readonly Dictionary<SessionTabView, TabItem> _tabItems = new();
    /// <summary>
    /// The header pieces are kept so OnTabHeaderChanged can restyle the dot and label without
    /// walking the visual tree. Entries are added in BuildTabHeader and removed in CloseTab.
    /// </summary>
    private readonly Dictionary<SessionTabView, (Ellipse Dot, TextBlock Label)> _tabHeaders = new();

    /// <summary>
    /// Reverse index from profile id to the SessionTabView currently running
    /// that profile. Used by <see cref="TopToolbarControl.FindOpenTab"/> so
    /// the profile-switcher popup can show the green dot and switch to the
    /// existing tab instead of opening a duplicate.
    /// </summary>
    private readonly Dictionary<Guid, SessionTabView> _openByProfileId = new();

    /// <summary>
    /// Last-toggled visibility of the right-dock panes (set via the View
    /// menu). New tabs are seeded with these values so menu state stays
    /// coherent across the whole window.
    /// </summary>
    private bool _mapVisibleDefault = true;
    /// <summary>
    /// These are written only by the View menu handlers and read in NewTab, so a new tab matches
    /// whatever the menu currently shows.
    /// </summary>
    private bool _charInfoVisibleDefault = true;

    public MainWindow()
    {
        InitializeComponent();

        // Apply user-customized ANSI palette once at startup. OutputView reads
        // a process-wide static, so once is enough — every OutputView in every
        // tab picks up the same palette.
        OutputView.ApplyCustomColors(_appSettings.AnsiColors ?? new string[16]);

        // Wire the toolbar's profile dropdown to the cross-tab lookup so the
        // "already connected" marker and the jump-to-existing-tab semantics work.
        TopToolbarControl.FindOpenTab = FindOpenTabForProfile;
        TopToolbarControl.SettingsClosed += ReapplySettings;
        TopToolbarControl.AlreadyOpenRequested += (tab) =>
        {
            if (_tabItems.TryGetValue(tab, out var tabItem))
                SessionTabs.SelectedItem = tabItem;
        };

        // Auto-open every profile flagged AutoConnect. If none, fall back to
        // a single empty tab.
        var autoOpenProfiles = ProfileService.Load().Where(p => p is { AutoConnect: true }).ToList();
        if (autoOpenProfiles.Count > 0)
        {
            foreach (var p in autoOpenProfiles)
            {
                // Each NewTab call selects its own tab, so after this loop the last profile's tab
                // is selected. The explicit SelectedIndex = 0 below overrides that.
                var tab = NewTab();
                // Resolve per-profile auto-login credentials before the connect
                // kicks off.
                _ = tab.Session.ConnectAsync(p, AutoLoginResolver.Resolve(p, this));
            }

            // Land focus on the first tab so the initial connection's output
            // and input are front-and-center.
            SessionTabs.SelectedIndex = 0;
        }
        else
        {
            NewTab();
        }

        UpdateTitle();
    }

    private void UpdateTitle(string? mudLabel = null)
    {
        Title = string.IsNullOrEmpty(mudLabel)
            ? $"brimeVel Client {AppVersion} — Not Connected"
            : $"brimeVel Client {AppVersion} — {mudLabel}";
    }

    // --- Tab lifecycle ---

    /// <summary>Create a new tab, append it, and select it.</summary>
    private SessionTabView NewTab()
    {
        var view = new SessionTabView(_appSettings);
        // The RightDock panes are seeded before the tab is added, so a new tab never briefly shows
        // panes the View menu has hidden.
        view.RightDock.ToggleMap(_mapVisibleDefault);
        view.RightDock.ToggleCharacter(_charInfoVisibleDefault);

        var header = BuildTabHeader(view);
        var tab = new TabItem
        {
            Content = view,
            Header = header,
        };
        _tabItems[view] = tab;

        view.HeaderChanged += OnTabHeaderChanged;

        // When this tab actually connects, register it in the cross-tab index
        // so other tabs' profile dropdowns can show the marker and route the
        // user back here if they pick the same profile.
        view.Session.OnConnected += () => Dispatcher.InvokeAsync(() => TrackProfileOpen(view));
        view.Session.OnDisconnected += () => Dispatcher.InvokeAsync(() => UntrackProfileOpen(view));

        // Session control callbacks bound to this specific tab.
        view.Session.Interpreter.SessionInfoProvider = () =>
        {
            var p = view.Session.ActiveProfile;
            return p is not null ? $"{p.Name} ({p.Host}:{p.Port})" : "Not connected";
        };
        view.Session.Interpreter.ListOpenSessions = () =>
            AllTabs.Where(t => t != view).Select(t => t.DisplayName).ToList();
        // This lookup is case-insensitive and takes the first tab in dictionary order when several
        // share a display name. It returns false when no tab matches.
        view.Session.Interpreter.RequestSwitchSession = (name) =>
        {
            var target = AllTabs.FirstOrDefault(t => string.Equals(t.DisplayName, name, StringComparison.OrdinalIgnoreCase));
            if (target is null || !_tabItems.TryGetValue(target, out var tabItem)) return false;
            SessionTabs.SelectedItem = tabItem;
            return true;
        };
        // The profile is built ad hoc, so it carries a fresh id (if ConnectionProfile assigns one)
        // and never matches a saved profile in the open-tab index. No auto-login credentials are
        // resolved for it.
        view.Session.Interpreter.RequestNewSession = (name, host, port) =>
        {
            var profile = new ConnectionProfile { Name = name, Host = host, Port = port };
            var newTab = NewTab();
            _ = newTab.Session.ConnectAsync(profile);
        };

        // Adding and selecting the tab raises SelectionChanged, which rebinds the toolbar to this
        // session. That is why the handlers above are wired first.
        SessionTabs.Items.Add(tab);
        SessionTabs.SelectedItem = tab;
        return view;
    }

    private void CloseTab(SessionTabView view)
    {
        if (!_tabItems.TryGetValue(view, out var tab)) return;

        // Disposal is not awaited. The tab leaves the index and the UI right away, and any later
        // OnDisconnected callback finds nothing to remove.
        view.DisposeSessionAsync();   // fire-and-forget: cleanup can race the UI
        UntrackProfileOpen(view);     // clear the cross-tab dropdown marker
        view.HeaderChanged -= OnTabHeaderChanged;

        SessionTabs.Items.Remove(tab);
        _tabItems.Remove(view);
        _tabHeaders.Remove(view);

        // Keep the app alive with one entry — closing the last tab auto-spawns
        // a fresh one rather than dropping the user into an empty window.
        if (SessionTabs.Items.Count == 0)
            NewTab();
    }

    /// <summary>
    /// Build a compact tab header: a 8 px status dot, a label bound to the
    /// view's <see cref="SessionTabView.DisplayName"/>, and a small close X.
    /// Wired here so the visuals stay isolated from XAML.
    /// </summary>
    private FrameworkElement BuildTabHeader(SessionTabView view)
    {
        var dot = new Ellipse
        {
            Width = 8, Height = 8,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Fill = new SolidColorBrush(Color.FromRgb(136, 136, 136)),
        };

        var label = new TextBlock
        {
            Text = view.DisplayName,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };

        var close = new Button
        {
            Content = "✕",
            Width = 18,
            Height = 18,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Focusable = false,
        };
        close.Click += (_, _) => CloseTab(view);

        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        panel.Children.Add(dot);
        panel.Children.Add(label);
        panel.Children.Add(close);

        // This is registered before the header is returned, so HeaderChanged can update it as soon
        // as the view raises it.
        _tabHeaders[view] = (dot, label);
        return panel;
    }

    private void OnTabHeaderChanged(SessionTabView view)
    {
        if (_tabHeaders.TryGetValue(view, out var pieces))
        {
            pieces.Label.Text = view.DisplayName;
            pieces.Dot.Fill = new SolidColorBrush(view.IsConnected
                ? Color.FromRgb(0x22, 0x8B, 0x22)
                : Color.FromRgb(0x88, 0x88, 0x88));
        }

        // Mirror the active tab's state into the window title.
        if (ActiveTab == view)
            UpdateTitle(view.IsConnected ? view.DisplayName : null);
    }

    private void TrackProfileOpen(SessionTabView view)
    {
        var p = view.Session.ActiveProfile;
        if (p is not null) _openByProfileId[p.Id] = view;
    }

    private void UntrackProfileOpen(SessionTabView view)
    {
        // Each tab is the value of at most one entry, because TrackProfileOpen overwrites by
        // profile id. If the tab is not in the index, FirstOrDefault yields a default pair whose
        // key is Guid.Empty, so this is a no-op for untracked tabs.
        var (key, _) = _openByProfileId.FirstOrDefault(kv => kv.Value == view);
        if (key != Guid.Empty) _openByProfileId.Remove(key);
    }

    private SessionTabView? FindOpenTabForProfile(ConnectionProfile profile)
        => _openByProfileId.TryGetValue(profile.Id, out var v) ? v : null;

    private void SessionTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var view = ActiveTab;
        // This is null while the collection is briefly empty during CloseTab. Returning keeps the
        // previous toolbar binding until the replacement tab is selected.
        if (view is null) return;

        // Re-bind the toolbar to the newly selected tab's session, then
        // mirror its profile in the dropdown.
        TopToolbarControl.Initialize(view.Session);
        TopToolbarControl.SyncToProfile(view.Session.ActiveProfile);

        UpdateTitle(view.IsConnected ? view.DisplayName : null);
    }

    // --- Custom title bar (window chrome) ---

    private void TitleBar_Minimize(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);
    private void TitleBar_MaximizeRestore(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void TitleBar_Close(object sender, RoutedEventArgs e) => SystemCommands.CloseWindow(this);

    // --- Keyboard ---

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Tab-level shortcuts that don't require a current tab.
        if (e.Key == Key.T && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            NewTab();
            return;
        }

        // Ctrl+F toggles the in-pane search bar of the active tab.
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            ActiveTab?.OutputPane.ToggleSearch();
            return;
        }

        // Macros fire regardless of focus — the user might be typing in the
        // input row of any tab. Route based on the *active* tab so a Ctrl+F1
        // in tab B fires B's macros.
        var view = ActiveTab;
        if (view is null) return;

        // A null result means the key combination has no macro name, so the event stays unhandled
        // and normal input proceeds.
        var macroName = MacroKeys.ToMacroName(e.Key == Key.System ? e.SystemKey : e.Key, Keyboard.Modifiers);
        if (macroName == null) return;

        // The key is consumed only when a macro actually fired. Unbound keys keep reaching the
        // focused control.
        if (view.Session.Interpreter.FireMacro(macroName))
            e.Handled = true;
    }

    // --- Menu handlers ---

    private void Menu_NewTab(object sender, RoutedEventArgs e) => NewTab();

    private void Menu_CloseTab(object sender, RoutedEventArgs e)
    {
        if (ActiveTab is { } v) CloseTab(v);
    }

    private void Menu_Connect(object sender, RoutedEventArgs e)
    {
        // The toolbar owns the connect action; it works on the profile
        // selected in its dropdown, which follows the active tab.
        TopToolbarControl.TriggerConnect();
    }

    private void Menu_Disconnect(object sender, RoutedEventArgs e)
    {
        ActiveTab?.Session.Disconnect();
    }

    private void Menu_Settings(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks, so the reload below runs only after the dialog closes, whether it was
        // saved or cancelled.
        var dialog = new SettingsWindow { Owner = this };
        dialog.ShowDialog();
        ReapplySettings();
    }

    /// <summary>Also run when the toolbar's Settings window closes.</summary>
    private void ReapplySettings()
    {
        // Reload the settings so future tabs read the fresh copy, and
        // re-apply them to every open tab.
        _appSettings = SettingsService.Load();
        foreach (var tab in AllTabs)
            tab.ApplySettings(_appSettings);

        Activate();
        ActiveTab?.FocusInput();
    }

    private void Menu_Exit(object sender, RoutedEventArgs e)
    {
        Application.Current.Shutdown();
    }

    private void Menu_Profiles(object sender, RoutedEventArgs e)
    {
        // The taskbar owns the profile picker — same modal, just opened from
        // the menu so users without a visible taskbar still have access.
        TopToolbarControl.TriggerOpenProfiles();
    }

    private void Menu_Aliases(object sender, RoutedEventArgs e)
    {
        if (ActiveTab is not { } tab) return;
        OpenEditor(new AliasEditor(tab.Session.Interpreter, tab.Session.ActiveProfile));
    }

    private void Menu_Events(object sender, RoutedEventArgs e)
    {
        if (ActiveTab is not { } tab) return;
        OpenEditor(new EventEditor(tab.Session.Interpreter, tab.Session.ActiveProfile));
    }

    private void Menu_Timers(object sender, RoutedEventArgs e)
    {
        if (ActiveTab is not { } tab) return;
        OpenEditor(new TickerEditor(tab.Session.Interpreter, tab.Session.ActiveProfile));
    }

    private void Menu_Macros(object sender, RoutedEventArgs e)
    {
        if (ActiveTab is not { } tab) return;
        OpenEditor(new MacroEditor(tab.Session.Interpreter, tab.Session.ActiveProfile));
    }

    private void Menu_Triggers(object sender, RoutedEventArgs e)
    {
        if (ActiveTab is not { } tab) return;
        OpenEditor(new TriggerEditor(tab.Session.Interpreter, tab.Session.ActiveProfile));
    }

    private void Menu_Variables(object sender, RoutedEventArgs e)
    {
        if (ActiveTab is not { } tab) return;
        OpenEditor(new VariableEditor(tab.Session.Interpreter, tab.Session.ActiveProfile));
    }

    private void Menu_Scripts(object sender, RoutedEventArgs e)
    {
        if (ActiveTab is not { } tab) return;
        OpenEditor(new ScriptEditor(tab.Session.Interpreter));
    }

    private void OpenEditor(Window w)
    {
        // The editor is modeless with an owner. It stays above this window and closes with it, and
        // it is bound to the tab that was active when opened even if the user switches tabs.
        w.Owner = this;
        w.Closed += (_, _) =>
        {
            Activate();
            ActiveTab?.FocusInput();
        };
        w.Show();
    }

    private void Menu_About(object sender, RoutedEventArgs e)
    {
        var dialog = new AboutWindow { Owner = this };
        dialog.ShowDialog();
    }

    // --- View menu toggles ---

    private void Menu_ToggleMap(object sender, RoutedEventArgs e)
    {
        // IsCheckable has already flipped IsChecked before Click fires, so this reads the new
        // state.
        _mapVisibleDefault = MenuViewMap.IsChecked;
        foreach (var tab in AllTabs)
            tab.RightDock.ToggleMap(_mapVisibleDefault);
    }

    private void Menu_ToggleCharacterInfo(object sender, RoutedEventArgs e)
    {
        _charInfoVisibleDefault = MenuViewCharacterInfo.IsChecked;
        foreach (var tab in AllTabs)
            tab.RightDock.ToggleCharacter(_charInfoVisibleDefault);
    }

    private void Menu_ToggleTaskbar(object sender, RoutedEventArgs e)
    {
        TopToolbarControl.Visibility = MenuViewTaskbar.IsChecked
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
}
