using brimeVel.Client.Core.Lua;
using brimeVel.Client.Rendering;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Text.RegularExpressions;

namespace brimeVel.Client.Core;

/// <summary>
/// Central coordinator for a MUD session.  Wires together the connection,
/// output parser, ANSI renderer, and script interpreter so every component
/// can react to events without being tightly coupled.
/// </summary>
public sealed class SessionManager : IAsyncDisposable
{
    /// <summary>
    /// The parser, router and narrator are private. Callers reach output only through the events
    /// below and through OutputBuffer.
    /// </summary>
    private readonly MudOutputParser                        _parser;
    private readonly OutputRouter                           _router;
    private readonly TtsNarrator                            _narrator;
    private readonly LuaScriptEngine                        _luaEngine;
    private readonly ILogger<SessionManager>                _log;

    /// <summary>Saved UI context so background-thread callbacks can be dispatched back to the UI thread.</summary>
    private readonly System.Threading.SynchronizationContext? _uiContext;

    public MudConnection      Connection        { get; }
    public ScriptInterpreter  Interpreter       { get; }
    public MapAdapter         MapAdapter        { get; }

    /// <summary>Ordered buffer of recent output lines, used by #grep.</summary>
    public OutputBuffer       OutputBuffer      { get; }
    public bool               IsConnected       => Connection.State == ConnectionState.Connected;
    public ConnectionProfile? ActiveProfile     { get; private set; }

    /// <summary>
    /// Whether the client echoes sent commands back to the output.
    /// Set from <see cref="ConnectionProfile.LocalEcho"/> in
    /// <see cref="ConnectAsync"/>.
    /// </summary>
    public bool LocalEcho => Interpreter.CommandEchoEnabled;

    // ── Events for the UI layer ───────────────────────────────────────────────

    /// <summary>Fired on the UI thread when the server confirms the connection.</summary>
    public event Action? OnConnected;

    /// <summary>Fired on the UI thread when the server drops the session.</summary>
    public event Action? OnDisconnected;

    /// <summary>Fired before a profile is applied, so the
    /// settings panel can refresh its checkboxes with profile-specific
    /// defaults. Subscribers should guard against event loops when
    /// setting child control values.</summary>
    public event Action<ConnectionProfile>? OnProfileLoading;

    public event Action<string, string>? OnSplitUpdated;          // zone, formattedText

    /// <summary>Fired (on UI thread) when a GMCP packet arrives.</summary>
    public event Action<string, string>? OnGmcpReceived;          // (package, json)

    /// <summary>Fired (on UI thread) when a named split zone's buffer changes.
    /// Carries the pane id and the current line snapshot so the UI can swap
    /// its display buffer without routing through the main output pane.</summary>
    public event Action<string, IReadOnlyList<OutputLine>>? OnPaneContentUpdated;

    /// <summary>Fired (on UI thread) when a script sets the <c>y1</c> value of
    /// a screen pane (<c>screen[panes][id][y1]</c>), carrying the pane id.</summary>
    public event Action<string>? OnPaneActivated;

    /// <summary>
    /// Stays "default" until ConnectAsync picks a name from the profile. Every SESSION event sends
    /// the current value as its first argument.
    /// </summary>
    private string _sessionName = "default";

    // Deduplication: suppress a received line that duplicates a recently
    // recorded server line.  Kept as a small circular buffer so interleaved
    // icon-status lines (e.g. "*poisoned* [ Af*A-**]" in BatMUD's GMCP mode)
    // do not reset the check and allow a subsequent duplicate to slip through.
    // Each command handed to the connection (SendToMud) clears it, so the reply
    // to a repeated command is shown, whether typed, a macro, a button or a script.
    private readonly string[] _dedupBuf = new string[5];
    /// <summary>
    /// Grows on every record and is never wrapped. The slot is head modulo 5, so after 7 records
    /// the next line goes to slot 2, overwriting the oldest.
    /// </summary>
    private int _dedupHead = 0;

