using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Pipelines;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace brimeVel.Client.Core;

/// <summary>
/// Manages a single TCP connection to a MUD server.
///
/// Protocol stack (per connection):
///   TCP → [optional TLS] → telnet negotiation → [MCCP2 Pipe] → MXP cleanup → lines / prompts
///
/// Fires LineReceived and PromptReceived events on the threadpool thread.
/// Callers must marshal to the UI thread themselves (e.g. Dispatcher.InvokeAsync).
/// </summary>
public sealed class MudConnection : IAsyncDisposable
{
    // ── Telnet command bytes ──────────────────────────────────────────────────
    private const byte IAC  = 255;
    private const byte WILL = 251;
    private const byte WONT = 252;
    private const byte DO   = 253;
    private const byte DONT = 254;
    private const byte SB   = 250;   // subnegotiation begin
    private const byte SE   = 240;   // subnegotiation end
    private const byte GA   = 249;   // Go Ahead (prompt terminator)
    private const byte EOR  = 239;   // End of Record (prompt terminator)

    // ── Telnet option codes ───────────────────────────────────────────────────
    private const byte OPT_ECHO   = 1;
    private const byte OPT_SGA    = 3;
    private const byte OPT_TTYPE  = 24;
    private const byte OPT_NAWS   = 31;
    private const byte OPT_MSDP   = 69;
    private const byte OPT_MSSP   = 70;
    private const byte OPT_MCCP2  = 86;
    private const byte OPT_MSP    = 90;
    private const byte OPT_MXP    = 91;
    private const byte OPT_CHARSET = 42;
    private const byte OPT_GMCP   = 201;

    // ── Buffer ────────────────────────────────────────────────────────────────
    private const int BufferSize = 4096;

    // ── Fields ────────────────────────────────────────────────────────────────
    private TcpClient?          _client;
    private Stream?             _stream;
    private CancellationTokenSource? _cts;
    private Task?               _readTask;
    private bool                _useSsl;
    private bool                _sslAllowUntrusted;
    private readonly ILogger<MudConnection> _log;

    // Per-connection capability flags (set from profile in ConnectAsync)
    private bool _mccpEnabled;
    private bool _mxpEnabled;
    private bool _gmcpEnabled;
    private bool _nawsEnabled;
    private bool _gaEorPrompt;
    private bool _packetPatch;
    private int  _packetPatchDelayMs;
    private string _terminalType = "brimeVel"; // TTYPE reply, from the profile

    // Negotiated per-session state
    private bool _mccpActive;
    private bool _mxpActive;
    private bool _gmcpActive;
    private bool _echoActive = true; // client echoes chars; toggled by server WILL/WONT ECHO

    // Public echo state — false while the server handles echoing (e.g. password input)
    public bool EchoEnabled => _echoActive;

    // MCCP decompression pipeline
    private Pipe?                    _mccpPipe;
    private Task?                    _mccpInflateTask;

    // NAWS / TTYPE / CHARSET state
    private bool _charsetEnabled;
    private bool _utf8Active;
    private Decoder _utf8Decoder = Encoding.UTF8.GetDecoder();
    private readonly char[] _decodeCharBuf = new char[4];
    private bool _inSubneg; // true while inside an SB ... SE block (across read boundary)
    private byte _subnegOpt; // option code of the current SB block
    private readonly List<byte> _subnegBuf = new();
    private byte[] _pendingTelnet = []; // an unfinished telnet command, finished by the next read (or MCCP chunk)

    // Strips complete MXP tags (<…>), comments (<!--…--> / <!ELEMENT …>),
    // and orphaned closing tags (</tag>) that arrive in separate server messages.
    private static readonly Regex _mxpRx =
        new(@"<!--.*?-->|<!ELEMENT[^>]*>|<!ATTLIST[^>]*>|</?[A-Za-z][^>]*>",
            RegexOptions.Compiled | RegexOptions.Singleline);

    // MXP mode-change sequences sent by Aardwolf and others: ESC[Nz
    // e.g. ESC[1z (secure/MXP line), ESC[0z (locked/plain line), ESC[2z (reset).
    // These are control-character sequences, not text, and must be stripped before regex processing.
    private static readonly Regex _mxpModeRx = new(@"\x1b\[\d+z", RegexOptions.Compiled);

    // ── Connection state ──────────────────────────────────────────────────────
    public ConnectionState State { get; private set; }
    public string ConnectedHost { get; private set; } = string.Empty;
    public int ConnectedPort { get; private set; }

    /// <summary>Remote IP address after connect (may be same as host if host is already an IP).</summary>
    public string ConnectedIp { get; private set; } = string.Empty;
    /// <summary>Most recently sent NAWS window size. Defaults to 200×50.</summary>
    public (int Width, int Height) WindowSize { get; set; } = (200, 50);

    // ── Events (fire on threadpool — MARSHAL TO UI THREAD) ───────────────────
    public event Action<string>?              LineReceived;
    public event Action<string>?              PromptReceived;
    public event Action?                      MxpEnabled;
    public event Action?                      GmcpEnabled;
    public event Action<string, string>?      GmcpPacketReceived;
    public event Action<string, string>?      MsdpDataReceived;
    public event Action<string, string>?      MsspDataReceived;
    public event Action<bool>?                EchoChanged; // server WILL/WONT ECHO toggled
    public event Action<string>?              ErrorOccurred;
    public event Action?                      Connected;
    public event Action?                      Disconnected;

    public MudConnection(ILogger<MudConnection>? logger = null) =>
        _log = logger ?? NullLogger<MudConnection>.Instance;

    // ── Public API ────────────────────────────────────────────────────────────

