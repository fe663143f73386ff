using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using brimeVel.Client.Core;
using brimeVel.Client.UI.Controls;

namespace brimeVel.Client.UI.Session;

/// <summary>
/// One tab: a session's output, its input row and its side docks. It owns the SessionManager,
/// made here on the UI thread so the session captures the UI's SynchronizationContext.
/// </summary>
public partial class SessionTabView : UserControl
{
    private const string NoProfileLabel = "New Session";

    private readonly List<string> _history = new();
    private int _historyIndex;
    private int _historySize;
    private readonly Dictionary<string, OutputView> _panes = new(StringComparer.OrdinalIgnoreCase);

    public SessionManager Session { get; }

    /// <summary>Raised when the label or the connection state shown in the tab header changes.</summary>
    public event Action<SessionTabView>? HeaderChanged;

    public string DisplayName => Session.ActiveProfile?.Name is { Length: > 0 } name ? name : NoProfileLabel;

    public bool IsConnected => Session.IsConnected;

    public SessionTabView(ClientSettings settings)
    {
        InitializeComponent();
        Session = new SessionManager();

        // OnUi appends at once on the UI thread and otherwise queues the append on the dispatcher.
        Session.OutputBuffer.OnLineAdded += line => OnUi(() => OutputPane.AppendLine(line));
        OutputPane.LinkClicked += Session.Interpreter.EngineInvokeLink;
        // Both the stored buffer and the visible pane are emptied, so a redraw cannot bring the
        // old lines back.
        Session.Interpreter.ClearScrollback = () =>
        {
            Session.OutputBuffer.Clear();
            OnUi(OutputPane.Clear);
        };
        RightDock.InitializeSession(Session);

        Session.OnConnected += RaiseHeaderChanged;
        // A dropped connection puts the plain input box back, so the masked box is not left
        // showing.
        Session.OnDisconnected += () => { ShowPasswordInput(false); RaiseHeaderChanged(); };
        Session.OnProfileLoading += _ => OnUi(RaiseHeaderChanged);
        // The server taking over echo means the text should not be shown, so echo off selects the
        // password box.
        Session.Connection.EchoChanged += echo => OnUi(() => ShowPasswordInput(!echo));

        Session.OnSplitUpdated += ShowSplitZone;
        Session.OnPaneContentUpdated += (id, lines) => Pane(id).SetLines(lines);
        Session.OnPaneActivated += id => Pane(id).Visibility = Visibility.Visible;

        ApplySettings(settings);
    }

    public void ApplySettings(ClientSettings settings)
    {
        Session.ApplySettings(settings);
        OutputPane.SetFont(settings.OutputFont, settings.OutputFontSize);
        _historySize = settings.HistorySize;
        // Lowering the history size drops the oldest entries. The index goes past the newest,
        // where Up starts from.
        if (_history.Count > _historySize) _history.RemoveRange(0, _history.Count - _historySize);
        _historyIndex = _history.Count;
    }

    public void FocusInput()
    {
        if (PasswordInput.Visibility == Visibility.Visible) PasswordInput.Focus();
        else InputBox.Focus();
    }

    public ValueTask DisposeSessionAsync() => Session.DisposeAsync();

    private void RaiseHeaderChanged() => HeaderChanged?.Invoke(this);

    private void OnUi(Action action)
    {
        if (Dispatcher.CheckAccess()) action();
        else Dispatcher.InvokeAsync(action);
    }

    // ── Input ───────────────────────────────────────────────────────────────

    private void Input_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Macros win over the input box's own use of a key (arrows, ctrl+letters).
        if (MacroKeys.ToMacroName(e.Key == Key.System ? e.SystemKey : e.Key, Keyboard.Modifiers) is { } macro && Session.Interpreter.FireMacro(macro))
        {
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            case Key.Enter:
                e.Handled = true;
                if (sender == PasswordInput) SendPassword();
                else SendTyped();
                break;
            // _historyIndex == _history.Count means past the newest entry, where the box shows an
            // empty line.
            case Key.Up when sender == InputBox && _historyIndex > 0:
                e.Handled = true;
                ShowHistory(--_historyIndex);
                break;
            case Key.Down when sender == InputBox && _historyIndex < _history.Count:
                e.Handled = true;
                ShowHistory(++_historyIndex);
                break;
        }
    }

    private void SendTyped()
    {
        string text = InputBox.Text;
        // Enter on an empty line repeats the last command when the interpreter's repeat_enter is on
        // (set from RepeatEnterCommand, or by #config repeat_enter).
        if (text.Length == 0 && Session.Interpreter.RepeatEnterEnabled && _history.Count > 0) text = _history[^1];
        InputBox.Clear();

        // Empty lines and repeats of the last entry are not stored.
        if (text.Length > 0 && (_history.Count == 0 || _history[^1] != text))
        {
            _history.Add(text);
            if (_history.Count > _historySize) _history.RemoveRange(0, _history.Count - _historySize);
        }
        _historyIndex = _history.Count;

        if (Session.LocalEcho && text.Length > 0) Session.Interpreter.EngineEcho($"\x1b[33m{text}\x1b[0m");
        // An empty line is still sent, as a bare Enter.
        Session.SendInput(text);
    }

    /// <summary>A password goes to the server as typed: never echoed, kept in history or run as a script.</summary>
    private void SendPassword()
    {
        string password = PasswordInput.Password;
        PasswordInput.Clear();
        _ = Session.Connection.SendAsync(password);
    }

    private void ShowHistory(int index)
    {
        InputBox.Text = index < _history.Count ? _history[index] : string.Empty;
        InputBox.CaretIndex = InputBox.Text.Length;
    }

    private void ShowPasswordInput(bool masked)
    {
        // Focus moves to the box just shown only if one of the boxes had it, so an echo change
        // from the server does not pull focus from elsewhere.
        bool hadFocus = InputBox.IsKeyboardFocused || PasswordInput.IsKeyboardFocused;
        PasswordInput.Visibility = masked ? Visibility.Visible : Visibility.Collapsed;
        InputBox.Visibility = masked ? Visibility.Collapsed : Visibility.Visible;
        if (hadFocus) FocusInput();
    }

    // ── #split zones and #screen panes ────────────────────────────────────────

    private void ShowSplitZone(string zone, string text)
    {
        if (zone == "left")
        {
            LeftDock.SetContent(text);
            return;
        }
        var block = zone switch { "top" => TopZone, "bottom" => BottomZone, "right" => RightZone, _ => null };
        if (block is null) return;
        block.Text = text;
        // Empty text hides the zone, and zone names other than these four are ignored.
        block.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private OutputView Pane(string id)
    {
        if (!_panes.TryGetValue(id, out var pane))
        {
            // Pane ids compare ignoring case, and a pane is made on first use, so content may
            // arrive before activation.
            pane = new OutputView { Height = 150, ToolTip = id };
            _panes[id] = pane;
            PaneHost.Children.Add(pane);
        }
        return pane;
    }
}