    // ── Construction ─────────────────────────────────────────────────────────

    /// <param name="outputBuffer">
    ///   Optional pre-created <see cref="OutputBuffer"/>.  Supply one when
    ///   it has to exist before the session does — callers create one
    ///   standalone, pass it here, and hand the same instance to the display.
    /// </param>
    /// <param name="loggerFactory">
    ///   Optional <see cref="ILoggerFactory"/>.  When provided, a per-component
    ///   logger is passed to the connection, interpreter, and lua engine.
    /// </param>
    public SessionManager(OutputBuffer? outputBuffer = null, ILoggerFactory? loggerFactory = null)
    {
        // Captured once, so construct on the UI thread if callbacks must land there. When it is
        // null, every handler below runs inline on whatever thread raised the event.
        _uiContext = System.Threading.SynchronizationContext.Current;
        _log = loggerFactory?.CreateLogger<SessionManager>() ?? NullLogger<SessionManager>.Instance;

        Connection       = new MudConnection(loggerFactory?.CreateLogger<MudConnection>());
        Interpreter      = new ScriptInterpreter(logger: loggerFactory?.CreateLogger<ScriptInterpreter>());
        Interpreter.Sounds = new SoundPlayerService(loggerFactory?.CreateLogger<SoundPlayerService>());
        _luaEngine       = new LuaScriptEngine(Interpreter, loggerFactory?.CreateLogger<LuaScriptEngine>());
        Interpreter.RegisterEngine(_luaEngine);
        MapAdapter       = new MapAdapter();

        // The same instance may be shared with the display, so both read the lines the router
        // writes.
        OutputBuffer     = outputBuffer ?? new OutputBuffer();
        _parser          = new MudOutputParser();
        // The router shares the parser's ANSI parser, so colour state carries over between parsed
        // lines and routed output.
        _router          = new OutputRouter(OutputBuffer, _parser.AnsiParser);
        _narrator        = new TtsNarrator();
        _router.Narrator = _narrator;

        // Every field the handlers reference must be assigned before this call.
        WireEvents();

        // Scripts can read recent output lines (raw text) from the buffer.
        Interpreter.GetScrollback = maxLines => OutputBuffer.GetLines(maxLines).Select(l => l.RawText);

        // The interpreter and the adapter hold the same map object, so script changes show up in
        // the adapter without copying.
        Interpreter.ActiveMap = MapAdapter.Map;
        Interpreter.MapUpdated += () => MapAdapter.RaiseUpdated();

        // Fired before any profile startup script is loaded in ConnectAsync, so handlers defined
        // by that script never see it.
        Interpreter.FireEvent("PROGRAM START");
        _log.LogDebug("SessionManager initialized");
    }

