/*
 * Shows the interpreter's tickers as a searchable tree beside an edit form, and its pending delays
 * as a list redrawn every second. Ticker edits go to the interpreter: saves call it directly and
 * deletes send a command string. Each change is also saved to the profile when one was given.
 * Interpreter change events are moved onto the UI thread before the views are rebuilt. The Closed
 * handler unsubscribes them and stops the timer.
 */
using brimeVel.Client.Core;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace brimeVel.Client.UI.Editors
{
    /// <summary>
    /// The Ticker Editor window: a master/detail view of ticker definitions with a live delay
    /// list (refreshed every second while this window is open). Lets the user create, edit, and
    /// cancel tickers without typing a command. The caller supplies the
    /// profile's <see cref="ScriptInterpreter"/>.
    /// </summary>
    public partial class TickerEditor : ThemedWindow
    {
        private readonly ScriptInterpreter _interpreter;
        /// <summary>
        /// Null means changes are kept only in the interpreter and never saved through
        /// ProfileDataService.
        /// </summary>
        private readonly ConnectionProfile? _profile;
        private readonly string _brimevelLabel;
        /// <summary>
        /// Replaced with a new collection on every refresh rather than updated in place.
        /// </summary>
        private ObservableCollection<EditorNode> _tickerRoots = new();
        /// <summary>
        /// Null whenever the form is blank or holds an unsaved new ticker, so Delete has nothing to
        /// act on.
        /// </summary>
        private EditorNode? _selectedTicker;
        private readonly System.Windows.Threading.DispatcherTimer _delayRefreshTimer;

        public TickerEditor(ScriptInterpreter interpreter, ConnectionProfile? profile = null)
        {
            _interpreter = interpreter;
            _profile = profile;
            var profileName = profile?.Name;
            // The label names the root node of the tree; without a non-empty profile name it falls
            // back to plain "brimeVel".
            _brimevelLabel = profileName is { Length: > 0 } ? $"brimeVel — {profileName}" : "brimeVel";
            InitializeComponent();

            _delayRefreshTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _delayRefreshTimer.Tick += (_, _) => RefreshDelays();

            // These handlers keep a reference to this window, so the Closed handler must remove
            // them or the interpreter keeps the closed window reachable and still refreshing.
            _interpreter.TickersChanged += OnTickersChanged;
            _interpreter.DelaysChanged += OnDelaysChanged;
            Closed += (_, _) =>
            {
                _interpreter.TickersChanged -= OnTickersChanged;
                _interpreter.DelaysChanged -= OnDelaysChanged;
                _delayRefreshTimer.Stop();
            };
            _delayRefreshTimer.Start();

            // Fill both views at once instead of waiting for the first timer tick.
            RefreshTickers();
            RefreshDelays();
        }

        // ------------------------------------------------------------------ Tickers

        private void OnTickersChanged()
        {
            // The event may be raised on any thread, so the rebuild is queued onto this window's
            // dispatcher and keeps the current search text.
            _ = Dispatcher.InvokeAsync(() =>
            {
                RefreshTickers(TickerSearchBox.Text);
            });
        }

        private void OnDelaysChanged()
        {
            _ = Dispatcher.InvokeAsync(RefreshDelays);
        }

        private void RefreshTickers(string filter = "")
        {
            var tickers = _interpreter.GetTickers();
            // A ticker matches if its name or body contains the filter, ignoring case; for example
            // "hp" matches a ticker named "HPcheck".
            if (!string.IsNullOrEmpty(filter))
                tickers = tickers.Where(t =>
                    t.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    t.Body.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();

            _tickerRoots = EditorTreeBuilder.Build(
                tickers,
                sourceFile: _ => null,
                label: t => t.Name,
                brimevelLabel: _brimevelLabel);
            TickerTree.ItemsSource = _tickerRoots;
        }

        private void TickerSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshTickers(TickerSearchBox.Text);
        }

        private void TickerTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Only item nodes carry a ticker in Tag; selecting any other node, or losing the
            // selection, blanks the form.
            if (e.NewValue is not EditorNode { Kind: EditorNodeKind.Item } node)
            {
                ClearTickerForm();
                return;
            }
            _selectedTicker = node;
            var ticker = (TickerDefinition)node.Tag!;
            TickerFormTitle.Text = ticker.Name;
            TickerNameBox.Text = ticker.Name;
            // Written with the invariant culture so the value parses back unchanged in
            // SaveTicker_Click.
            TickerSecondsBox.Text = ticker.Seconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
            TickerBodyBox.Text = ticker.Body;
            SetTickerEngineSelection(ticker.Engine);
            SaveTickerButton.IsEnabled = true;
            DeleteTickerButton.IsEnabled = true;
        }

        private void SetTickerEngineSelection(string engine)
        {
            foreach (var obj in TickerEngineBox.Items)
            {
                // Matching ignores case, so a stored engine of "tintin" still selects the "TinTin"
                // entry; an unknown engine falls through to the first entry.
                if (obj is ComboBoxItem item &&
                    string.Equals((string)item.Content!, engine, StringComparison.OrdinalIgnoreCase))
                {
                    TickerEngineBox.SelectedItem = item;
                    return;
                }
            }
            TickerEngineBox.SelectedIndex = 0; // default to TinTin
        }

        /// <summary>
        /// Falls back when nothing is selected or the selected entry's content is not a string.
        /// </summary>
        private string SelectedTickerEngine =>
            (TickerEngineBox.SelectedItem as ComboBoxItem)?.Content as string ?? "TinTin";

        private void NewTicker_Click(object sender, RoutedEventArgs e)
        {
            _selectedTicker = null;
            TickerFormTitle.Text = "New Ticker";
            TickerNameBox.Clear();
            // Unlike ClearTickerForm, this leaves Save enabled so a new ticker can be entered
            // straight away.
            TickerSecondsBox.Clear();
            TickerBodyBox.Clear();
            SetTickerEngineSelection("TinTin");
            SaveTickerButton.IsEnabled = true;
            DeleteTickerButton.IsEnabled = false;
            TickerNameBox.Focus();
        }

        private void SaveTicker_Click(object sender, RoutedEventArgs e)
        {
            // Only the name is required; an empty body is passed through as-is.
            var name = TickerNameBox.Text.Trim();
            var body = TickerBodyBox.Text.Trim();
            var secondsText = TickerSecondsBox.Text.Trim();

            if (string.IsNullOrEmpty(name))
            {
                _ = MessageBox.Show("Please enter a ticker name.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Invariant culture means the interval must use a dot as decimal separator (a comma is
            // not taken as a thousands separator); zero, negative or unparsable values are rejected.
            if (!double.TryParse(secondsText, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var seconds) || seconds <= 0)
            {
                _ = MessageBox.Show("Please enter a positive interval in seconds.",
                    Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Use the interpreter directly — no command-string transport, so the body can flow through
            // verbatim regardless of any delimiters it contains.
            _interpreter.CreateTicker(name, body, seconds, SelectedTickerEngine);
            if (_profile is not null)
                ProfileDataService.Save(_profile.Id, _interpreter);

            RefreshTickers(TickerSearchBox.Text);
            ClearTickerForm();
        }

        private void DeleteTicker_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedTicker?.Tag is not TickerDefinition ticker) return;

            var confirm = MessageBox.Show($"Delete ticker \"{ticker.Name}\"?",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // The name goes inside braces in the command string, unlike the direct call used for
            // saving.
            _interpreter.Execute($"#unticker {{{ticker.Name}}}");
            if (_profile is not null)
                ProfileDataService.Save(_profile.Id, _interpreter);

            RefreshTickers(TickerSearchBox.Text);
            ClearTickerForm();
        }

        private void ClearTickerForm_Click(object sender, RoutedEventArgs e) => ClearTickerForm();

        private void ClearTickerForm()
        {
            _selectedTicker = null;
            TickerFormTitle.Text = "Select a ticker";
            TickerNameBox.Clear();
            TickerSecondsBox.Clear();
            TickerBodyBox.Clear();
            SetTickerEngineSelection("TinTin");
            SaveTickerButton.IsEnabled = false;
            DeleteTickerButton.IsEnabled = false;
        }

        // ------------------------------------------------------------------ Delays

        private void RefreshDelays()
        {
            // The list is rebuilt with new row objects each time. The old selection is found again
            // by Id, since the seconds text changes every tick.
            var selected = DelaysList.SelectedItem as DelayRow;
            var selectedId = selected?.Id;
            var items = _interpreter.GetDelays().Select(d => new DelayRow(
                d.Id,
                d.Body.Length > 60 ? d.Body[..60] + "…" : d.Body,
                d.SecondsRemaining.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s",
                d.Class ?? "")).ToList();
            DelaysList.ItemsSource = items;
            if (selectedId != null)
                DelaysList.SelectedItem = items.FirstOrDefault(r => r.Id == selectedId);
        }

        private void DelaysList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Replacing ItemsSource can clear the selection and raise this event, so the button
            // may briefly disable before the selection is restored.
            CancelDelayButton.IsEnabled = DelaysList.SelectedItem != null;
        }

        private void CancelDelay_Click(object sender, RoutedEventArgs e)
        {
            if (DelaysList.SelectedItem is not DelayRow row) return;
            _interpreter.Execute($"#undelay {{{row.Id}}}");
            // Refresh at once so the cancelled delay disappears without waiting up to a second for
            // the timer.
            RefreshDelays();
        }

        private void NewDelay_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new NewDelayDialog { Owner = this };
            // Anything other than an explicit true, such as Cancel or closing the dialog, creates
            // nothing.
            if (dialog.ShowDialog() != true) return;
            // Seconds are written with the invariant culture so the command always uses a dot as
            // decimal separator.
            _interpreter.Execute($"#delay {{{dialog.DelayId}}} {{{dialog.Seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}}} {{{dialog.Body}}}");
            RefreshDelays();
        }

        /// <summary>
        /// Display-only row; Id is the key used to restore the selection and to cancel the delay.
        /// </summary>
        private record DelayRow(string Id, string BodyPreview, string SecondsText, string ClassText);
    }
}
