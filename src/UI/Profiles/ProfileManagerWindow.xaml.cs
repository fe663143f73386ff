/*
 * Lets the user maintain a list of connection profiles. Picking a profile in the left list copies
 * its values into the edit form through LoadForm. CommitForm writes the form back whenever the
 * selection changes, a copy is made, or Save or Connect runs. Edits live in the in-memory profile
 * objects until ProfileService.Save writes the whole list. Character passwords are decrypted into
 * editable rows on load and encrypted again on commit, and the character info widgets are edited
 * in their own collection that drives a live preview.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using brimeVel.Client.Core;

namespace brimeVel.Client.UI.Profiles
{
    /// <summary>
    /// Profile manager: list profiles on the left, edit the selected one on the
    /// right. Connect saves everything and closes with the selected profile.
    /// </summary>
    public partial class ProfileManagerWindow : ThemedWindow
    {
        /// <summary>
        /// Assigned only in Connect_Click, so it stays null when the window closes any other way.
        /// </summary>
        public ConnectionProfile? SelectedProfile { get; private set; }

        /// <summary>
        /// Loaded once in the constructor from ProfileService.Load. Every profile edit goes into
        /// these objects, and Save writes the whole collection back.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<ConnectionProfile> _profiles;
        /// <summary>
        /// Working copy of the shown profile's widgets. Any change to it refreshes PreviewPanel
        /// through the handler hooked in the constructor, and CommitForm copies it into the
        /// profile.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<CharInfoWidget> _widgets = new();
        /// <summary>
        /// Editable character rows holding decrypted passwords, turned back into
        /// CharacterCredential entries by CommitForm.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<CharacterRow> _characterRows = new();
        /// <summary>
        /// The profile whose values the form shows. It is null when nothing is selected, which also
        /// disables the form and the Connect button.
        /// </summary>
        private ConnectionProfile? _current;
        /// <summary>
        /// True while LoadForm fills the controls, so Form_Changed ignores those programmatic
        /// changes.
        /// </summary>
        private bool _suppressFormEvents;

        public ProfileManagerWindow()
        {
            InitializeComponent();

            _profiles = new System.Collections.ObjectModel.ObservableCollection<ConnectionProfile>(ProfileService.Load());
            ProfileList.ItemsSource = _profiles;
            WidgetList.ItemsSource = _widgets;
            CharacterList.ItemsSource = _characterRows;
            // Adds, removes, replacements and moves of widgets all raise CollectionChanged, so
            // each of them redraws the preview.
            _widgets.CollectionChanged += (_, _) => PreviewPanel.Refresh(_widgets);

            PresetCombo.SelectedIndex = 0;

            // Selecting the first profile raises ProfileList_SelectionChanged, which fills the
            // form; with an empty list no profile is loaded.
            if (_profiles.Count > 0)
                ProfileList.SelectedIndex = 0;
        }

        private void ProfileList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The form's edits belong to the profile selected until now.
            if (_current is not null) CommitForm(_current);
            // SelectedItem is null after a removal or when the list is empty, and that case
            // disables editing and connecting.
            _current = ProfileList.SelectedItem as ConnectionProfile;
            bool hasSelection = _current is not null;
            EditForm.IsEnabled = hasSelection;
            ConnectButton.IsEnabled = hasSelection;

            if (_current is not null)
                LoadForm(_current);
        }

        private void AddProfile_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Selecting the new profile goes through the selection handler, which commits the
            // previous profile before loading this one.
            var profile = new ConnectionProfile { Name = "New Profile" };
            _profiles.Add(profile);
            ProfileList.SelectedItem = profile;
        }

        private void DeleteProfile_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_current is null) return;

            // The index is read before removal so the selection lands on a neighbour. With three
            // profiles, deleting index 2 selects Min(2, 1) = 1, while deleting index 0 selects the
            // profile that moved into index 0.
            int index = _profiles.IndexOf(_current);
            _profiles.Remove(_current);

            if (_profiles.Count > 0)
                ProfileList.SelectedIndex = System.Math.Min(index, _profiles.Count - 1);
        }

        private void DuplicateProfile_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_current is null) return;

            // Capture the form's current (possibly unsaved) values so the copy
            // starts from what's on screen rather than the last-saved state.
            CommitForm(_current);

            // Characters and widgets are rebuilt as new objects, so editing the copy leaves the
            // original's lists alone. A null widget list stays null, so the copy shows the
            // LegendMud preset just as the original does.
            var copy = new ConnectionProfile
            {
                Name = _current.Name + " (copy)",
                Host = _current.Host,
                Port = _current.Port,
                UseSsl = _current.UseSsl,
                SslAllowUntrusted = _current.SslAllowUntrusted,
                CharacterName = _current.CharacterName,
                Characters = _current.Characters
                    .Select(c => new CharacterCredential
                    {
                        Name = c.Name,
                        EncryptedPassword = c.EncryptedPassword,
                        IsDefault = c.IsDefault
                    })
                    .ToList(),
                AutoConnect = false, // Only one profile should auto-connect.
                AutoLogin = _current.AutoLogin,
                LoginNamePrompt = _current.LoginNamePrompt,
                LoginPasswordPrompt = _current.LoginPasswordPrompt,
                StartupScript = _current.StartupScript,
                Gmcp = _current.Gmcp,
                Mxp = _current.Mxp,
                Mccp = _current.Mccp,
                Naws = _current.Naws,
                GaEorPrompt = _current.GaEorPrompt,
                StrictTelnet = _current.StrictTelnet,
                Utf8Negotiation = _current.Utf8Negotiation,
                TelnetTerminalType = _current.TelnetTerminalType,
                LocalEcho = _current.LocalEcho,
                PacketPatch = _current.PacketPatch,
                PacketPatchDelayMs = _current.PacketPatchDelayMs,
                LogEnabled = _current.LogEnabled,
                LogPath = _current.LogPath,
                LogTimestamp = _current.LogTimestamp,
                DatabaseFilePath = _current.DatabaseFilePath,
                CharInfoWidgets = _current.CharInfoWidgets?
                    .Select(w => new CharInfoWidget
                    {
                        Type = w.Type,
                        Label = w.Label,
                        GmcpPackage = w.GmcpPackage,
                        ValueField = w.ValueField,
                        MaxField = w.MaxField,
                        ValueVar = w.ValueVar,
                        MaxVar = w.MaxVar,
                        BarColor = w.BarColor,
                        Visible = w.Visible
                    })
                    .ToList()
            };

            _profiles.Add(copy);
            ProfileList.SelectedItem = copy;
        }

        // ---- Form <-> model ----

        private void LoadForm(ConnectionProfile p)
        {
            // Set before any control is touched so that text-change handlers fired by these
            // assignments are ignored.
            _suppressFormEvents = true;
            try
            {
                NameBox.Text = p.Name;
                HostBox.Text = p.Host;
                PortBox.Text = p.Port.ToString();
                CharacterBox.Text = p.CharacterName;
                AutoConnectBox.IsChecked = p.AutoConnect;
                AutoLoginBox.IsChecked = p.AutoLogin;
                LoginNamePromptBox.Text = p.LoginNamePrompt;
                LoginPasswordPromptBox.Text = p.LoginPasswordPrompt;
                StartupScriptBox.Text = p.StartupScript;
                UseSslBox.IsChecked = p.UseSsl;
                SslAllowUntrustedBox.IsChecked = p.SslAllowUntrusted;
                GmcpBox.IsChecked = p.Gmcp;
                MxpBox.IsChecked = p.Mxp;
                MccpBox.IsChecked = p.Mccp;
                NawsBox.IsChecked = p.Naws;
                GaEorBox.IsChecked = p.GaEorPrompt;
                StrictBox.IsChecked = p.StrictTelnet;
                Utf8Box.IsChecked = p.Utf8Negotiation;
                TerminalTypeBox.Text = p.TelnetTerminalType;
                LocalEchoBox.IsChecked = p.LocalEcho;
                PacketPatchBox.IsChecked = p.PacketPatch;
                PacketPatchDelayBox.Text = p.PacketPatchDelayMs.ToString();
                LogEnabledBox.IsChecked = p.LogEnabled;
                LogPathBox.Text = p.LogPath;
                LogTimestampBox.IsChecked = p.LogTimestamp;
                DbFileBox.Text = p.DatabaseFilePath ?? "";
                // Passwords are decrypted only into the editing rows; the profile itself keeps the
                // encrypted values.
                _characterRows.Clear();
                foreach (var c in p.Characters)
                    _characterRows.Add(new CharacterRow
                    {
                        Id = c.Id,
                        Name = c.Name,
                        PlainPassword = CredentialProtector.Unprotect(c.EncryptedPassword),
                        IsDefault = c.IsDefault
                    });

                // A profile without its own widget list shows the LegendMud preset, which the next
                // CommitForm then stores as that profile's list.
                LoadWidgets(p.CharInfoWidgets ?? CharInfoPresets.LegendMud());
            }
            finally
            {
                // Runs even if a setter or Unprotect throws, so later user edits are not ignored.
                _suppressFormEvents = false;
            }
        }

        /// <summary>
        /// Copies every control back into p and trims the text fields. Invalid numbers are skipped
        /// rather than reported, so the profile keeps its previous value.
        /// </summary>
        private void CommitForm(ConnectionProfile p)
        {
            p.Name = NameBox.Text.Trim();
            p.Host = HostBox.Text.Trim();
            p.CharacterName = CharacterBox.Text.Trim();
            p.AutoConnect = AutoConnectBox.IsChecked ?? false;
            p.AutoLogin = AutoLoginBox.IsChecked ?? false;
            p.LoginNamePrompt = LoginNamePromptBox.Text.Trim();
            p.LoginPasswordPrompt = LoginPasswordPromptBox.Text.Trim();
            p.StartupScript = StartupScriptBox.Text.Trim();
            p.UseSsl = UseSslBox.IsChecked ?? false;
            p.SslAllowUntrusted = SslAllowUntrustedBox.IsChecked ?? false;
            p.Gmcp = GmcpBox.IsChecked ?? false;
            p.Mxp = MxpBox.IsChecked ?? false;
            p.Mccp = MccpBox.IsChecked ?? false;
            p.Naws = NawsBox.IsChecked ?? false;
            p.GaEorPrompt = GaEorBox.IsChecked ?? false;
            p.StrictTelnet = StrictBox.IsChecked ?? false;
            p.Utf8Negotiation = Utf8Box.IsChecked ?? false;
            p.TelnetTerminalType = TerminalTypeBox.Text.Trim();
            p.LocalEcho = LocalEchoBox.IsChecked ?? false;
            p.PacketPatch = PacketPatchBox.IsChecked ?? false;
            // Non-numeric or negative text such as "-5" leaves PacketPatchDelayMs unchanged; 0 is
            // accepted.
            if (int.TryParse(PacketPatchDelayBox.Text, out int patchDelay) && patchDelay >= 0)
                p.PacketPatchDelayMs = patchDelay;
            p.LogEnabled = LogEnabledBox.IsChecked ?? false;
            p.LogPath = LogPathBox.Text.Trim();
            p.LogTimestamp = LogTimestampBox.IsChecked ?? false;
            // Blank or whitespace-only text stores null rather than an empty path.
            p.DatabaseFilePath = string.IsNullOrWhiteSpace(DbFileBox.Text) ? null : DbFileBox.Text.Trim();
            // Only values from 1 to 65535 are taken: "0", "70000" or "abc" keep the old port.
            if (int.TryParse(PortBox.Text, out int port) && port is > 0 and < 65536)
                p.Port = port;
            // ToList copies the list, so later adds, removes or moves in the editor don't reach
            // this profile until the next commit.
            p.CharInfoWidgets = _widgets.ToList();
            // Rows with a blank name are dropped along with their passwords. Every kept password
            // is encrypted again on each commit.
            p.Characters = _characterRows
                .Where(r => !string.IsNullOrWhiteSpace(r.Name))
                .Select(r => new CharacterCredential
                {
                    Id = r.Id,
                    Name = r.Name.Trim(),
                    EncryptedPassword = CredentialProtector.Protect(r.PlainPassword),
                    IsDefault = r.IsDefault
                })
                .ToList();

            // Keep the legacy single-character field in sync with the default entry.
            var defaultChar = p.Characters.FirstOrDefault(c => c.IsDefault);
            // If no kept row is marked default, for example because the default row had a blank
            // name and was dropped, the CharacterBox text remains the character name.
            if (defaultChar is not null)
                p.CharacterName = defaultChar.Name;
        }

        private void AddCharacter_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The first row added becomes the default, so a list that gains rows starts with one
            // default.
            _characterRows.Add(new CharacterRow { IsDefault = _characterRows.Count == 0 });
        }

        private void RemoveCharacter_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not System.Windows.FrameworkElement el || el.DataContext is not CharacterRow row) return;
            bool wasDefault = row.IsDefault;
            _characterRows.Remove(row);
            // Removing the default promotes the new first row, so the list keeps a default while
            // it has any rows.
            if (wasDefault && _characterRows.Count > 0)
                _characterRows[0].IsDefault = true;
        }

        private void DefaultCharacter_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not System.Windows.FrameworkElement el || el.DataContext is not CharacterRow row) return;

            // Makes the default exclusive: with rows A, B and C and B checked, A and C are
            // cleared.
            foreach (var r in _characterRows)
                r.IsDefault = ReferenceEquals(r, row);

            // Only a named row updates CharacterBox; CommitForm then sets CharacterName from the
            // default row anyway.
            if (!string.IsNullOrWhiteSpace(row.Name))
                CharacterBox.Text = row.Name;
        }

        private void CharacterPassword_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // PasswordBox.Password cannot be data-bound, so the row's password is pushed into the
            // box when it loads and read back on each change below.
            if (sender is System.Windows.Controls.PasswordBox pb && pb.DataContext is CharacterRow row)
                pb.Password = row.PlainPassword;
        }

        private void CharacterPassword_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.PasswordBox pb && pb.DataContext is CharacterRow row)
                row.PlainPassword = pb.Password;
        }

        private void Form_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            // Ignores the fills done by LoadForm and any change made while no profile is selected.
            if (_suppressFormEvents || _current is null) return;

            // Keep the list entry's display name live while typing.
            if (sender == NameBox)
                _current.Name = NameBox.Text;
        }

        /// <summary>
        /// The cast makes the call pick the RoutedEventArgs overload; passing e unchanged would
        /// select this overload again and recurse without end.
        /// </summary>
        private void Form_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
            => Form_Changed(sender, (System.Windows.RoutedEventArgs)e);

        // ---- StatInfo widget editor ----

        private void LoadWidgets(IEnumerable<CharInfoWidget> source)
        {
            _widgets.Clear();
            foreach (var w in source)
                _widgets.Add(w);
            // The Clear and Add calls above already refresh the preview through CollectionChanged;
            // the null-conditional lets this call run even when PreviewPanel is null.
            PreviewPanel?.Refresh(_widgets);
            UpdateWidgetButtons();
        }

        private void WidgetList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            => UpdateWidgetButtons();

        private void UpdateWidgetButtons()
        {
            bool hasSelection = WidgetList.SelectedItem is not null;
            int index = WidgetList.SelectedIndex;

            // The null checks let this run even when the button fields are null.
            if (EditWidgetButton is not null) EditWidgetButton.IsEnabled = hasSelection;
            if (RemoveWidgetButton is not null) RemoveWidgetButton.IsEnabled = hasSelection;
            if (MoveUpButton is not null) MoveUpButton.IsEnabled = hasSelection && index > 0;
            // With four widgets, index 3 disables Move Down and index 0 disables Move Up.
            if (MoveDownButton is not null) MoveDownButton.IsEnabled = hasSelection && index < _widgets.Count - 1;
        }

        private void AddWidget_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dialog = new CharInfoWidgetDialog { Owner = this };
            if (dialog.ShowDialog() == true && dialog.Result is not null)
            {
                _widgets.Add(dialog.Result);
                // Selecting the new widget raises WidgetList_SelectionChanged, which updates the
                // buttons.
                WidgetList.SelectedItem = dialog.Result;
            }
        }

        private void EditWidget_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (WidgetList.SelectedItem is not CharInfoWidget selected) return;

            var dialog = new CharInfoWidgetDialog(selected) { Owner = this };
            if (dialog.ShowDialog() == true && dialog.Result is not null)
            {
                int index = _widgets.IndexOf(selected);
                // The edited widget keeps the original Id and replaces the item at the same
                // position, which raises CollectionChanged and redraws the preview.
                dialog.Result.Id = selected.Id;
                _widgets[index] = dialog.Result;
                // The old object has left the list, so the selection is restored by index.
                WidgetList.SelectedIndex = index;
            }
        }

        private void MoveWidgetUp_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            int index = WidgetList.SelectedIndex;
            if (index <= 0) return;
            // Move keeps the same object, and reselecting it lets repeated clicks keep moving the
            // same widget.
            _widgets.Move(index, index - 1);
            WidgetList.SelectedIndex = index - 1;
        }

        private void MoveWidgetDown_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            int index = WidgetList.SelectedIndex;
            // Nothing happens with no selection (-1) or when the last item is selected.
            if (index < 0 || index >= _widgets.Count - 1) return;
            _widgets.Move(index, index + 1);
            WidgetList.SelectedIndex = index + 1;
        }

        private void RemoveWidget_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (WidgetList.SelectedItem is not CharInfoWidget selected) return;
            int index = _widgets.IndexOf(selected);
            _widgets.Remove(selected);
            // Same neighbour rule as profile deletion: removing the last of four selects the new
            // last, index 2.
            if (_widgets.Count > 0)
                WidgetList.SelectedIndex = System.Math.Min(index, _widgets.Count - 1);
        }

        private void ApplyPreset_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The ComboBoxItem's text is the preset key, with "LegendMUD" used when no item is
            // selected. A key missing from CharInfoPresets.All returns without a prompt.
            string key = (PresetCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "LegendMUD";
            if (!CharInfoPresets.All.TryGetValue(key, out var factory)) return;
            if (System.Windows.MessageBox.Show(
                    $"Replace the current widget list with the \"{key}\" preset?",
                    "Apply Preset",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                return;

            // Replaces only the editor's list; the profile receives it at the next CommitForm.
            LoadWidgets(factory());
        }

        private void BrowseScript_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select Startup Script",
                Filter = "TinTin scripts (*.tin)|*.tin|All files (*.*)|*.*"
            };
            // Passing this makes the window the dialog's owner.
            if (dialog.ShowDialog(this) == true)
                StartupScriptBox.Text = dialog.FileName;
        }

        private void BrowseDbFile_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select Database File",
                Filter = "MUD Database|*.muddb|All Files|*.*"
            };
            if (dialog.ShowDialog() == true)
            {
                DbFileBox.Text = dialog.FileName;
                // Goes through the same handler as typed edits; the path itself reaches the
                // profile at the next CommitForm.
                Form_Changed(sender, e);
            }
        }

        private void ClearDbFile_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DbFileBox.Text = "";
            Form_Changed(sender, e);
        }

        private void BrowseLog_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Choose Log File",
                Filter = "Log files (*.log)|*.log|Text files (*.txt)|*.txt|All files (*.*)|*.*"
            };
            if (dialog.ShowDialog(this) == true)
                LogPathBox.Text = dialog.FileName;
        }

        private async void Save_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only the visible profile needs committing here, because the others were committed
            // when the selection left them.
            if (_current is not null)
                CommitForm(_current);

            ProfileService.Save(_profiles);
            SaveStatusLabel.Text = "✓ Saved";
            SaveStatusLabel.Visibility = System.Windows.Visibility.Visible;
            // The button stays disabled while the status shows and is enabled again after the
            // delay.
            SaveButton.IsEnabled = false;

            // Status clears a short while after the save so the click reads as confirmation.
            await System.Threading.Tasks.Task.Delay(1800);
            // In WPF the await resumes on the UI thread, so the controls can be changed here.
            SaveStatusLabel.Visibility = System.Windows.Visibility.Collapsed;
            SaveButton.IsEnabled = true;
        }

        private void Connect_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_current is null) return;
            // The form is committed and every profile is saved before the window returns the
            // chosen one.
            CommitForm(_current);
            ProfileService.Save(_profiles);

            // Remember this profile so it's pre-selected next time.
            var settings = SettingsService.Load();
            settings.LastProfileId = _current.Id;
            SettingsService.Save(settings);

            SelectedProfile = _current;
            // Setting DialogResult to true makes the caller's ShowDialog return true, and the
            // caller reads SelectedProfile.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Closes without calling ProfileService.Save, so changes since the last Save or Connect
        /// are not written by this window and SelectedProfile stays null.
        /// </summary>
        private void Close_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
    }
}