    private void WireEvents()
    {
        // ── MUD output → parser → router ────────────────────────────────────
        // Dispatched to UI thread so the OutputBuffer is only ever
        // touched from one thread.
        Connection.LineReceived += line =>
        {
            // Empty lines are neither checked nor recorded. Blank lines always pass, and they
            // never take a dedup slot.
            if (line.Length > 0)
            {
                // Status lines (e.g. BatMUD's "*poisoned* [ Af*A-**]" in GMCP mode)
                // can arrive again unchanged right after the first copy.
                // Suppress a line that matches one of the recently recorded lines.
                if (IsRecentDuplicate(line))
                    return;
                // Recording happens on the connection's thread before the post, so the buffer is
                // up to date before the next line arrives.
                RecordServerLine(line);
            }
            if (_uiContext != null)
                _uiContext.Post(_ => { Interpreter.ProcessOutput(line, false); Interpreter.FlushPaneBuffers(); }, null);
            else
            { Interpreter.ProcessOutput(line, false); Interpreter.FlushPaneBuffers(); }
        };

        // Scripts echoing text → same pipeline as server output
        Interpreter.EchoToOutput += line => _parser.Parse(line);

        // Interpreter wants to send to the server → forward
        // (fire-and-forget; the handler returns void, not Task)
        Interpreter.SendToMud += async text =>
        {
            // Only the slots are cleared. The head keeps counting, which is harmless because the
            // check scans every slot.
            Array.Clear(_dedupBuf, 0, _dedupBuf.Length);
            await Connection.SendAsync(text);
        };

        // ── Parser output → colour-assigned display ──────────────────────────
        _parser.OnLineParsed += _router.HandleParsedLine;

        _parser.OnPrompt += raw =>
        {
            // The router shows the prompt before scripts see the RECEIVED PROMPT event. Its
            // arguments are the raw text and the ANSI-stripped text.
            _router.HandlePrompt(raw);
            // Broadcast prompt event so #event patterns can watch for prompts.
            string stripped = StripAnsi(raw);
            Interpreter.FireEvent("RECEIVED PROMPT", [raw, stripped]);
        };

        // ── Connection status events ──────────────────────────────────────────
        Connection.Connected += () =>
        {
            _log.LogInformation("Session connected");
            // Cleared before the banner is parsed, so colour left over from an earlier session
            // cannot tint it.
            _parser.ResetAnsiState();
            PostToUi(() => _parser.Parse($"\x1b[32m[Connected to {Connection.ConnectedHost}:{Connection.ConnectedPort}]\x1b[0m"));
            PostToUi(() => OnConnected?.Invoke());

            // Capture connection info before the posted lambdas run, so the
            // event-fire captures are identical strings.
            string host = Connection.ConnectedHost;
            string ip   = Connection.ConnectedIp;
            string port = Connection.ConnectedPort.ToString();

            // Fire session-lifecycle events for TinTin++ #event patterns.
            if (_uiContext != null)
                _uiContext.Post(_ =>
                {
                    // Argument order is name, host, ip, port, then a trailing empty string.
                    Interpreter.FireEvent("SESSION CONNECTED",    new[] { _sessionName, host, ip, port, "" });
                    Interpreter.FireEvent("SESSION ACTIVATED",    new[] { _sessionName });
                    Interpreter.FireEvent("sysConnectionEvent");
                }, null);
            else
            {
                Interpreter.FireEvent("SESSION CONNECTED",    new[] { _sessionName, host, ip, port, "" });
                Interpreter.FireEvent("SESSION ACTIVATED",    new[] { _sessionName });
                Interpreter.FireEvent("sysConnectionEvent");
            }
        };

        Connection.Disconnected += () =>
        {
            // The head is reset as well, so the next session records from slot 0 with no lines
            // from the old one.
            Array.Clear(_dedupBuf, 0, _dedupBuf.Length);
            _dedupHead = 0;
            _log.LogInformation("Session disconnected");
            _parser.ResetAnsiState();
            PostToUi(() => _parser.Parse("\x1b[31m[Disconnected]\x1b[0m"));
            PostToUi(() => OnDisconnected?.Invoke());

            // Read after the drop, so these are whatever the connection still reports at that
            // moment.
            string host = Connection.ConnectedHost;
            string ip   = Connection.ConnectedIp;
            string port = Connection.ConnectedPort.ToString();
            if (_uiContext != null)
                _uiContext.Post(_ =>
                {
                    Interpreter.FireEvent("SESSION DEACTIVATED",    new[] { _sessionName });
                    Interpreter.FireEvent("SESSION DISCONNECTED",   new[] { _sessionName, host, ip, port });
                    Interpreter.FireEvent("sysDisconnectionEvent");
                }, null);
            else
            {
                Interpreter.FireEvent("SESSION DEACTIVATED",    new[] { _sessionName });
                Interpreter.FireEvent("SESSION DISCONNECTED",   new[] { _sessionName, host, ip, port });
                Interpreter.FireEvent("sysDisconnectionEvent");
            }
        };

        Connection.PromptReceived += raw =>
        {
            // Record the prompt line so that if the MUD resends it as a
            // received line, the 5-slot buffer still holds it and can
            // block the duplicate.  Only record when there is actual text.
            if (raw.Length > 0) RecordServerLine(raw);

            if (_uiContext != null)
                _uiContext.Post(_ => { Interpreter.ProcessOutput(raw, isPrompt: true); Interpreter.FlushPaneBuffers(); }, null);
            else
            { Interpreter.ProcessOutput(raw, isPrompt: true); Interpreter.FlushPaneBuffers(); }
        };

        // ── Scripting engine UI dispatcher ────────────────────────────────
        Interpreter.UiPost = action =>
        {
            // With no UI context, the action runs at once on the caller's thread.
            if (_uiContext != null)
                _uiContext.Post(_ => action(), null);
            else
                action();
        };

        Interpreter.RequestDisconnect += () => Connection.Disconnect();

        // A script can toggle the session echo via #config local_echo; fold
        // the change back into the active in-memory profile so the UI stays
        // consistent without a persist round-trip.
        Interpreter.CommandEchoChangedByScript = value =>
        {
            // Before the first ConnectAsync there is no profile, so the change lives only in the
            // interpreter.
            if (ActiveProfile != null) ActiveProfile.LocalEcho = value;
        };

        // ── Lua engine → GMCP channel ──────────────────────────────────────
        Interpreter.SendGmcp += (pkg, json) =>
            Connection.SendGmcpAsync(pkg, json);

        // ── Split zone updates ──────────────────────────────────────────────
        Interpreter.SplitZoneUpdated += (zone, content) =>
        {
            if (_uiContext != null)
                _uiContext.Post(_ => OnSplitUpdated?.Invoke(zone, content), null);
            else
                OnSplitUpdated?.Invoke(zone, content);
        };

        // ── Per-pane buffer content dispatch ────────────────────────────────
        // Splits raw text into OutputLines (ANSI-parsed once here), then
        // posts a single UI callback per flush.
        Interpreter.PaneContentUpdated += (paneId, rawLines) =>
        {
            // ANSI parsing runs on the raising thread, and only the finished list is posted.
            // Timestamp is the conversion time, not the arrival time.
            var ansiParser = _parser.AnsiParser;
            var outputLines = rawLines.Select(l => new OutputLine
            {
                RawText   = l.Text,
                CleanText = StripAnsi(l.Text),
                Spans     = ansiParser.Parse(l.Text),
                Timestamp = DateTime.Now,
            }).ToList();

            if (_uiContext != null)
                _uiContext.Post(_ => OnPaneContentUpdated?.Invoke(paneId, outputLines), null);
            else
                OnPaneContentUpdated?.Invoke(paneId, outputLines);
        };

        // ── Pane frame activated via #screen ───────────────────────────────
        Interpreter.Variables.VariableChanged += (_, e) =>
        {
            // Only care about screen[panes][id][y1] being set.
            if (!e.Name.StartsWith("screen[panes][") || !e.Name.EndsWith("][y1]"))
                return;
            // A null or empty y1 is ignored, so clearing the value does not activate the pane.
            if (string.IsNullOrEmpty(e.NewValue))
                return;

            // Extract pane id from "screen[panes][{id}][y1]".
            int keyStart = "screen[panes][".Length;
            // Takes the first "][y1]" after the prefix. For "screen[panes][chat][y1]", keyStart is
            // 14, keyEnd is 18 and the id is "chat".
            int keyEnd   = e.Name.IndexOf("][y1]", keyStart);
            if (keyEnd < 0) return;
            string id = e.Name[keyStart..keyEnd];

            if (_uiContext != null)
                _uiContext.Post(_ => OnPaneActivated?.Invoke(id), null);
            else
                OnPaneActivated?.Invoke(id);
        };

        // ── MXP channel ────────────────────────────────────────────────
        Connection.MxpEnabled += () =>
        {
            _log.LogInformation("MXP protocol negotiated with server");
        };

        // ── GMCP channel ────────────────────────────────────────────────
        Connection.GmcpEnabled += () =>
        {
            _log.LogInformation("GMCP protocol negotiated with server");
            // Announce capabilities to the server, including Char.Vitals
            Connection.SendGmcpAsync("Core.Hello",    "{\"client\":\"brimeVel\",\"version\":\"1.0\"}");
            Connection.SendGmcpAsync("Core.Supports.Set",
                "[\"Char 1\",\"Char.Vitals 1\",\"Char.Prompt 1\",\"Char.Status 1\",\"Char.Status.AffectedBy 1\",\"Char.Status.Timers 1\",\"Char.Affects 1\"]");
        };

        Connection.GmcpPacketReceived += (package, json) =>
        {
            // Dispatch to UI thread so the GMCP monitor window is updated safely.
            void Handle()
            {
                OnGmcpReceived?.Invoke(package, json);

                // Known packages are handled internally; only unknown ones
                // are shown in the user-visible output.
                if (!_knownGmcpPackages.Contains(package))
                    _parser.Parse($"\x1b[2m[GMCP] {package}\x1b[0m");

                // Monitor subscribers get the json exactly as received, which may be null. Scripts
                // get an empty string instead.
                Interpreter.HandleGmcpPacket(package, json ?? string.Empty);

                // Fire TinTin++ GMCP event for user-defined handlers.
                // The JSON payload is passed as the single event argument.
                Interpreter.FireEvent($"IAC SB GMCP {package.ToLower()} IAC SE", [json ?? string.Empty]);
            }

            if (_uiContext != null)
                _uiContext.Post(_ => Handle(), null);
            else
                Handle();
        };

        // ── MSDP channel: #event {IAC SB MSDP} gets %0 variable, %1 data, %2 plain
        Connection.MsdpDataReceived += (variable, data) =>
            PostToUi(() => Interpreter.FireEvent("IAC SB MSDP", [variable, data, StripAnsi(data)]));

        // ── Errors ──────────────────────────────────────────────────────────
        Connection.ErrorOccurred += msg =>
        {
            _log.LogError("Connection error: {Message}", msg);
            PostToUi(() => _parser.Parse($"\x1b[31m[Error] {msg}\x1b[0m"));
        };
    }

