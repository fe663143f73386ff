/*
 * Toolbar that works against a SessionManager. It lists the saved connection profiles in a combo
 * box and connects or disconnects the session with the selected one. It also opens editor windows
 * over the session's interpreter, opens or creates database files, and shows the interpreter's
 * script buttons. Initialize must be called with a session before the connect, editor and
 * button-state logic does anything; calling it again detaches the handlers from the previous
 * session. Event handlers go through the Dispatcher before touching controls. The combo selection
 * drives which buttons are enabled and the automatic loading of a profile's database into the
 * shared DatabaseManager.Current.
 */
using System.Windows;
using System.Windows.Controls;
using brimeVel.Client.UI.Settings;
using brimeVel.Client.Core;
using brimeVel.Client.UI.Profiles;
using brimeVel.Client.UI.Session;
using brimeVel.Client.Core.Database;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System;
using brimeVel.Client.UI.Editors;

namespace brimeVel.Client.UI.Toolbars
{
    public partial class TopToolbar : UserControl
    {
        /// <summary>
        /// Null until Initialize runs; most handlers return early while it is null.
        /// </summary>
        private SessionManager? _session;
        /// <summary>
        /// The delegates are stored so the same instances can be removed with -= on re-initialize,
        /// because a fresh lambda would not match the one that was added.
        /// </summary>
        private Action? _onConnectedHandler;
        private Action? _onDisconnectedHandler;
        private Action? _onButtonsChangedHandler;
        /// <summary>
        /// Ensures the static DatabaseManager.ActiveChanged subscription is added only once per
        /// toolbar, however often Initialize is called.
        /// </summary>
        private bool _dbActiveChangedHooked;
        /// <summary>
        /// Supplied by the host. Both an unset delegate and a null result mean no tab is open for
        /// the profile.
        /// </summary>
        public System.Func<ConnectionProfile, SessionTabView?>? FindOpenTab { get; set; }
        public event Action<SessionTabView>? AlreadyOpenRequested;

        /// <summary>
        /// Bound as the combo's ItemsSource, so clearing and refilling it updates the combo in
        /// place.
        /// </summary>
        private readonly ObservableCollection<ConnectionProfile> _profiles = new();

        public TopToolbar()
        {
            InitializeComponent();
            ProfileCombo.ItemsSource = _profiles;
            // The selection change raised here can already queue an automatic database load, while
            // button states wait until Initialize sets _session.
            RefreshProfiles();
        }

        public void Initialize(SessionManager session)
        {
            // Unhook from previous session if re-initializing
            if (_session != null)
            {
                if (_onConnectedHandler != null)
                    _session.OnConnected -= _onConnectedHandler;
                if (_onDisconnectedHandler != null)
                    _session.OnDisconnected -= _onDisconnectedHandler;
                if (_onButtonsChangedHandler != null)
                    _session.Interpreter.ButtonsChanged -= _onButtonsChangedHandler;
            }
            _session = session;

            _onConnectedHandler    = () => Dispatcher.InvokeAsync(UpdateButtons);
            _onDisconnectedHandler = () => Dispatcher.InvokeAsync(UpdateButtons);
            _session.OnConnected    += _onConnectedHandler;
            _session.OnDisconnected += _onDisconnectedHandler;
            // The session's #button buttons follow additions and removals.
            _onButtonsChangedHandler = () => Dispatcher.InvokeAsync(UpdateScriptButtons);
            _session.Interpreter.ButtonsChanged += _onButtonsChangedHandler;
            // Fills the script buttons at once, so buttons that already exist show before any
            // ButtonsChanged event fires.
            UpdateScriptButtons();

            if (!_dbActiveChangedHooked)
            {
                DatabaseManager.ActiveChanged += () => Dispatcher.InvokeAsync(UpdateButtons);
                _dbActiveChangedHooked = true;
            }

            UpdateButtons();
        }

        /// <summary>Syncs the toolbar's primary profile selection to the given profile.</summary>
        public void SyncToProfile(ConnectionProfile p)
        {
            if (p == null) return;
            // Matches by Id rather than by reference because the combo holds its own loaded
            // instances. An unknown Id leaves the selection unchanged.
            var match = _profiles.FirstOrDefault(x => x.Id == p.Id);
            if (match != null)
                ProfileCombo.SelectedItem = match;
        }

