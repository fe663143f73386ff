// STAND-IN: a plain stand-in for the LegendHub item-database server, not that service. A small
// HTTP server on 127.0.0.1 that answers the three GraphQL queries the client's importer sends
// (getItems, getMobs, getQuests with rows and page) from legendhub-data.json beside it, in the
// shapes the importer reads, setting moreResults so paging ends.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace brimeVel.StandIns;

public sealed partial class StandInLegendHubServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly JsonObject _data;
    private readonly int _maxRows;

    public int Port { get; }

    /// <summary>The address the importer posts to.</summary>
    public string Endpoint => $"http://127.0.0.1:{Port}/api/graphql";

    /// <summary>Requests served, for whoever runs it.</summary>
    public int Requests { get; private set; }

    /// <param name="maxRows">The most rows a page holds, whatever the query asks (as a server may cap it).</param>
    public StandInLegendHubServer(int port = 0, string? dataFile = null, int maxRows = int.MaxValue)
    {
        dataFile ??= Path.Combine(AppContext.BaseDirectory, "legendhub-data.json");
        _data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
        _maxRows = maxRows;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            Requests++;
            using var response = context.Response;
            try
            {
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                string query = JsonNode.Parse(await reader.ReadToEndAsync())?["query"]?.GetValue<string>() ?? "";
                byte[] body = Encoding.UTF8.GetBytes(Answer(query).ToJsonString());
                response.ContentType = "application/json";
                await response.OutputStream.WriteAsync(body);
            }
            catch (Exception ex)
            {
                response.StatusCode = 400;
                await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(ex.Message));
            }
        }
    }

    /// <summary>Answers one query: the named list, paged by its rows and page arguments.</summary>
    private JsonObject Answer(string query)
    {
        var call = QueryRx().Match(query);
        if (!call.Success) throw new InvalidOperationException("unknown query");
        string operation = call.Groups["op"].Value;
        string listName = operation switch { "getItems" => "items", "getMobs" => "mobs", _ => "quests" };
        int rows = Math.Min(int.Parse(call.Groups["rows"].Value), _maxRows);
        int page = int.Parse(call.Groups["page"].Value);

        var all = _data[listName]!.AsArray();
        var slice = new JsonArray(all.Skip((page - 1) * rows).Take(rows).Select(n => n!.DeepClone()).ToArray());
        return new JsonObject
        {
            ["data"] = new JsonObject
            {
                [operation] = new JsonObject
                {
                    ["moreResults"] = page * rows < all.Count,
                    [listName] = slice,
                },
            },
        };
    }

    [GeneratedRegex(@"(?<op>getItems|getMobs|getQuests)\s*\([^)]*rows:\s*(?<rows>\d+)[^)]*page:\s*(?<page>\d+)")]
    private static partial Regex QueryRx();

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
    }
}