    public async Task ConnectAsync(string host, int port, ConnectionProfile? profile = null, CancellationToken ct = default)
    {
        // Only the Connected state is rejected; a call made while Connecting is not blocked by
        // this check.
        if (State == ConnectionState.Connected)
        {
            _log.LogWarning("ConnectAsync called while already connected — ignored");
            return;
        }

        // Without a profile every option is offered except GA/EOR prompts, PacketPatch and TLS.
        _mccpEnabled       = profile?.Mccp ?? true;
        _mxpEnabled        = profile?.Mxp  ?? true;
        _gmcpEnabled       = profile?.Gmcp ?? true;
        _nawsEnabled       = profile?.Naws ?? true;
        _gaEorPrompt       = profile?.GaEorPrompt ?? false;
        _packetPatch       = profile?.PacketPatch ?? false;
        _packetPatchDelayMs = profile?.PacketPatchDelayMs ?? 50;
        _useSsl            = profile?.UseSsl ?? false;
        _sslAllowUntrusted = profile?.SslAllowUntrusted ?? true;
        _charsetEnabled    = profile?.Utf8Negotiation ?? true;
        // A blank or whitespace-only terminal type falls back to "brimeVel".
        _terminalType      = string.IsNullOrWhiteSpace(profile?.TelnetTerminalType) ? "brimeVel" : profile.TelnetTerminalType;

        // An instance can reconnect after a disconnect, so all negotiated state from the last
        // session is reset here. That includes the decoder's partial bytes and any pending telnet
        // or SB bytes.
        _mccpActive = false;
        _mxpActive  = false;
        _gmcpActive = false;
        _echoActive = true;
        _utf8Active = false;
        _utf8Decoder = Encoding.UTF8.GetDecoder();
        _mccpPipe        = null;
        _mccpInflateTask = null;
        _inSubneg        = false;
        _subnegBuf.Clear();
        _pendingTelnet   = [];

        _log.LogInformation("Connecting to {Host}:{Port}  MCCP={Mccp} MXP={Mxp} NAWS={Naws} GA/EOR={Ga}",
            host, port, _mccpEnabled, _mxpEnabled, _nawsEnabled, _gaEorPrompt);

        State = ConnectionState.Connecting;

        try
        {
            // NoDelay sends each short command or negotiation reply at once instead of holding it
            // back for coalescing.
            _client = new TcpClient { NoDelay = true };

            // Connect by IP address when the host parses as one, otherwise by hostname
            if (IPAddress.TryParse(host, out var ip))
            {
                _log.LogInformation("Connecting by IP address {IP}:{Port}", ip, port);
                await _client.ConnectAsync(ip, port, ct).ConfigureAwait(false);
            }
            else
            {
                _log.LogInformation("Connecting by hostname {Host}:{Port}", host, port);
                await _client.ConnectAsync(host, port, ct).ConfigureAwait(false);
            }
            var networkStream = _client.GetStream();

            if (_useSsl)
            {
                var ssl = new SslStream(networkStream, false,
                    (_, cert, chain, errors) => ValidateServerCertificate(host, cert, chain, errors));
                try
                {
                    await ssl.AuthenticateAsClientAsync(
                        new SslClientAuthenticationOptions
                        {
                            TargetHost = host,
                            EnabledSslProtocols = SslProtocols.None  // OS picks best: TLS 1.2 / 1.3
                        }, ct);
                }
                catch (Exception ex)
                {
                    ssl.Dispose();
                    // The SslStream is disposed here because _stream is not set yet. The outer
                    // catch then sets State to Error and disposes the TcpClient before rethrowing.
                    throw new TlsHandshakeFailedException(
                        $"TLS handshake with {host}:{port} failed: {ex.Message}", ex);
                }
                _stream = ssl;
                _log.LogInformation("TLS established with {Host} ({Protocol})", host, ssl.SslProtocol);
            }
            else
            {
                _stream = networkStream;
            }

            State = ConnectionState.Connected;
            ConnectedHost = host;
            ConnectedPort = port;
            ConnectedIp   = (_client.Client.RemoteEndPoint as System.Net.IPEndPoint)?.Address.ToString() ?? string.Empty;
            _log.LogInformation("TCP connected to {Host}:{Port}", host, port);
            // Connected is raised before the read loop starts, so its handlers run before the
            // first LineReceived.
            Connected?.Invoke();

            // The source is linked to the caller's token, so cancelling ct also stops the read
            // loop. Disconnect and DisposeAsync cancel through _cts.
            _cts      = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The read loop runs on the threadpool, so every event from here on is raised off the
            // caller's thread.
            _readTask = Task.Run(() => ReadLoopAsync(_cts.Token), _cts.Token);
        }
        catch (Exception ex)
        {
            State = ConnectionState.Error;
            _log.LogError(ex, "Connection to {Host}:{Port} failed", host, port);
            ErrorOccurred?.Invoke("Connection failed: " + ex.Message);
            _client?.Dispose();
            _client = null;
            throw;
        }
    }

