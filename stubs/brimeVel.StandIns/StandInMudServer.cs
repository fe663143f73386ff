// STAND-IN: a plain stand-in for a MUD game server, not a game. It lets the client's code run
// against a real telnet peer on this machine: GMCP offer, name and password prompts (echo off for
// the password, prompts ended by IAC GA), ANSI-coloured room text, GMCP Char.Vitals and Room.Info,
// answers to say, look and unknown words, and quit. It can serve TLS with a self-signed certificate.
// It writes each GMCP packet in two pieces, as a network may deliver it, and asks the client's
// terminal type (TTYPE), keeping the answers in TerminalTypes.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace brimeVel.StandIns;

public sealed class StandInMudServer : IDisposable
{
    private const byte IAC = 255, WILL = 251, WONT = 252, DO = 253, DONT = 254, SB = 250, SE = 240, GA = 249;
    private const byte ECHO = 1, TTYPE = 24, GMCP = 201;

    private readonly TcpListener _listener;
    private readonly X509Certificate2? _certificate;
    private readonly CancellationTokenSource _cts = new();

    public int Port { get; }

    /// <summary>Lines the clients typed, in order (passwords included), for whoever runs it.</summary>
    public List<string> Received { get; } = new();

    /// <summary>Terminal types the clients named in answer to TTYPE SEND, in order.</summary>
    public List<string> TerminalTypes { get; } = new();

    public StandInMudServer(int port = 0, bool tls = false)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        if (tls) _certificate = SelfSignedCertificate();
        _ = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        Stream stream = client.GetStream();
        try
        {
            if (_certificate is not null)
            {
                var ssl = new SslStream(stream);
                await ssl.AuthenticateAsServerAsync(_certificate);
                stream = ssl;
            }
            var session = new Session(stream, this);
            await session.RunAsync(_cts.Token);
        }
        catch (Exception) { /* the client went away */ }
    }

    private sealed class Session(Stream stream, StandInMudServer server)
    {
        private readonly List<byte> _line = new();
        private readonly byte[] _buf = new byte[4096];
        private int _pos, _len;
        private bool _gmcp;
        private int _hp = 100;

        public async Task RunAsync(CancellationToken ct)
        {
            // TTYPE SEND goes with DO TTYPE, so the client answers before it sees the first prompt.
            await SendAsync([IAC, WILL, GMCP, IAC, DO, TTYPE, IAC, SB, TTYPE, 1, IAC, SE]);
            await TextAsync("\x1b[1;36mWelcome to the stand-in MUD.\x1b[0m\r\n");
            await PromptAsync("What is your name? ");
            string? name = await ReadLineAsync(ct);
            if (name is null) return;
            await SendAsync([IAC, WILL, ECHO]);
            await PromptAsync("Password: ");
            if (await ReadLineAsync(ct) is null) return;
            await SendAsync([IAC, WONT, ECHO]);
            await TextAsync($"\r\nWelcome, {name}.\r\n");
            await VitalsAsync();
            await GmcpAsync("Room.Info", "{\"num\":1,\"name\":\"Town Square\",\"area\":\"Town\",\"exits\":{\"n\":2}}");
            await LookAsync();
            await PromptAsync(Prompt());

            while (await ReadLineAsync(ct) is { } input)
            {
                string command = input.Trim();
                string word = command.Split(' ', 2)[0].ToLowerInvariant();
                string rest = command.Length > word.Length ? command[word.Length..].Trim() : "";
                if (word == "quit")
                {
                    await TextAsync("\x1b[33mGoodbye.\x1b[0m\r\n");
                    return;
                }
                if (word is "look" or "l") await LookAsync();
                else if (word == "say") await TextAsync($"\x1b[32mYou say '{rest}'\x1b[0m\r\n");
                else if (word.Length > 0)
                {
                    _hp = Math.Max(1, _hp - 1);
                    await TextAsync($"Huh? '{word}' is not a command here.\r\n");
                    await VitalsAsync();
                }
                await PromptAsync(Prompt());
            }
        }

        private string Prompt() => $"<{_hp}hp 100mv> ";

        private Task LookAsync() => TextAsync(
            "\x1b[1;33mTown Square\x1b[0m\r\n" +
            "A wide square of worn stones. A fountain murmurs at its \x1b[38;5;39mcentre\x1b[0m.\r\n" +
            "\x1b[32m[Exits: north]\x1b[0m\r\n");

        private Task VitalsAsync() => GmcpAsync("Char.Vitals", $"{{\"hp\":{_hp},\"maxhp\":100,\"mv\":100,\"maxmv\":100}}");

        private async Task GmcpAsync(string package, string json)
        {
            if (!_gmcp) return;
            byte[] packet = [IAC, SB, GMCP, .. Encoding.UTF8.GetBytes($"{package} {json}"), IAC, SE];
            int half = packet.Length / 2;
            await SendAsync(packet[..half]);
            await Task.Delay(30);
            await SendAsync(packet[half..]);
        }

        private Task TextAsync(string text) => SendAsync(Encoding.UTF8.GetBytes(text));

        private Task PromptAsync(string text) => SendAsync([.. Encoding.UTF8.GetBytes(text), IAC, GA]);

        private async Task SendAsync(byte[] data)
        {
            await stream.WriteAsync(data);
            await stream.FlushAsync();
        }

        /// <summary>Reads one typed line, answering the client's telnet commands on the way.</summary>
        private async Task<string?> ReadLineAsync(CancellationToken ct)
        {
            while (true)
            {
                if (_pos >= _len)
                {
                    _len = await stream.ReadAsync(_buf, ct);
                    _pos = 0;
                    if (_len == 0) return null;
                }
                byte b = _buf[_pos++];
                // A doubled IAC, which a telnet peer reads as one literal 255 data byte, is read
                // here as a command byte that matches no case and is dropped, so that byte never
                // reaches the line.
                if (b == IAC)
                {
                    byte cmd = await NextAsync(ct);
                    if (cmd is WILL or WONT or DO or DONT)
                    {
                        byte opt = await NextAsync(ct);
                        if (opt == GMCP) _gmcp = cmd == DO;
                    }
                    else if (cmd == SB)
                    {
                        var block = new List<byte>();
                        byte prev = 0, cur;
                        while (!((cur = await NextAsync(ct)) == SE && prev == IAC)) block.Add(prev = cur);
                        if (block is [TTYPE, 0, .. var name, IAC])
                            lock (server.TerminalTypes) server.TerminalTypes.Add(Encoding.ASCII.GetString(name.ToArray()));
                    }
                    continue;
                }
                if (b == '\n')
                {
                    string line = Encoding.UTF8.GetString(_line.ToArray()).TrimEnd('\r');
                    _line.Clear();
                    lock (server.Received) server.Received.Add(line);
                    return line;
                }
                _line.Add(b);
            }
        }

        private async Task<byte> NextAsync(CancellationToken ct)
        {
            if (_pos >= _len)
            {
                _len = await stream.ReadAsync(_buf, ct);
                _pos = 0;
                if (_len == 0) throw new EndOfStreamException();
            }
            return _buf[_pos++];
        }
    }

    private static X509Certificate2 SelfSignedCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
    }
}
