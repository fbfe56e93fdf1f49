/*
 * The other side of TransferServer: finds other copies by UDP discovery, pairs with them through
 * the comparison digits or imports their link, and then lists, downloads from, sends to and syncs
 * notes with the current connection. Saved connections live in the data folder. Every request goes
 * over HTTPS that trusts only the certificate with the remembered fingerprint, with the key as
 * bearer token and no time limit, so long transfers run to the end.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace DirektDrop;

public sealed class DeckClient : IDisposable
{
    private readonly string directory;
    private readonly string receive;
    private readonly List<PcConnection> connections = [];
    private HttpClient? http;
    /// <summary>
    /// The note signatures each connection reported in its last sync, by connection id.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> known = [];
    private sealed record Catalogue(RemoteItem[]? Files, RemoteItem[]? Folders);
    private sealed record Paired(string Key, string Id);
    private sealed record Started(string Id);

    public NotesStore Notes { get; }
    public PcConnection? Connection { get; private set; }
    public PcConnection[] Connections { get { lock (connections) return [.. connections]; } }
    private string SavedFile => Path.Combine(directory, "connections.json");

    public DeckClient(string dataDir, string receiveDir, NotesStore? notes)
    {
        directory = dataDir;
        receive = receiveDir;
        Notes = notes ?? new NotesStore(dataDir);
        if (File.Exists(SavedFile)) connections.AddRange(JsonSerializer.Deserialize<PcConnection[]>(File.ReadAllText(SavedFile), FolderRules.Json) ?? []);
    }

    /// <summary>
    /// Makes c the current connection and saves it in place of an entry with the same id.
    /// </summary>
    public void Remember(PcConnection c)
    {
        lock (connections)
        {
            connections.RemoveAll(p => p.Id == c.Id);
            connections.Add(c);
            Directory.CreateDirectory(directory);
            File.WriteAllText(SavedFile, JsonSerializer.Serialize(connections, FolderRules.Json));
        }
        http?.Dispose();
        http = Open(c.Host, c.Port, fingerprint => fingerprint == c.Fingerprint, c.Key);
        Connection = c;
    }

    /// <summary>
    /// Reads a link made by TransferServer.PairCode and remembers it as the current connection.
    /// </summary>
    public void ImportLink(string text)
    {
        Uri.TryCreate(text.Trim(), UriKind.Absolute, out var link);
        var values = link?.Scheme == "direktdrop" ? link.Query.TrimStart('?').Split('&').Select(p => p.Split(['='], 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1])) : [];
        if (!values.TryGetValue("host", out var host) || !int.TryParse(values.GetValueOrDefault("port"), out var port) || !values.TryGetValue("id", out var id)
            || !values.TryGetValue("fp", out var fingerprint) || !values.TryGetValue("key", out var key))
            throw new IOException("Das ist kein DirektDrop-Verbindungslink. Den Link über „Verbindungslink kopieren“ auf dem anderen Gerät holen.");
        Remember(new PcConnection(host, port, id, fingerprint, key));
    }

    private static HttpClient Open(string host, int port, Func<string, bool> trust, string? key)
    {
        var handler = new HttpClientHandler
        {
            UseProxy = false,
            ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert != null && trust(Convert.ToHexStringLower(SHA256.HashData(cert.RawData)))
        };
        var client = new HttpClient(handler) { BaseAddress = new UriBuilder("https", host, port).Uri, Timeout = Timeout.InfiniteTimeSpan };
        if (key != null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
        return client;
    }

    private HttpClient Http => http ?? throw new IOException("Zuerst mit einem Gerät verbinden.");

    /// <summary>
    /// Sends a probe to the broadcast address (DIREKTDROP_BROADCAST, default 255.255.255.255) and
    /// to host, and collects the answers carrying its nonce for two seconds.
    /// </summary>
    public static async Task<List<FoundPc>> Discover(int port, string? host)
    {
        using var udp = new UdpClient(0) { EnableBroadcast = true };
        string nonce = Guid.NewGuid().ToString("N");
        byte[] probe = Encoding.ASCII.GetBytes("DirektDrop/1 " + nonce);
        string broadcast = Environment.GetEnvironmentVariable("DIREKTDROP_BROADCAST") is { Length: > 0 } setting ? setting : "255.255.255.255";
        foreach (string target in host is null ? [broadcast] : new[] { broadcast, host })
        {
            try { await udp.SendAsync(probe, probe.Length, target, port); }
            catch (SocketException) { }
        }
        var found = new List<FoundPc>();
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try
        {
            while (true)
            {
                var answer = await udp.ReceiveAsync(cancel.Token);
                try
                {
                    using var reply = JsonDocument.Parse(answer.Buffer);
                    var root = reply.RootElement;
                    string id = root.GetProperty("id").GetString()!;
                    if (root.GetProperty("nonce").GetString() == nonce && !found.Any(p => p.Id == id))
                        found.Add(new FoundPc(answer.RemoteEndPoint.Address.ToString(), root.GetProperty("port").GetInt32(), id, root.GetProperty("name").GetString() ?? ""));
                }
                catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException) { }
            }
        }
        catch (OperationCanceledException) { }
        return found;
    }

    /// <summary>
    /// Records the certificate the peer shows on first contact, shows the digits both devices must
    /// agree on and asks the peer for its key; a refusal throws and remembers nothing.
    /// </summary>
    public async Task Pair(FoundPc peer, Action<string> showDigits)
    {
        string? seen = null;
        using (var first = Open(peer.Host, peer.Port, fingerprint => { seen = fingerprint; return true; }, null))
            (await first.GetAsync("/v1/files")).Dispose();
        string fingerprint = seen ?? throw new IOException("Das Gerät zeigt kein Zertifikat.");
        string nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        showDigits(TransferServer.PairDigits(fingerprint, nonce));
        using var pairing = Open(peer.Host, peer.Port, f => f == fingerprint, null);
        using var response = await pairing.PostAsJsonAsync("/v1/pair", new PairRequest(nonce, Environment.MachineName), FolderRules.Json);
        if (response.StatusCode == HttpStatusCode.Forbidden) throw new IOException("Die Verbindung wurde auf dem anderen Gerät abgelehnt.");
        response.EnsureSuccessStatusCode();
        var paired = JsonSerializer.Deserialize<Paired>(await response.Content.ReadAsStringAsync(), FolderRules.Json)!;
        Remember(new PcConnection(peer.Host, peer.Port, paired.Id, fingerprint, paired.Key));
    }

    public async Task<List<RemoteItem>> Catalog()
    {
        var catalog = JsonSerializer.Deserialize<Catalogue>(await Http.GetStringAsync("/v1/catalog"), FolderRules.Json)!;
        return [.. catalog.Files ?? [], .. catalog.Folders ?? []];
    }

    /// <summary>
    /// Downloads through the journal in the data folder, so a repeat resumes or returns the same
    /// target.
    /// </summary>
    public Task<string> Download(RemoteItem item, Action<string>? progress = null, CancellationToken ct = default) =>
        new DownloadJournal(Path.Combine(directory, "downloads"), receive).Download(Http, Connection!.Id, item, progress, ct);

    /// <summary>
    /// Sends a file through /v1/uploads, or a folder through /v1/folder-uploads with the same
    /// manifest a folder share has; a folder transfer that fails is dropped on the other side.
    /// </summary>
    public async Task Send(string path, Action<string>? progress, CancellationToken ct)
    {
        if (!Directory.Exists(path))
        {
            progress?.Invoke("Senden: " + Path.GetFileName(path));
            using var source = File.OpenRead(path);
            using var sent = await Http.PostAsync("/v1/uploads?name=" + Uri.EscapeDataString(Path.GetFileName(path)), new StreamContent(source), ct);
            sent.EnsureSuccessStatusCode();
            return;
        }
        var manifest = FolderRules.Build(path);
        using var start = await Http.PostAsync("/v1/folder-uploads", new StringContent(JsonSerializer.Serialize(manifest, FolderRules.Json), Encoding.UTF8, "application/json"), ct);
        start.EnsureSuccessStatusCode();
        string id = JsonSerializer.Deserialize<Started>(await start.Content.ReadAsStringAsync(), FolderRules.Json)!.Id;
        try
        {
            int n = 0;
            foreach (var file in manifest.Files)
            {
                progress?.Invoke($"{++n}/{manifest.Files.Length} · {file.Path}");
                using var source = File.OpenRead(FolderRules.Inside(path, file.Path));
                using var put = await Http.PutAsync($"/v1/folder-uploads/{id}/files/{file.Id}", new StreamContent(source), ct);
                put.EnsureSuccessStatusCode();
            }
            using var complete = await Http.PostAsync($"/v1/folder-uploads/{id}/complete", null, ct);
            complete.EnsureSuccessStatusCode();
        }
        catch
        {
            try { (await Http.DeleteAsync("/v1/folder-uploads/" + id)).Dispose(); } catch (HttpRequestException) { }
            throw;
        }
    }

    /// <summary>
    /// Posts the notes whose signature differs from what the other side last reported, with that
    /// report as Known, and merges the answer into Notes.
    /// </summary>
    public async Task SyncNotes()
    {
        var connection = Connection ?? throw new IOException("Zuerst mit einem Gerät verbinden.");
        var last = known.GetValueOrDefault(connection.Id) ?? [];
        var request = new NotesRequest(1, last, [.. Notes.All().Where(n => last.GetValueOrDefault(n.Id) != n.Signature)]);
        using var response = await Http.PostAsync("/v1/notes/sync", new StringContent(JsonSerializer.Serialize(request, NotesStore.Json), Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
        var answer = JsonSerializer.Deserialize<NotesResponse>(await response.Content.ReadAsStringAsync(), NotesStore.Json)!;
        Notes.Sync(new NotesRequest(1, answer.Known, answer.Changes));
        known[connection.Id] = answer.Known;
    }

    public void Dispose() => http?.Dispose();
}