    public async Task SendAsync(string text, CancellationToken ct = default)
    {
        // Hide input typed while the server suppresses echo (passwords)
        string logText = _echoActive ? text : "********";
        // Sending happens only in the Connected state. Otherwise the text is dropped with a
        // warning, not an exception.
        if (_stream is null || State != ConnectionState.Connected)
        {
            _log.LogWarning("SendAsync while not connected — dropped: \"{Text}\"", logText);
            return;
        }

        // Each call sends one line ending in CRLF, encoded as UTF-8 whatever the CHARSET
        // negotiation did.
        var bytes = Encoding.UTF8.GetBytes(text + "\r\n");
        _log.LogTrace("→ MUD: \"{Text}\"", logText);
        try
        {
            // PacketPatch delays every send by PacketPatchDelayMs (50 ms by default). Cancellation
            // during the delay is caught and reported like a write error.
            if (_packetPatch)
                await Task.Delay(_packetPatchDelayMs, ct);

            await _stream.WriteAsync(bytes, ct);
            await _stream.FlushAsync(ct);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "SendAsync failed");
            ErrorOccurred?.Invoke("Send error: " + ex.Message);
        }
    }

    public void Disconnect()
    {
        _log.LogInformation("Disconnecting");
        // Cancel comes first so the read loop stops, then the writer is completed so the inflate
        // loop's read returns. The read task is not awaited, so Disconnected may be raised after
        // this returns.
        _cts?.Cancel();
        _mccpPipe?.Writer.Complete();
        TearDown();
    }

    // ── Read loop ─────────────────────────────────────────────────────────────

    private async Task ReadLoopAsync(CancellationToken ct)
    {
        _log.LogDebug("Read loop started");
        var buf        = new byte[BufferSize];
        var lineBuffer = new StringBuilder(256);

        try
        {
            while (!ct.IsCancellationRequested && _stream is not null)
            {
                int read = await _stream.ReadAsync(buf, ct);
                // Zero bytes means the server closed the connection; the finally block flushes and
                // raises Disconnected.
                if (read == 0) { _log.LogInformation("Server EOF"); break; }

                // Once MCCP activates, route all subsequent bytes through the
                // decompression pipeline instead of the raw telnet processor.
                if (_mccpActive)
                {
                    var result = await _mccpPipe!.Writer.WriteAsync(buf.AsMemory(0, read), ct);
                    if (result.IsCompleted)
                    {
                        // Pipe reader has completed — the inflate loop exited unexpectedly.
                        // Revert to plain telnet processing so we don't silently drop all data.
                        _mccpActive = false;
                        _log.LogWarning("MCCP pipe reader completed; reverting to plain mode");
                    }
                }
                else
                {
                    // Finish a telnet command left unfinished by the previous read.
                    byte[] data = _pendingTelnet.Length > 0 ? [.. _pendingTelnet, .. buf.AsSpan(0, read)] : buf;
                    // With carried-over bytes, data is a new array of those bytes followed by this
                    // read; without them it is buf itself. count covers both, e.g. 2 pending bytes
                    // plus 100 read gives 102. _pendingTelnet is cleared before processing because
                    // the handlers may set it again.
                    int count = _pendingTelnet.Length + read;
                    _pendingTelnet = [];
                    // A non-negative result means MCCP2 started inside this buffer. Bytes from
                    // that offset on are already compressed and must go to the pipe, not to the
                    // telnet parser.
                    int mccpStart = await ProcessBytesAsync(data, count, lineBuffer, ct);
                    // If MCCP signal arrived mid-buffer, hand any remaining bytes to the pipe.
                    if (_mccpActive && mccpStart >= 0 && mccpStart < count)
                        await _mccpPipe!.Writer.WriteAsync(data.AsMemory(mccpStart, count - mccpStart), ct);
                }
            }
        }
        catch (OperationCanceledException) { _log.LogDebug("Read loop cancelled"); }
        catch (Exception ex)
        {
            _log.LogError(ex, "Read loop error");
            ErrorOccurred?.Invoke("Connection error: " + ex.Message);
        }
        finally
        {
            FlushLineBuffer(lineBuffer);
            // Completing the writer ends the inflate loop's read. Awaiting that loop lets it flush
            // its partial line before Disconnected is raised.
            _mccpPipe?.Writer.Complete();
            if (_mccpInflateTask is not null)
            {
                try { await _mccpInflateTask; } catch { }
            }
            State = ConnectionState.Disconnected;
            _log.LogInformation("Read loop ended");
            Disconnected?.Invoke();
        }
    }

    /// <summary>
    /// Process raw bytes through the telnet/MXP layer.
    /// Returns the offset where MCCP bytes begin if MCCP was negotiated
    /// mid-buffer, or -1 if all bytes were consumed here.
    /// </summary>
    private async Task<int> ProcessBytesAsync(byte[] buf, int count, StringBuilder lineBuffer, CancellationToken ct)
    {
        int i = 0;
        while (i < count)
        {
            byte b = buf[i];

            if (b == IAC)
            {
                int consumed = await HandleTelnetAsync(buf, count, i, lineBuffer, ct);
                // Once MCCP turns on inside HandleTelnetAsync, every later byte in buf is
                // compressed. Parsing stops here and the index just past IAC SE is handed back.
                if (_mccpActive) return consumed; // caller forwards rest to pipe
                i = consumed;
                continue;
            }
            else if (b == '\n')
            {
                string raw  = lineBuffer.ToString().TrimEnd('\r');
                lineBuffer.Clear();
                if (raw.Length > 0)
                {
                    raw = CleanLine(raw).Trim(); // handles MXP + UTF-8 + trim in one pass
                    // A line that cleaning empties (only MXP tags or whitespace) is dropped. A
                    // line that arrived empty is still raised as an empty string.
                    if (raw.Length == 0) { i++; continue; }
                }
                _log.LogTrace("← \"{Line}\"", raw);
                LineReceived?.Invoke(raw);
            }
            else if (b != 0 && b != '\r') // skip NUL and CR (Aardwolf sends inline CR without LF)
            {
                AppendDecodedByte(lineBuffer, b);
            }
            i++;
        }
        return -1; // all bytes consumed
    }

    /// <summary>
    /// `&amp;&amp;` binds tighter than `||`, so this guard means there is no command byte yet, or
    /// the command is WILL/WONT/DO/DONT and its option byte is still unread. In either case the
    /// bytes from start on are kept, and len is returned, which ends the caller's loop. Example: a
    /// read that ends in IAC DO keeps those two bytes, and the next read supplies the option.
    /// </summary>
    private async Task<int> HandleTelnetAsync(byte[] buf, int len, int start, StringBuilder lineBuffer, CancellationToken ct)
    {
        // Need at least IAC + command byte (and the option byte of WILL/WONT/DO/DONT)
        if (start + 1 >= len || buf[start + 1] is WILL or WONT or DO or DONT && start + 2 >= len)
            return KeepUnfinished(buf, start, len); // wait for more data next read

        byte cmd = buf[start + 1];

        if (cmd == WILL && start + 2 < len) { await OnWillAsync(buf[start+2], ct);  return start + 3; }
        if (cmd == WONT && start + 2 < len) { await OnWontAsync(buf[start+2], ct);  return start + 3; }
        if (cmd == DO   && start + 2 < len) { await OnDoAsync(buf[start+2],   ct);  return start + 3; }
        if (cmd == DONT && start + 2 < len) { await OnDontAsync(buf[start+2], ct);  return start + 3; }

        if (cmd == SB)
            return await HandleSubnegotiationAsync(buf, len, start, lineBuffer, ct);

        if (cmd == GA || cmd == EOR)
        {
            if (lineBuffer.Length > 0)
            {
                // Prompts go through CleanLine but are not trimmed, so spaces before the cursor
                // are kept.
                string prompt = CleanLine(lineBuffer.ToString().TrimEnd('\r'));
                lineBuffer.Clear();
                if (prompt.Length > 0)
                {
                    _log.LogTrace("← (ga/eor) \"{Prompt}\"", prompt);
                    if (_gaEorPrompt)
                        PromptReceived?.Invoke(prompt);
                    else
                        LineReceived?.Invoke(prompt); // treat as regular line if prompt mode off
                }
            }
            return start + 2; // don't fire as line
        }

        // IAC IAC is one literal 0xFF data byte. It is appended directly as U+00FF, not through
        // the UTF-8 decoder.
        if (cmd == IAC) // escaped 0xFF
        {
            lineBuffer.Append((char)IAC);
            return start + 2;
        }

        // Any other two-byte command is skipped without effect.
        return start + 2;
    }

    // ── Telnet option negotiation ─────────────────────────────────────────────

    private async Task OnWillAsync(byte opt, CancellationToken ct)
    {
        // Unknown options are refused with DONT. ECHO, SGA, MSDP and MSSP are accepted whatever
        // the profile says.
        bool accept = opt switch
        {
            OPT_ECHO    => true,           // MUD will echo - we accept
            OPT_MCCP2   => _mccpEnabled,
            OPT_MXP     => _mxpEnabled,    // DO only when MXP enabled for this profile
            OPT_GMCP    => _gmcpEnabled,
            OPT_SGA     => true,
            OPT_MSDP    => true,
            OPT_MSSP    => true,
            OPT_CHARSET => _charsetEnabled,
            _           => false
        };

        _log.LogDebug("← WILL {Opt:D} → {Resp}", opt, accept ? "DO" : "DONT");
        await SendIacAsync(accept ? DO : DONT, opt, ct);

        // Re-accept and re-request on EVERY accepted WILL CHARSET so repeated
        // negotiations from the server are answered.
        if (opt == OPT_CHARSET && accept)
        {
            _log.LogDebug("CHARSET WILL accepted → sending REQUEST");
            await SendCharsetRequestAsync(ct);
        }

        // The RFC 857 ECHO exchange DISABLES echo when the server says WILL ECHO.
        // (Contrary to what the name suggests: WILL means "I will handle echoing",
        //  so the client must NOT echo locally — typically used for passwords.)
        if (opt == OPT_ECHO && accept && _echoActive)
        {
            _echoActive = false;
            _log.LogDebug("Echo suppressed (server WILL ECHO)");
            EchoChanged?.Invoke(false);
        }

        // Once MXP is agreed to, switch mxpActive now and notify subscribers.
        if (opt == OPT_MXP && accept && !_mxpActive)
        {
            _mxpActive = true;
            _log.LogInformation("MXP activated (WILL/DO exchange)");
            MxpEnabled?.Invoke();
        }

        // Once the GMCP WILL/DO exchange is complete, activate GMCP.
        if (opt == OPT_GMCP && accept && !_gmcpActive)
        {
            _gmcpActive = true;
            _log.LogInformation("GMCP activated (WILL/DO exchange)");
            GmcpEnabled?.Invoke();
        }
    }

    private async Task OnWontAsync(byte opt, CancellationToken ct)
    {
        _log.LogDebug("← WONT {Opt:D} → DONT", opt);
        // Every WONT is answered with DONT, including options that were never requested.
        await SendIacAsync(DONT, opt, ct);

        // Clearing _mccpEnabled makes any later MCCP2 start block be ignored for the rest of this
        // connection. ConnectAsync restores it from the profile.
        if (opt == OPT_MCCP2)
        {
            _mccpEnabled = false;
        }

        if (opt == OPT_MXP)
        {
            _mxpActive = false;
        }

        // Server WONT ECHO: re-enable local echo (e.g. password prompt ended)
        if (opt == OPT_ECHO && !_echoActive)
        {
            _echoActive = true;
            _log.LogDebug("Echo restored (server WONT ECHO)");
            EchoChanged?.Invoke(true);
        }
    }

    private async Task OnDoAsync(byte opt, CancellationToken ct)
    {
        // WILL NAWS and the size go out together. WindowSize is read only here, so changing it
        // later sends nothing by itself.
        if (opt == OPT_NAWS && _nawsEnabled)
        {
            _log.LogDebug("← DO NAWS → WILL NAWS + size");
            await SendIacAsync(WILL, OPT_NAWS, ct);
            await SendNawsAsync(ct);
            return;
        }
        if (opt == OPT_TTYPE)
        {
            // Always accept TTYPE — it's a display hint, not a security risk.
            _log.LogDebug("← DO TTYPE → WILL TTYPE");
            await SendIacAsync(WILL, OPT_TTYPE, ct);
            return;
        }

        if (opt == OPT_CHARSET && _charsetEnabled)
        {
            // Aardwolf may send DO CHARSET without a prior WILL CHARSET exchange.
            // WILL (not DONT) so the server knows we can send and receive CHARSET subneg.
            // Then immediately send CHARSET REQUEST ;UTF-8.
            _log.LogDebug("← DO CHARSET → WILL CHARSET + REQUEST");
            await SendIacAsync(WILL, OPT_CHARSET, ct);
            await SendCharsetRequestAsync(ct);
            return;
        }

        if (opt == OPT_MXP && _mxpEnabled)
        {
            // Server DO MXP (unsolicited proactive IAC DO MXP before WILL MXP exchange).
            // Respond with WILL MXP and activate MXP if not already active.
            _log.LogDebug("← DO MXP → WILL MXP");
            await SendIacAsync(WILL, OPT_MXP, ct);
            if (!_mxpActive)
            {
                _mxpActive = true;
                _log.LogInformation("MXP activated (DO/WILL exchange)");
                MxpEnabled?.Invoke();
            }
            return;
        }

        if (opt == OPT_GMCP && _gmcpEnabled)
        {
            // Server DO GMCP (unsolicited proactive IAC DO GMCP before WILL GMCP exchange).
            // Respond with WILL GMCP and activate GMCP if not already active.
            _log.LogDebug("← DO GMCP → WILL GMCP");
            await SendIacAsync(WILL, OPT_GMCP, ct);
            if (!_gmcpActive)
            {
                _gmcpActive = true;
                _log.LogInformation("GMCP activated (DO/WILL exchange)");
                GmcpEnabled?.Invoke();
            }
            return;
        }

        // Any DO not handled above is refused with WONT. That includes NAWS, CHARSET, MXP or GMCP
        // when the profile disables them.
        _log.LogDebug("← DO {Opt:D} → WONT", opt);
        await SendIacAsync(WONT, opt, ct);
    }

    private async Task OnDontAsync(byte opt, CancellationToken ct)
    {
        _log.LogDebug("← DONT {Opt:D} → WONT", opt);
        await SendIacAsync(WONT, opt, ct);
    }

    // ── Subnegotiation ────────────────────────────────────────────────────────

    /// <summary>
    /// Handle an IAC SB … IAC SE block starting at <paramref name="start"/>.
    /// Returns the index of the first byte AFTER the SE sequence.
    /// Does NOT emit any bytes into lineBuffer.
    /// </summary>
    private async Task<int> HandleSubnegotiationAsync(byte[] buf, int len, int start, StringBuilder lineBuffer, CancellationToken ct)
    {
        // sbData = position of option byte (start+2)
        int sbData = start + 2;
        if (sbData >= len) return KeepUnfinished(buf, start, len); // need more data

        byte opt = buf[sbData];

        // Scan forward for IAC SE starting from BEYOND the option byte,
        // so the option code itself is never taken as part of the terminator.
        int pos = sbData + 1;
        while (pos + 1 < len && !(buf[pos] == IAC && buf[pos + 1] == SE))
            pos++;
        // There is no IAC SE yet, so the whole block from IAC SB on is kept. It is reparsed from
        // its start once the next read is prepended.
        if (pos + 1 >= len) return KeepUnfinished(buf, start, len); // IAC SE comes with a later read

        int afterSb  = pos + 2;   // byte after IAC SE

        _log.LogDebug("← SB {Opt:D} SE", opt);

        // An MCCP2 start is honoured only while _mccpEnabled is set. After a server WONT MCCP2 it
        // is false, and the block is passed over like an unknown one.
        if (opt == OPT_MCCP2 && _mccpEnabled)
        {
            // Flush any pre-compression text, then switch to inflate pipeline
            await StartMccpAsync(lineBuffer, ct);
            // Return afterSb so ProcessBytesAsync computes mccpStart correctly
            // and ReadLoopAsync forwards remaining bytes to the pipe.
            return afterSb;
        }

        if (opt == OPT_TTYPE && _stream is not null)
        {
            // Server requests terminal type: IAC SB 24 SEND(1) IAC SE
            // Data byte at sbData+1; a value of 1 means SEND.
            if (pos - (sbData + 1) > 0 && buf[sbData + 1] == 1)
            {
                byte[] name    = Encoding.ASCII.GetBytes(_terminalType);
                // The reply is IAC SB TTYPE IS <name> IAC SE, which is 6 framing bytes plus the
                // name, e.g. 14 bytes for the default "brimeVel". Non-ASCII characters become '?'.
                byte[] reply   = new byte[4 + name.Length + 2];
                reply[0] = IAC; reply[1] = SB; reply[2] = OPT_TTYPE; reply[3] = 0; // IS
                Buffer.BlockCopy(name, 0, reply, 4, name.Length);
                reply[4 + name.Length]     = IAC;
                reply[4 + name.Length + 1] = SE;
                try
                {
                    await _stream.WriteAsync(reply, ct);
                }
                catch (Exception sendEx)
                {
                    _log.LogError(sendEx, "SendTtype failed");
                }
                _log.LogDebug("Sent IAC SB TTYPE IS {TerminalType}", _terminalType);
            }
        }

        if (opt == OPT_MXP && _mxpEnabled && !_mxpActive)
        {
            // Baseline Aardwolf (and Pueblo-style MUDs) sends bare IAC SB MXP SE after
            // the WILL/DO exchange with no separate enable sequence.
            _mxpActive = true;
            _log.LogInformation("MXP activated");
            MxpEnabled?.Invoke();
        }

        if (opt == OPT_GMCP && _gmcpActive)
        {
            // GMCP packet: IAC SB GMCP <package> SP <json> IAC SE
            int payloadLen = pos - (sbData + 1);
            if (payloadLen > 0)
                ParseAndFireGmcp(buf, sbData + 1, payloadLen);
        }

        if (opt == OPT_MSDP)
        {
            int payloadLen = pos - (sbData + 1);
            if (payloadLen > 0)
                ParseAndFireMsdp(buf, sbData + 1, payloadLen);
        }

        if (opt == OPT_MSSP)
        {
            int payloadLen = pos - (sbData + 1);
            if (payloadLen > 0)
                ParseAndFireMssp(buf, sbData + 1, payloadLen);
        }

        if (opt == OPT_CHARSET)
        {
            int payloadLen = pos - (sbData + 1);
            if (payloadLen > 0)
                HandleCharsetReply(buf, sbData + 1, payloadLen);
        }

        return afterSb;
    }

    /// <summary>Keeps the bytes of an unfinished telnet command for the next read; returns <paramref name="len"/>.</summary>
    private int KeepUnfinished(byte[] buf, int start, int len)
    {
        // The range copies the bytes into a new array, so buf may be reused by the next read.
        _pendingTelnet = buf[start..len];
        return len;
    }

    // ── MCCP2 ─────────────────────────────────────────────────────────────────

    private async Task StartMccpAsync(StringBuilder preCompressBuffer, CancellationToken ct)
    {
        _log.LogInformation("MCCP2 compression starting");

        // Flush any text buffered before compression started
        FlushLineBuffer(preCompressBuffer);

        // The pipe exists before _mccpActive is set, so the caller's forwarding of the remaining
        // compressed bytes always finds a pipe.
        _mccpPipe   = new Pipe();
        _mccpActive = true;

        // Separate task reads decompressed bytes through the telnet negotiator
        _mccpInflateTask = Task.Run(() => MccpInflateLoopAsync(ct), ct);

        await Task.Yield();
    }

    private async Task MccpInflateLoopAsync(CancellationToken ct)
    {
        _log.LogDebug("MCCP inflate loop started");
        var lineBuffer = new StringBuilder(256);
        var decompressed = new byte[BufferSize];

        try
        {
            var compressedStream = _mccpPipe!.Reader.AsStream();
            // Disposing the ZLibStream also disposes the reader stream, which completes the pipe
            // reader. The read loop's next pipe write then reports IsCompleted.
            using var zlib = new ZLibStream(compressedStream, CompressionMode.Decompress);

            while (!ct.IsCancellationRequested)
            {
                // n == 0 means the zlib stream ended or the pipe writer was completed.
                int n = await zlib.ReadAsync(decompressed, ct);
                if (n == 0) break;

                // Process decompressed bytes through the full telnet/MXP layer
                await ProcessPlainBytesAsync(decompressed, n, lineBuffer, ct);
            }
        }
        catch (OperationCanceledException) { _log.LogDebug("MCCP inflate cancelled"); }
        catch (Exception ex)
        {
            _log.LogError(ex, "MCCP inflate error");
            ErrorOccurred?.Invoke("MCCP decompression error: " + ex.Message);
        }
        finally
        {
            // Clearing _mccpActive sends later socket reads back through ProcessBytesAsync as
            // plain telnet. Both a zlib end-of-stream and a decode error end up here.
            _mccpActive = false;
            FlushLineBuffer(lineBuffer);
            _log.LogDebug("MCCP inflate loop ended");
        }
    }

    /// <summary>
    /// Process already-decompressed bytes (after MCCP inflate)
    /// through the telnet + MXP layer.
    /// </summary>
    private async Task ProcessPlainBytesAsync(byte[] buf, int count, StringBuilder lineBuffer, CancellationToken ct)
    {
        // Finish a telnet command left unfinished by the previous chunk.
        if (_pendingTelnet.Length > 0) { buf = [.. _pendingTelnet, .. buf.AsSpan(0, count)]; count = buf.Length; _pendingTelnet = []; }
        int i = 0;

        // Continue accumulating an in-progress SB block opened in a previous chunk
        if (_inSubneg)
        {
            // These bytes belong to a block opened in an earlier chunk. They go to _subnegBuf
            // until IAC SE, and _subnegOpt chooses the handler.
            while (i < count)
            {
                if (i + 1 < count && buf[i] == IAC && buf[i + 1] == SE)
                {
                    // End of subneg block — dispatch based on option type
                    DispatchSubnegotiation(_subnegOpt);
                    _subnegBuf.Clear();
                    _inSubneg = false;
                    i += 2; // skip IAC SE; main loop resumes at next byte
                    break;
                }
                // A chunk ending in IAC inside a block may hold the first half of IAC SE. That IAC
                // is kept as pending and prefixed to the next chunk, where the check above sees
                // both bytes.
                if (buf[i] == IAC && i + 1 == count) { _pendingTelnet = [IAC]; break; } // SE may follow
                _subnegBuf.Add(buf[i++]);
            }
            // If still buffering, bail out entirely
            if (_inSubneg) return;
            // Block ended cleanly in this chunk — fall through to main loop from i
        }

        while (i < count)
        {
            byte b = buf[i];

            // The same precedence applies here. A lone trailing IAC, or IAC with
            // WILL/WONT/DO/DONT/SB and no option byte after it, is copied to _pendingTelnet and
            // the rest of the chunk is skipped. The next chunk is then prefixed with those bytes.
            if (b == IAC)
            {
                // An IAC, or a command still missing its option byte, ends the chunk: kept for the next.
                if (i + 1 >= count || buf[i + 1] is WILL or WONT or DO or DONT or SB && i + 2 >= count)
                { _pendingTelnet = buf[i..count]; break; }
                byte cmd = buf[i + 1];

                if (cmd == GA || cmd == EOR)
                {
                    if (lineBuffer.Length > 0)
                    {
                        string prompt = CleanLine(lineBuffer.ToString().TrimEnd('\r'));
                        lineBuffer.Clear();
                        if (prompt.Length > 0)
                        { if (_gaEorPrompt) PromptReceived?.Invoke(prompt); else LineReceived?.Invoke(prompt); }
                    }
                    i += 2;
                }
                else if (cmd == IAC) { lineBuffer.Append((char)IAC); i += 2; }
                else if (cmd is WILL or WONT or DO or DONT)
                {
                    if (i + 2 < count)
                        await (cmd switch { WILL => OnWillAsync(buf[i + 2], ct), WONT => OnWontAsync(buf[i + 2], ct),
                                            DO => OnDoAsync(buf[i + 2], ct), _ => OnDontAsync(buf[i + 2], ct) });
                    i += (i + 2 < count) ? 3 : 2;
                }
                else if (cmd == SB)
                {
                    i += 2; // skip IAC SB
                    if (i >= count) break;
                    // A block opened in this chunk is collected in _subnegBuf and dispatched
                    // through DispatchSubnegotiation, the same path a continued block takes.
                    byte opt = buf[i++];
                    _subnegBuf.Clear();
                    bool sbDone = false;
                    while (i < count)
                    {
                        if (i + 1 < count && buf[i] == IAC && buf[i + 1] == SE)
                        {
                            DispatchSubnegotiation(opt);
                            _subnegBuf.Clear();
                            i += 2; // skip IAC SE
                            sbDone = true;
                            break;
                        }
                        if (buf[i] == IAC && i + 1 == count) break; // kept below: SE may follow
                        _subnegBuf.Add(buf[i++]);
                    }
                    // For an unterminated block, the option and the bytes so far stay in
                    // _subnegOpt and _subnegBuf. The next chunk resumes in the _inSubneg branch.
                    if (!sbDone) { _inSubneg = true; _subnegOpt = opt; }
                }
                else { i += 2; } // other 2-byte commands
                continue;
            }
            else if (b == '\n')

            {
                string line = lineBuffer.ToString().TrimEnd('\r');
                lineBuffer.Clear();
                if (line.Length > 0) { line = CleanLine(line).Trim(); if (line.Length == 0) { i++; continue; } }
                _log.LogTrace("← (mccp) \"{Line}\"", line);
                LineReceived?.Invoke(line);
            }
            else if (b != 0 && b != '\r')
            {
                AppendDecodedByte(lineBuffer, b);
            }
            i++;
        }
    }

    /// <summary>Dispatches a finished SB block of the MCCP path (GMCP, CHARSET, MSDP, MSSP), held in _subnegBuf.</summary>
    private void DispatchSubnegotiation(byte opt)
    {
        // An SB block with no payload is ignored for every option.
        if (_subnegBuf.Count == 0) return;
        byte[] data = _subnegBuf.ToArray();
        if (opt == OPT_GMCP && _gmcpActive) ParseAndFireGmcp(data, 0, data.Length);
        else if (opt == OPT_CHARSET)        HandleCharsetReply(data, 0, data.Length);
        else if (opt == OPT_MSDP)           ParseAndFireMsdp(data, 0, data.Length);
        else if (opt == OPT_MSSP)           ParseAndFireMssp(data, 0, data.Length);
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private async Task SendIacAsync(byte cmd, byte opt, CancellationToken ct)
    {
        if (_stream is null) return;
        try
        {
            await _stream.WriteAsync(new byte[] { IAC, cmd, opt }, ct);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "SendIac failed (cmd={Cmd} opt={Opt})", cmd, opt);
        }
    }

    private async Task SendNawsAsync(CancellationToken ct)
    {
        if (_stream is null) return;
        var (w, h) = WindowSize;
        var naws = new List<byte> { IAC, SB, OPT_NAWS };

        // A size byte of 255 is doubled (IAC escape)
        void Append(byte b) { naws.Add(b); if (b == IAC) naws.Add(IAC); }
        // Width and height go out as 16-bit big-endian values, so 200×50 becomes 00 C8 00 32. A
        // byte equal to 255 is doubled, e.g. width 255 sends 00 FF FF. Values above 65535 keep
        // only their low 16 bits.
        Append((byte)(w >> 8));
        Append((byte)(w & 0xFF));
        Append((byte)(h >> 8));
        Append((byte)(h & 0xFF));

        naws.Add(IAC); naws.Add(SE);
        try { await _stream.WriteAsync(naws.ToArray(), ct); _log.LogDebug("Sent NAWS {Width}×{Height}", w, h); }
        catch (Exception ex) { _log.LogError(ex, "SendNaws failed"); }
    }

    private async Task SendCharsetRequestAsync(CancellationToken ct)
    {
        if (_stream is null) return;
        // IAC SB CHARSET REQUEST ; UTF-8 IAC SE
        byte[] charsetName = Encoding.ASCII.GetBytes(";UTF-8");
        // IAC(1) SB(1) CHARSET(1) REQUEST(1) + ";UTF-8"(6) + IAC(1) SE(1) = 12
        byte[] payload = new byte[4 + charsetName.Length + 2];
        // RFC 2066 takes the first byte after REQUEST as the list separator, which is why the name
        // is preceded by ';'.
        payload[0] = IAC; payload[1] = SB; payload[2] = OPT_CHARSET; payload[3] = 0x01; // REQUEST
        Buffer.BlockCopy(charsetName, 0, payload, 4, charsetName.Length);
        payload[^2] = IAC; payload[^1] = SE;
        try
        {
            await _stream.WriteAsync(payload, ct);
            _log.LogDebug("Sent CHARSET REQUEST ;UTF-8");
        }
        catch (Exception ex) { _log.LogError(ex, "SendCharsetRequest failed"); }
    }

    /// <summary>
    /// Parse IAC SB CHARSET &lt;response&gt; per RFC 2066:
    ///   ACCEPTED (2) "&lt;charset&gt;" → enable C#-side UTF-8 decode
    ///   REJECTED (3)                   → stay on latin-1 widening
    /// </summary>
    private void HandleCharsetReply(byte[] buf, int start, int len)
    {
        if (len <= 0) return;
        byte type = buf[start];
        if (type == 2 && len > 1)
        {
            string charset = Encoding.ASCII.GetString(buf, start + 1, len - 1).Trim();
            // Only an ACCEPTED reply naming UTF-8 (any case, whitespace trimmed) turns decoding
            // on. Accepting any other charset turns it off.
            _utf8Active = charset.Equals("UTF-8", StringComparison.OrdinalIgnoreCase);
            _log.LogInformation("CHARSET ACCEPTED: {Charset} (utf8={Utf8})", charset, _utf8Active);
        }
        else if (type == 3)
        {
            _utf8Active = false;
            _log.LogInformation("CHARSET REJECTED by server; using legacy byte-widening decode");
        }
    }

    private void ParseAndFireGmcp(byte[] buf, int start, int len)
    {
        // Payload is "Package.Name JSON" or just "Package.Name"
        string payload = Encoding.UTF8.GetString(buf, start, len);
        int space = payload.IndexOf(' ');
        // The split is at the first space only, so spaces inside the JSON survive. A packet
        // without a space gives an empty JSON string.
        string pkg  = space >= 0 ? payload[..space] : payload;
        string json = space >= 0 ? payload[(space + 1)..] : "";
        _log.LogDebug("← GMCP {Package}", pkg);
        GmcpPacketReceived?.Invoke(pkg, json);
    }

    private void ParseAndFireMsdp(byte[] buf, int start, int len)
    {
        // MSDP pairs: VAR(1) varname VAL(2) [nested MSDP_TABLE(3)... TABLE_END(4)] value
        string currentVar = "";
        int    i          = 0;
        while (i < len)
        {
            byte b = buf[start + i];
            if (b == 1) // MSDP_VAR
            {
                i++;
                var sb = new System.Text.StringBuilder();
                // A name or value runs until a byte below 3 or an IAC. Each byte becomes one char
                // by Latin-1 widening, not through the UTF-8 decoder.
                while (i < len && buf[start + i] >= 3 && buf[start + i] != IAC)
                    sb.Append((char)buf[start + i++]);
                currentVar = sb.ToString();
            }
            else if (b == 2) // MSDP_VAL
            {
                i++;
                var sb = new System.Text.StringBuilder();
                // Collect until next MSDP VAR/VAL control byte or IAC
                while (i < len && buf[start + i] >= 3 && buf[start + i] != IAC)
                    sb.Append((char)buf[start + i++]);
                // A value seen before any VAR is dropped. Consecutive VALs are each reported under
                // the last VAR name.
                if (currentVar.Length > 0)
                {
                    _log.LogDebug("← MSDP {Var}={Val}", currentVar, sb);
                    MsdpDataReceived?.Invoke(currentVar, sb.ToString());
                }
            }
            else { i++; } // skip table markers
        }
    }

    private void ParseAndFireMssp(byte[] buf, int start, int len)
    {
        // MSSP pairs: VAR(1) varname VAL(2) value (repeating, plain text)
        string currentVar = "";
        int    i          = 0;
        while (i < len)
        {
            byte b = buf[start + i];
            if (b == 1) // MSSP_VAR
            {
                i++;
                var sb = new System.Text.StringBuilder();
                while (i < len && buf[start + i] >= 3 && buf[start + i] != IAC)
                    sb.Append((char)buf[start + i++]);
                currentVar = sb.ToString();
            }
            else if (b == 2) // MSSP_VAL
            {
                i++;
                var sb = new System.Text.StringBuilder();
                while (i < len && buf[start + i] >= 3 && buf[start + i] != IAC)
                    sb.Append((char)buf[start + i++]);
                if (currentVar.Length > 0)
                {
                    _log.LogDebug("← MSSP {Var}={Val}", currentVar, sb);
                    MsspDataReceived?.Invoke(currentVar, sb.ToString());
                }
            }
            else { i++; }
        }
    }

    /// <summary>Send a GMCP packet: IAC SB GMCP &lt;package&gt; [SP &lt;json&gt;] IAC SE</summary>
    public async Task SendGmcpAsync(string package, string? json = null, CancellationToken ct = default)
    {
        // Nothing is sent until GMCP has been activated by negotiation.
        if (_stream is null || !_gmcpActive) return;
        string payload = json is not null ? $"{package} {json}" : package;
        byte[] data    = Encoding.UTF8.GetBytes(payload);
        byte[] packet  = new byte[3 + data.Length + 2];
        packet[0] = IAC; packet[1] = SB; packet[2] = OPT_GMCP;
        Buffer.BlockCopy(data, 0, packet, 3, data.Length);
        packet[3 + data.Length] = IAC; packet[3 + data.Length + 1] = SE;
        try { await _stream.WriteAsync(packet, ct); }
        catch (Exception ex) { _log.LogError(ex, "SendGmcp failed"); }
    }

    /// <summary>
    /// Append a single decoded byte to the pending line buffer. When CHARSET=UTF-8
    /// was negotiated, bytes are streamed through a UTF-8 decoder so multibyte
    /// sequences (e.g. é = 0xC3 0xA9) decode to a single char. When UTF-8 is not
    /// active, falls back to latin-1 widening: 0xC3 → U+00C3 Ã.
    /// </summary>
    private unsafe void AppendDecodedByte(StringBuilder lineBuffer, byte b)
    {
        // Without negotiated UTF-8, each byte maps to the char of the same value (0–255).
        if (!_utf8Active)
        {
            lineBuffer.Append((char)b);
            return;
        }
        byte* one = stackalloc byte[1];
        one[0] = b;
        Span<byte> bytes = new(one, 1);
        // flush: false keeps an incomplete multibyte sequence inside the decoder across calls and
        // reads. So 0xC3 yields no char, and the following 0xA9 yields 'é'. The decoder is reset
        // only in ConnectAsync.
        int n = _utf8Decoder.GetChars(bytes, _decodeCharBuf, flush: false);
        for (int j = 0; j < n; j++)
            lineBuffer.Append(_decodeCharBuf[j]);
    }

    private string CleanLine(string line)
    {
        // Strip MXP mode-change sequences first (ESC[Nz) — control-character sequences that
        // must be removed before any text processing, since they can interleave inline MXP tags.
        line = _mxpModeRx.Replace(line, "");
        // MXP tag replacement only applies after the server has activated MXP.
        // Before that, tags like <FONT ...> are plain text and must not be stripped.
        if (_mxpActive)
        {
            // Tags are removed before HtmlDecode, so an entity such as &lt;b&gt; ends up as
            // literal <b> text instead of being stripped as a tag.
            line = _mxpRx.Replace(line, "");
            line = WebUtility.HtmlDecode(line);
        }
        return line;
    }

    private void FlushLineBuffer(StringBuilder lb)
    {
        // This is used at end of stream and before MCCP starts, so an unterminated last line is
        // still raised. The text goes out without CleanLine.
        if (lb.Length == 0) return;
        string line = lb.ToString().TrimEnd('\r');
        lb.Clear();
        if (!string.IsNullOrEmpty(line))
        {
            _log.LogTrace("← (flush) \"{Line}\"", line);
            LineReceived?.Invoke(line);
        }
    }

    private bool ValidateServerCertificate(string host,
        System.Security.Cryptography.X509Certificates.X509Certificate? cert,
        System.Security.Cryptography.X509Certificates.X509Chain? chain,
        SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None) return true; // trusted — no action needed
        // When the profile allows it, certificates with any policy errors are accepted and only
        // logged; this is the default when no profile is given.
        if (_sslAllowUntrusted)
        {
            _log.LogWarning("Accepting TLS certificate with validation errors for {Host}: {Errors}", host, errors);
            return true;
        }
        _log.LogError("TLS certificate validation failed for {Host}: {Errors}", host, errors);
        return false; // connection will fail with TlsHandshakeFailedException
    }

    /// <summary>
    /// State becomes Disconnected here as well, even though the read loop sets it and raises
    /// Disconnected when it ends.
    /// </summary>
    private void TearDown()
    {
        try { _stream?.Close(); } catch { }
        try { _client?.Close(); } catch { }
        _stream = null;
        _client = null;
        State   = ConnectionState.Disconnected;
        ConnectedIp = string.Empty;
    }

    /// <summary>
    /// Unlike Disconnect, this waits for both loops before closing the stream. _cts is disposed
    /// last because both loops observe its token.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _cts?.Cancel();
        _mccpPipe?.Writer.Complete();
        if (_readTask is not null) { try { await _readTask; } catch { } }
        if (_mccpInflateTask is not null) { try { await _mccpInflateTask; } catch { } }
        TearDown();
        _cts?.Dispose();
    }
}