    // ── Public API ────────────────────────────────────────────────────────────

    public async Task ConnectAsync(ConnectionProfile profile,
                                   CharacterCredential? autoLogin = null,
                                   CancellationToken ct = default)
    {
        // Callers do not await this task, so the error is shown in the tab's output.
        if (string.IsNullOrWhiteSpace(profile.Host))
        {
            _parser.Parse("\x1b[31m[Error] No host configured. Set a host in the connection profile.\x1b[0m");
            return;
        }

        // Set before connecting and kept even if the connect fails. A startup script's local_echo
        // change is therefore written into this profile.
        ActiveProfile = profile;
        // Raised synchronously on the caller's thread, before any profile value is applied.
        OnProfileLoading?.Invoke(profile);

        // Resolve display name before connecting — used in SESSION CONNECTED events.
        _sessionName = profile.CharacterName.Length > 0 ? profile.CharacterName : profile.Name;

        // Set before the startup script loads, so a #config local_echo in that script wins over
        // the profile value.
        Interpreter.CommandEchoEnabled = profile.LocalEcho;
        _log.LogInformation("Connecting via profile '{Name}': {Host}:{Port}",
            profile.Name, profile.Host, profile.Port);

        if (!string.IsNullOrWhiteSpace(profile.StartupScript))
        {
            // A failing script is reported in the output and the connect goes ahead anyway.
            try { Interpreter.LoadScript(profile.StartupScript); }
            catch (Exception ex) { _parser.Parse($"\x1b[31m[Error loading startup script: {ex.Message}]\x1b[0m"); }
        }

        // Apply per-profile data (aliases, triggers, variables).
        ProfileDataService.Apply(ProfileDataService.Load(profile.Id), Interpreter);

        // The profile's Logging options start the session log, as #log append does.
        if (profile.LogEnabled && !string.IsNullOrWhiteSpace(profile.LogPath))
            Interpreter.StartLog(profile.LogPath, profile.LogTimestamp);

        // Hooked before connecting, so a login prompt that arrives right after the connect is not
        // missed.
        Action? unwireAutoLogin = autoLogin is null ? null
            : WireAutoLogin(autoLogin, profile.LoginNamePrompt, profile.LoginPasswordPrompt);

        _parser.Parse($"\x1b[33m[Connecting to {profile.Host}:{profile.Port}…]\x1b[0m");

        try
        {
            // After this await the code may continue off the UI thread. That is why the fallback
            // message goes through PostToUi.
            await Connection.ConnectAsync(profile.Host, profile.Port, profile, ct).ConfigureAwait(false);
        }
        catch (TlsHandshakeFailedException) when (profile.UseSsl)
        {
            // The profile had SSL/TLS on, the TCP connect worked, but the TLS
            // handshake failed — so this MUD isn't TLS-capable. Retry once as
            // plain Telnet and switch the saved profile over so subsequent
            // connects work without the user having to untick anything by hand.
            PostToUi(() => _parser.Parse("\x1b[33m[SSL/TLS handshake failed — this server doesn't appear to support TLS. Retrying as a plain connection and turning SSL/TLS off for this profile…]\x1b[0m"));
            // The in-memory profile is flipped first, because the retry passes this same profile
            // to the connection.
            profile.UseSsl = false;
            PersistUseSslDisabled(profile.Id);

            // Exceptions from the retry propagate to the caller. The finally block still runs.
            await Connection.ConnectAsync(profile.Host, profile.Port, profile, ct).ConfigureAwait(false);
        }
        finally
        {
            // A failed connect raises no Disconnected: leave no auto-login handler behind.
            if (!IsConnected) unwireAutoLogin?.Invoke();
        }
    }