        private void RefreshProfiles()
        {
            // The Id is captured first because Clear drops the current selection.
            var prevId = (ProfileCombo.SelectedItem as ConnectionProfile)?.Id;
            _profiles.Clear();
            foreach (var p in ProfileService.Load())
                if (p != null) _profiles.Add(p);

            // Selection falls back from the previously selected Id, to the saved LastProfileId, to
            // the first profile. For example, if the previous profile was deleted, the first one
            // is chosen; an empty list leaves nothing selected.
            var targetId = prevId ?? SettingsService.Load().LastProfileId;
            ProfileCombo.SelectedItem = targetId != null
                ? _profiles.FirstOrDefault(p => p.Id == targetId.Value) ?? _profiles.FirstOrDefault()
                : _profiles.FirstOrDefault();
        }

        private void ProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateButtons();

            // Auto-load the profile's database file if no database is already loaded.
            if (DatabaseManager.Current == null)
            {
                if (ProfileCombo.SelectedItem is ConnectionProfile p
                    && !string.IsNullOrWhiteSpace(p.DatabaseFilePath)
                    && System.IO.File.Exists(p.DatabaseFilePath))
                {
                    // The lambda checks Current again when it runs, because a database may have
                    // been loaded between queuing and running.
                    var dbPath = p.DatabaseFilePath;
                    // Defer so the ComboBox selection click fully completes first.
                    Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Loaded,
                        () => { if (DatabaseManager.Current == null) LoadDatabaseFile(dbPath); });
                }
            }
        }

        /// <summary>
        /// Let the host run the same paths as the toolbar buttons, passing a fresh RoutedEventArgs.
        /// </summary>
        public void TriggerOpenProfiles()  => OnOpenProfiles(this, new RoutedEventArgs());
        public void TriggerConnect()       => OnConnect(this, new RoutedEventArgs());

        private void OnOpenProfiles(object sender, RoutedEventArgs e)
        {
            var win = new ProfileManagerWindow();
            win.Owner = System.Windows.Application.Current.MainWindow;
            // Only a true result with a chosen profile leads to a connect attempt. The list is
            // reloaded in both branches.
            if (win.ShowDialog() == true && win.SelectedProfile != null)
            {
                RefreshProfiles();
                // Selects by Id in the reloaded list. If no match is found, the selection becomes
                // null and ConnectWithSelectedProfile returns without connecting.
                ProfileCombo.SelectedItem = _profiles.FirstOrDefault(p => p.Id == win.SelectedProfile.Id);
                ConnectWithSelectedProfile();
            }
            else
            {
                RefreshProfiles();
            }
        }

        private void OnConnect(object sender, RoutedEventArgs e)
        {
            // When nothing is selected, for example because there are no profiles, Connect opens
            // the profile manager instead.
            if (ProfileCombo.SelectedItem is ConnectionProfile)
            {
                ConnectWithSelectedProfile();
            }
            else
            {
                var win = new ProfileManagerWindow();
                win.Owner = System.Windows.Application.Current.MainWindow;
                if (win.ShowDialog() == true && win.SelectedProfile != null)
                {
                    RefreshProfiles();
                    ProfileCombo.SelectedItem = _profiles.FirstOrDefault(p => p.Id == win.SelectedProfile.Id);
                    ConnectWithSelectedProfile();
                }
                else
                {
                    RefreshProfiles();
                }
            }
        }

        private void ConnectWithSelectedProfile()
        {
            // Nothing happens when there is no session, no selection, or the tab is connected
            // (as the disabled Connect button means).
            if (_session == null || _session.IsConnected) return;
            if (ProfileCombo.SelectedItem is not ConnectionProfile profile) return;

            // If a tab for this profile is already open, surface it instead of
            // opening a duplicate connection.
            var existing = FindOpenTab?.Invoke(profile);
            if (existing != null)
            {
                AlreadyOpenRequested?.Invoke(existing);
                return;
            }

            var app  = System.Windows.Application.Current;
            var main = app.MainWindow;
            // Resolve the auto-login credential before opening the connection.
            var credential = AutoLoginResolver.Resolve(profile, main);
            // The returned task is discarded, so this method returns before the connection
            // completes; button states change later through the OnConnected handler.
            _ = _session.ConnectAsync(profile, credential, CancellationToken.None);
        }

        private void OnDisconnect(object sender, RoutedEventArgs e) => _session?.Disconnect();

        private void OnOpenAliases(object sender, RoutedEventArgs e)
        {
            if (_session == null) return;
            // Each editor receives the session's interpreter and active profile; ScriptEditor
            // below receives only the interpreter.
            OpenEditor(new AliasEditor(_session.Interpreter, _session.ActiveProfile));
        }

        private void OnOpenEvents(object sender, RoutedEventArgs e)
        {
            if (_session == null) return;
            OpenEditor(new EventEditor(_session.Interpreter, _session.ActiveProfile));
        }

        private void OnOpenMacros(object sender, RoutedEventArgs e)
        {
            if (_session == null) return;
            OpenEditor(new MacroEditor(_session.Interpreter, _session.ActiveProfile));
        }

        private void OnOpenTriggers(object sender, RoutedEventArgs e)
        {
            if (_session == null) return;
            OpenEditor(new TriggerEditor(_session.Interpreter, _session.ActiveProfile));
        }

        private void OnOpenVariables(object sender, RoutedEventArgs e)
        {
            if (_session == null) return;
            OpenEditor(new VariableEditor(_session.Interpreter, _session.ActiveProfile));
        }

        private void OnOpenScripts(object sender, RoutedEventArgs e)
        {
            if (_session == null) return;
            OpenEditor(new ScriptEditor(_session.Interpreter));
        }

        /// <summary>
        /// Shows the editor modelessly, owned by the main window. When it closes, the main window
        /// is activated again; the null-conditional call skips this if no main window is set.
        /// </summary>
        private static void OpenEditor(System.Windows.Window w)
        {
            var main = System.Windows.Application.Current.MainWindow;
            w.Owner = main;
            w.Closed += (_, _) => main?.Activate();
            w.Show();
        }

        private void OnOpenDatabase(object sender, RoutedEventArgs e)
        {
            // If current profile has a db linked, open it directly
            if (ProfileCombo.SelectedItem is ConnectionProfile cp && !string.IsNullOrWhiteSpace(cp.DatabaseFilePath)
                && System.IO.File.Exists(cp.DatabaseFilePath))
            { OpenDatabaseFile(cp.DatabaseFilePath); return; }

            // Show small context menu
            var menu = new ContextMenu();
            var newItem  = new MenuItem { Header = "Create New Database..." };
            var openItem = new MenuItem { Header = "Open Database..." };
            newItem.Click  += (_, _) => CreateDatabase();
            openItem.Click += (_, _) => OpenDatabase();
            menu.Items.Add(newItem);
            menu.Items.Add(openItem);
            // The menu is anchored below the clicked control; if the sender is not a UIElement,
            // PlacementTarget is null.
            menu.PlacementTarget = sender as UIElement;
            menu.Placement       = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen          = true;
        }

        private void OnOpenCharacter(object sender, RoutedEventArgs e)
        {
            var db = DatabaseManager.Current;

            if (db == null && ActiveProfileHasDb())
            {
                // The null-forgiving operator holds because ActiveProfileHasDb returns true only
                // when SelectedItem is a ConnectionProfile.
                var dbPath = ((ConnectionProfile)ProfileCombo.SelectedItem!).DatabaseFilePath;
                LoadDatabaseFile(dbPath);
                // Read again because LoadDatabaseFile shows an error instead of throwing, so
                // Current may still be null and the message below is shown.
                db = DatabaseManager.Current;
            }

            if (db == null)
            {
                MessageBox.Show(
                    "Open a database first to use the Character Builder.",
                    "No Database", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var win = new brimeVel.Client.UI.Character.CharacterWindow(db, _session!);
            win.Owner = System.Windows.Application.Current.MainWindow;
            win.Show();
        }


        /// <summary>
        /// Opens a separate DatabaseManager shown in a window without setting it as current;
        /// LoadDatabaseFile does the reverse.
        /// </summary>
        private void OpenDatabaseFile(string path)
        {
            try
            {
                var db = new DatabaseManager();
                db.Open(path);
                var win = new brimeVel.Client.UI.Database.DatabaseWindow(db);
                win.Owner = System.Windows.Application.Current.MainWindow;
                win.Show();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Failed to open database: " + ex.Message, "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void LoadDatabaseFile(string path)
        {
            try
            {
                var db = new DatabaseManager();
                db.Open(path);
                DatabaseManager.SetCurrent(db);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Failed to load database: " + ex.Message, "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void CreateDatabase()
        {
            var dlg = new brimeVel.Client.UI.Database.DatabaseSetupDialog();
            dlg.Owner = System.Windows.Application.Current.MainWindow;
            // Cancelling either this dialog or the save dialog aborts before any file is created.
            if (dlg.ShowDialog() != true) return;

            var save = new Microsoft.Win32.SaveFileDialog
            {
                Title       = "Save Database File",
                Filter      = "MUD Database|*.muddb",
                DefaultExt  = "muddb",
                FileName    = dlg.DbName
            };
            if (save.ShowDialog() != true) return;
            try
            {
                // The window uses the instance returned by CreateNew, while LoadDatabaseFile opens
                // the same file again as a second instance that becomes Current.
                var db  = DatabaseManager.CreateNew(save.FileName, dlg.DbName, dlg.MudType, dlg.Notes, dlg.Stats);
                var win = new brimeVel.Client.UI.Database.DatabaseWindow(db);
                win.Owner = System.Windows.Application.Current.MainWindow;
                win.Show();
                LoadDatabaseFile(save.FileName);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Failed to create database: " + ex.Message, "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void OpenDatabase()
        {
            var open = new Microsoft.Win32.OpenFileDialog
            {
                Title  = "Open Database File",
                Filter = "MUD Database|*.muddb|All Files|*.*"
            };
            if (open.ShowDialog() != true) return;
            try
            {
                var db  = new DatabaseManager();
                db.Open(open.FileName);
                var win = new brimeVel.Client.UI.Database.DatabaseWindow(db);
                win.Owner = System.Windows.Application.Current.MainWindow;
                win.Show();
                // As in CreateDatabase, the window and DatabaseManager.Current hold two separate
                // instances of the same file.
                LoadDatabaseFile(open.FileName);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Failed to open database: " + ex.Message, "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>Raised after the Settings window closes, so the host applies what was saved.</summary>
        public event Action? SettingsClosed;

        private void OnOpenSettings(object sender, RoutedEventArgs e)
        {
            var win = new SettingsWindow();
            win.Owner = System.Windows.Application.Current.MainWindow;
            // ShowDialog blocks until the window closes, so SettingsClosed fires afterwards
            // whatever the dialog result was.
            win.ShowDialog();
            SettingsClosed?.Invoke();
        }

        private void UpdateButtons()
        {
            if (_session == null) return;
            // Connect needs a disconnected session and a selected profile. Character is enabled
            // when a database is current or the selected profile's linked file exists.
            ConnectButton.IsEnabled    = !_session.IsConnected && ProfileCombo.SelectedItem != null;
            DisconnectButton.IsEnabled = _session.IsConnected;
            CharacterButton.IsEnabled  = DatabaseManager.Current != null || ActiveProfileHasDb();
        }

        /// <summary>Shows the session's #button buttons; a click runs the button's commands.</summary>
        private void UpdateScriptButtons()
        {
            // Clears everything and rebuilds from GetButtons, so buttons that were removed
            // disappear.
            ScriptButtons.Items.Clear();
            if (_session == null) return;
            var interpreter = _session.Interpreter;
            foreach (var (name, command) in interpreter.GetButtons())
            {
                var button = new Button { Content = name, ToolTip = command };
                // Each click handler captures its own command and the interpreter of the session
                // present when the buttons were built.
                button.Click += (_, _) => interpreter.Execute(command);
                ScriptButtons.Items.Add(button);
            }
        }

        /// <summary>True when the currently selected profile has a linked .muddb file.</summary>
        private bool ActiveProfileHasDb()
        {
            if (ProfileCombo.SelectedItem is not ConnectionProfile cp) return false;
            // The file's existence is checked on every call, so a linked file that was deleted
            // disables Character at the next UpdateButtons.
            return !string.IsNullOrWhiteSpace(cp.DatabaseFilePath) && System.IO.File.Exists(cp.DatabaseFilePath);
        }
    }
}
