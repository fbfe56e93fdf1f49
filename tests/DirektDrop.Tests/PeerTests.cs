/*
 * A client and a server in this process, as two copies of the program meet on one machine.
 */
using System.Net;
using System.Net.Http.Headers;

namespace DirektDrop.Tests;

public class PeerTests
{
    [Fact]
    public async Task DiscoverPairListAndSend()
    {
        string root = Helpers.NewFolder(), file = Path.Combine(root, "a.txt");
        File.WriteAllText(file, "hallo");
        await using var server = new TransferServer(Path.Combine(root, "server"), Path.Combine(root, "server-received"));
        // The zeros are never used as fixed numbers afterwards; the test reads the ports back
        // through Port and ActualDiscoveryPort.
        await server.Start(0, true, 0);
        server.Add(file);
        string? given = null, shown = null;
        // The client runs in this same process, so approving only when the requesting name equals
        // this machine's name proves the client sent its own machine name. The digits are kept to
        // compare with what the client shows.
        server.ApprovePair = (name, digits) => { given = digits; return Task.FromResult(name == Environment.MachineName); };
        // Other servers may answer the broadcast too, so only the entry with this server's
        // ServerId must appear exactly once.
        var peer = Assert.Single(await DeckClient.Discover(server.ActualDiscoveryPort, null), p => p.Id == server.ServerId);
        Assert.Equal(server.Port, peer.Port);
        using (var client = new DeckClient(Path.Combine(root, "client"), Path.Combine(root, "received"), null))
        {
            await client.Pair(peer, digits => shown = digits);
            // Both sides must show the same digits: the server through ApprovePair, the client
            // through its callback.
            Assert.Equal(given, shown);
            Assert.Equal(server.Token, client.Connection!.Key);
            Assert.Equal("a.txt", Assert.Single(await client.Catalog()).Name);
            await client.Send(file, null, CancellationToken.None);
        }
        Assert.Equal("hallo", File.ReadAllText(Path.Combine(root, "server-received", "a.txt")));
        // A new DeckClient on the same profile folder must reload the saved connection with the
        // server's fingerprint, so pairing outlives the first client.
        using var reopened = new DeckClient(Path.Combine(root, "client"), Path.Combine(root, "received"), null);
        Assert.Equal(server.Fingerprint, Assert.Single(reopened.Connections).Fingerprint);
    }

    [Fact]
    public async Task TakenDiscoveryPortIsReportedWhileTheFirstServerStillAnswers()
    {
        string root = Helpers.NewFolder();
        await using var first = new TransferServer(Path.Combine(root, "first"), null);
        await first.Start(0, true, 0);
        await using var second = new TransferServer(Path.Combine(root, "second"), null);
        // The second server is given the first one's discovery port; its Start still completes and
        // reports the clash in DiscoveryError, while the first keeps answering at 127.0.0.1.
        await second.Start(0, true, first.ActualDiscoveryPort);
        Assert.Contains("Port " + first.ActualDiscoveryPort + " ist belegt", second.DiscoveryError);
        Assert.Single(await DeckClient.Discover(first.ActualDiscoveryPort, "127.0.0.1"), p => p.Id == first.ServerId);
    }

    [Fact]
    public async Task DeclinedPairingAndForeignTextRememberNothing()
    {
        string root = Helpers.NewFolder();
        await using var server = new TransferServer(Path.Combine(root, "server"), null);
        await server.Start(0, false, 0);
        server.ApprovePair = (_, _) => Task.FromResult(false);
        using var client = new DeckClient(Path.Combine(root, "client"), Path.Combine(root, "received"), null);
        // A declined pairing throws IOException, as does ImportLink with a foreign link or plain
        // text; afterwards nothing at all is stored.
        await Assert.ThrowsAsync<IOException>(() => client.Pair(new FoundPc("127.0.0.1", server.Port, server.ServerId, "PC"), _ => { }));
        Assert.Throws<IOException>(() => client.ImportLink("https://example.invalid/?host=1"));
        Assert.Throws<IOException>(() => client.ImportLink("Hallo"));
        Assert.Null(client.Connection);
        Assert.Empty(client.Connections);
    }

    [Fact]
    public async Task ServerRefusesStaleRevisionsAndTakesChunkedUploads()
    {
        string root = Helpers.NewFolder(), file = Path.Combine(root, "a.bin");
        File.WriteAllBytes(file, new byte[300_000]);
        await using var server = new TransferServer(Path.Combine(root, "server"), Path.Combine(root, "received"));
        await server.Start(0, false, 0);
        var shared = server.Add(file);
        using var client = new DeckClient(Path.Combine(root, "client"), Path.Combine(root, "down"), null);
        client.ImportLink(server.PairCode("127.0.0.1"));
        // The revision is replaced with the id plus "-1-1", which no longer matches the shared
        // file, so Download must fail.
        var stale = Assert.Single(await client.Catalog()) with { Revision = shared.Id + "-1-1" };
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => client.Download(stale));
        // A raw HttpClient that accepts any certificate and sends the pairing token as a bearer
        // token talks to the server directly.
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true }) { BaseAddress = new Uri("https://127.0.0.1:" + server.Port) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", server.Token);
        var request = new HttpRequestMessage(HttpMethod.Get, "/v1/files/" + shared.Id);
        // The same stale revision sent as an If-Match entity tag must be answered with 412
        // Precondition Failed.
        request.Headers.IfMatch.Add(new EntityTagHeaderValue("\"" + shared.Id + "-1-1\""));
        Assert.Equal(HttpStatusCode.PreconditionFailed, (await http.SendAsync(request)).StatusCode);
        // Clearing ContentLength and setting chunked transfer encoding makes the 70,000-byte body
        // arrive without a known length.
        var chunked = new StreamContent(new MemoryStream(new byte[70_000]));
        chunked.Headers.ContentLength = null;
        var upload = new HttpRequestMessage(HttpMethod.Post, "/v1/uploads?name=CON.txt") { Content = chunked };
        upload.Headers.TransferEncodingChunked = true;
        Assert.True((await http.SendAsync(upload)).IsSuccessStatusCode);
        // CON is a reserved Windows device name; the server stores the upload as _CON.txt with all
        // 70,000 bytes.
        Assert.Equal(70_000, new FileInfo(Path.Combine(server.ReceiveDirectory, "_CON.txt")).Length);
        Assert.True(TransferServer.IsPrivate(IPAddress.Parse("fd00::1")) && TransferServer.IsPrivate(IPAddress.Parse("::ffff:10.1.2.3")) && !TransferServer.IsPrivate(IPAddress.Parse("2001:db8::1")));
    }
}