    /// <summary>
    /// Writes a flipped-off <see cref="ConnectionProfile.UseSsl"/> back to the
    /// saved profile list so the fallback sticks across restarts. Best-effort:
    /// if the profile can't be found (deleted behind the scenes) it no-ops.
    /// </summary>
    private static void PersistUseSslDisabled(Guid profileId)
    {
        var profiles = ProfileService.Load();
        var match = profiles.Find(p => p.Id == profileId);
        // Returns early when the profile is missing or already off, so the file is written only
        // when something changes.
        if (match is null || !match.UseSsl) return;
        match.UseSsl = false;
        ProfileService.Save(profiles);
    }

    /// <summary>
    /// Watches incoming lines for the login prompts and sends credentials
    /// automatically: the character name when a line contains the name
    /// prompt, the password when a line contains the password prompt.
    /// Prompts ended by GA/EOR are watched too, in both prompt modes.
    /// The line handler is removed once both are sent or on disconnect;
    /// the returned action removes it as well.
    /// </summary>
    private Action? WireAutoLogin(CharacterCredential cred, string namePrompt, string passwordPrompt)
    {
        // A blank prompt turns off that half of the login.
        bool matchName     = !string.IsNullOrWhiteSpace(namePrompt);
        bool matchPassword = !string.IsNullOrWhiteSpace(passwordPrompt);

        // Nothing is hooked when both prompts are blank. The caller's ?.Invoke tolerates the null.
        if (!matchName && !matchPassword) return null;

        bool nameSent = false, passwordSent = false;

        void Handler(string line)
        {
            // Because of the else-if, a single line sends at most one credential. A line holding
            // both prompts sends only the name, and the password waits for a later line.
            if (matchName && !nameSent && line.Contains(namePrompt, StringComparison.OrdinalIgnoreCase))
            {
                nameSent = true;
                // Not awaited. The handler returns before the send completes.
                Connection.SendAsync(cred.Name);
            }
            else if (matchPassword && !passwordSent && line.Contains(passwordPrompt, StringComparison.OrdinalIgnoreCase))
            {
                passwordSent = true;
                Connection.SendAsync(CredentialProtector.Unprotect(cred.EncryptedPassword));
            }
            // A disabled half counts as done. With only a name prompt configured, the handler
            // unhooks right after the name is sent.
            if (nameSent || !matchName)
                if (passwordSent || !matchPassword)
                    Unhook();
        }

        void Unhook()
        {
            Connection.LineReceived   -= Handler;
            Connection.PromptReceived -= Handler;
            // Removing handlers that are no longer subscribed does nothing, so calling Unhook
            // twice is harmless.
            Connection.Disconnected   -= Unhook;
        }

        // This runs on the connection's thread and sees every line, including ones the session's
        // dedup drops. That return only leaves the session's own handler.
        Connection.LineReceived   += Handler;
        Connection.PromptReceived += Handler;
        Connection.Disconnected   += Unhook;
        return Unhook;
    }

