using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using brimeVel.Client.Core;
using brimeVel.StandIns;

namespace brimeVel.Client.Tests;

public class ConnectionTests
{
    /// <summary>
    /// Used both as the limit for single takes and as the whole deadline in Next, so one Next call
    /// waits about ten seconds at most, however many items it skips.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private sealed class Recorder
    {
        public readonly BlockingCollection<string> Lines = new();
        public readonly BlockingCollection<string> Prompts = new();
        public readonly BlockingCollection<(string Package, string Json)> Gmcp = new();
        public readonly BlockingCollection<bool> Echo = new();
        public readonly BlockingCollection<(string Variable, string Value)> Msdp = new();

        public Recorder(MudConnection c)
        {
            c.LineReceived += Lines.Add;
            c.PromptReceived += Prompts.Add;
            c.GmcpPacketReceived += (p, j) => Gmcp.Add((p, j));
            c.EchoChanged += Echo.Add;
            c.MsdpDataReceived += (v, d) => Msdp.Add((v, d));
        }

        /// <summary>
        /// Takes items until one matches, all under one shared deadline; the items it skips are
        /// consumed, so a later Next on the same collection cannot see them.
        /// </summary>
        public static string Next(BlockingCollection<string> from, Func<string, bool> match)
        {
            var end = DateTime.UtcNow + Wait;
            while (from.TryTake(out var s, end - DateTime.UtcNow))
                if (match(s)) return s;
            throw new TimeoutException("nothing matched");
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task LogsInReceivesColouredTextGmcpAndAnswers(bool tls)
    {
        using var server = new StandInMudServer(0, tls);
        await using var connection = new MudConnection();
        var rec = new Recorder(connection);
        var profile = new ConnectionProfile { Host = "127.0.0.1", Port = server.Port, UseSsl = tls, GaEorPrompt = true, TelnetTerminalType = "ANSI-TEST" };

        await connection.ConnectAsync(profile.Host, profile.Port, profile);

        Recorder.Next(rec.Lines, l => l.Contains("Welcome to the stand-in MUD"));
        Assert.Equal("What is your name?", Recorder.Next(rec.Prompts, _ => true).Trim());
        await connection.SendAsync("Tester");
        Assert.Equal("Password:", Recorder.Next(rec.Prompts, _ => true).Trim());
        Assert.True(rec.Echo.TryTake(out bool echoOn, Wait));
        Assert.False(echoOn);
        await connection.SendAsync("secret");

        // The stand-in writes each GMCP packet in two pieces; it arrives whole.
        var (package, json) = rec.Gmcp.TryTake(out var packet, Wait) ? packet : default;
        Assert.Equal(("Char.Vitals", "{\"hp\":100,\"maxhp\":100,\"mv\":100,\"maxmv\":100}"), (package, json));
        Assert.Equal("Room.Info", rec.Gmcp.TryTake(out packet, Wait) ? packet.Package : null);
        // The room title is bold yellow (1;33), and the line text still holds the raw escape.
        Assert.Contains("\x1b[1;33m", Recorder.Next(rec.Lines, l => l.Contains("Town Square")));
        Assert.StartsWith("<100hp", Recorder.Next(rec.Prompts, _ => true));

        await connection.SendAsync("say hello there");
        Recorder.Next(rec.Lines, l => l.Contains("You say 'hello there'"));
        Assert.True(connection.EchoEnabled);
        Assert.Equal(ConnectionState.Connected, connection.State);
        lock (server.TerminalTypes) Assert.Equal(["ANSI-TEST"], server.TerminalTypes);
    }

    [Fact]
    public async Task RefusedConnectionIsReportedAsError()
    {
        // Binds port 0 to get a free port, then stops listening so that connecting to it is
        // refused, as long as nothing else takes the port in between.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        await using var connection = new MudConnection();
        string? error = null;
        connection.ErrorOccurred += e => error = e;

        // A refused connect is expected to throw to the caller, and also to leave State at Error
        // and raise ErrorOccurred with a message starting "Connection failed".
        await Assert.ThrowsAnyAsync<SocketException>(() => connection.ConnectAsync("127.0.0.1", port));
        Assert.Equal(ConnectionState.Error, connection.State);
        Assert.StartsWith("Connection failed", error);
    }

    /// <summary>
    /// Telnet commands followed by more bytes in the same read: IAC WILL GMCP then IAC WILL MCCP2,
    /// a prompt ended by IAC GA then text, two GMCP packets in a row, IAC WILL ECHO and an MSDP
    /// variable. Plain, and again inside an MCCP2-compressed stream.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task TelnetCommandsInOneReadLoseNoBytes(bool compressed)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Hands the client's negotiation replies from the server task to the test thread.
        var offers = new BlockingCollection<byte[]>();
        var serve = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            byte[] gmcp1 = [255, 250, 201, .. "Room.Info {}"u8, 255, 240];
            byte[] gmcp2 = [255, 250, 201, .. "Char.Vitals {}"u8, 255, 240];
            byte[] msdp = [255, 250, 69, 1, .. "HP"u8, 2, .. "50"u8, 255, 240];
            byte[] payload = [.. "hp>"u8, 255, 249, .. "Next line\r\n"u8, .. gmcp1, .. gmcp2, 255, 251, 1, .. msdp, .. "end\r\n"u8];
            // IAC WILL GMCP and IAC WILL MCCP2 go out in one write, so the client has to answer
            // both from one read.
            await stream.WriteAsync((byte[])[255, 251, 201, 255, 251, 86]);
            var buf = new byte[64];
            int n = 0;
            while (n < 6) n += await stream.ReadAsync(buf.AsMemory(n));
            offers.Add(buf[..n]);
            if (compressed)
            {
                // IAC SB MCCP2 IAC SE is sent plain; in the compressed case only the bytes after
                // it go through zlib.
                await stream.WriteAsync((byte[])[255, 250, 86, 255, 240]);
                // leaveOpen keeps the network stream usable after the zlib stream is disposed at
                // the end of this block; FlushAsync pushes the compressed payload out before that
                // happens.
                using var zlib = new System.IO.Compression.ZLibStream(stream, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true);
                await zlib.WriteAsync(payload);
                await zlib.FlushAsync();
            }
            else await stream.WriteAsync(payload);
            // Keeps the socket open for a while so the client can read the payload before the
            // using block closes it.
            await Task.Delay(500);
        });