    public void SendInput(string text)
    {
        Interpreter.ProcessInput(text);
        // Flushed after each input, so pane output produced by the command reaches the UI straight
        // away.
        Interpreter.FlushPaneBuffers();
    }

    public void Disconnect() => Connection.Disconnect();

    public async ValueTask DisposeAsync()
    {
        _narrator.Dispose();
        _luaEngine.Dispose();
        await Connection.DisposeAsync();
    }

    // ── Private helpers ───────────────────────────────────────────────────────

    /// <summary>GMCP packages that are handled entirely by the client and should never
    /// appear as raw text in the output window.</summary>
    private static readonly HashSet<string> _knownGmcpPackages =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "Char.Vitals", "Char.Base", "Char.Affects", "Char.Affect",
            "Char.Prompt", "Char.Status", "Char.Status.AffectedBy", "Char.Status.Timers",
            "Room.Info", "Core.Ping", "Core.Goodbye",
        };

    /// <summary>
    /// Removes only CSI sequences made of digits and semicolons and ending in a letter, such as
    /// "\x1b[1;31m". Other escape forms stay in the text.
    /// </summary>
    private static readonly Regex _ansiRx = new(@"\x1b\[[0-9;]*[A-Za-z]", RegexOptions.Compiled);

    private bool IsRecentDuplicate(string line)
    {
        // Exact ordinal comparison across all 5 slots. Cleared slots are null and are skipped.
        foreach (var c in _dedupBuf)
            if (c is not null && c == line) return true;
        return false;
    }

    private void RecordServerLine(string line)
    {
        _dedupBuf[_dedupHead % _dedupBuf.Length] = line;
        _dedupHead++;
    }

    // ── Settings ────────────────────────────────────────────────────────────

    /// <summary>
    /// Pushes the subset of <see cref="ClientSettings"/> relevant to this
    /// session (speedwalk, verbose, repeat-enter, global sound volume) into
    /// the live interpreter and TTS narrator.
    /// </summary>
    public void ApplySettings(ClientSettings settings)
    {
        Interpreter.SpeedwalkEnabled    = settings.SpeedwalkEnabled;
        Interpreter.VerboseMode         = settings.VerboseMode;
        Interpreter.RepeatEnterEnabled  = settings.RepeatEnterCommand;
        // Settings volume runs from 0 to 100 and the player takes 0.0 to 1.0, so 75 becomes 0.75.
        // Play clamps the result.
        if (Interpreter.Sounds != null)
            Interpreter.Sounds.Volume   = settings.SoundVolume / 100.0;
        _narrator.ApplySettings(settings);
    }

    private void PostToUi(Action action)
    {
        if (_uiContext != null)
            _uiContext.Post(_ => action(), null);
        else
            action();
    }

    private static string StripAnsi(string s) =>
        _ansiRx.Replace(s, string.Empty);
}