        await using var connection = new MudConnection();
        var rec = new Recorder(connection);
        // Mccp decides the client's answer to WILL MCCP2: DO (253) when true and DONT (254)
        // otherwise, as the check on answers shows.
        var profile = new ConnectionProfile { Mccp = compressed, GaEorPrompt = true };
        await connection.ConnectAsync("127.0.0.1", port, profile);

        Assert.True(offers.TryTake(out var answers, Wait));
        Assert.Equal(new byte[] { 255, 253, 201, 255, compressed ? (byte)253 : (byte)254, 86 }, answers[..6]);
        // There is no trailing space: the prompt is exactly the bytes before IAC GA.
        Assert.Equal("hp>", Recorder.Next(rec.Prompts, _ => true));
        Assert.Equal("Next line", Recorder.Next(rec.Lines, _ => true));
        Assert.True(rec.Gmcp.TryTake(out var first, Wait));
        Assert.True(rec.Gmcp.TryTake(out var second, Wait));
        Assert.Equal(("Room.Info", "Char.Vitals"), (first.Package, second.Package));
        // IAC WILL ECHO from the server turns the client's echo off, which is reported as false.
        Assert.True(rec.Echo.TryTake(out bool echoOn, Wait));
        Assert.False(echoOn);
        Assert.True(rec.Msdp.TryTake(out var variable, Wait));
        Assert.Equal(("HP", "50"), variable);
        Assert.Equal("end", Recorder.Next(rec.Lines, _ => true));
        // Stopping the listener and then awaiting the server task brings out any exception thrown
        // inside it.
        listener.Stop();
        await serve;
    }
}
