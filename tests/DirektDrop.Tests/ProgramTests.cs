/*
 * The test modes run as a user runs them: mono DirektDrop.exe with its switches.
 */
using System.Security.Cryptography;

namespace DirektDrop.Tests;

public class ProgramTests
{
    [Fact]
    public void SelfTestPassesEveryCheck()
    {
        // Both files sit next to the program and are deleted first, so outputs left by an earlier
        // run cannot make the test pass.
        string results = Path.Combine(AppContext.BaseDirectory, "self-test-results.txt"), error = Path.Combine(AppContext.BaseDirectory, "self-test.error");
        File.Delete(results);
        File.Delete(error);
        Assert.Equal(0, Helpers.Finish(Helpers.Start("--self-test")));
        Assert.False(File.Exists(error));
        var lines = File.ReadAllLines(results);
        // The self test must write at least 55 result lines, every one of them a PASS.
        Assert.True(lines.Length >= 55 && lines.All(l => l.StartsWith("PASS: ")));
        Assert.Contains("PASS: Discovery identifies PC and echoes request nonce", lines);
    }

    [Fact]
    public async Task ServeTestCutsTheFirstDownloadOnceAndTheNextResumesByteExact()
    {
        // The twin is a second, different file also named film.bin, kept in another folder.
        string root = Helpers.NewFolder(), source = Path.Combine(root, "film.bin"), log = Path.Combine(root, "ranges"), twin = Path.Combine(root, "b", "film.bin");
        byte[] bytes = RandomNumberGenerator.GetBytes(2_000_000);
        File.WriteAllBytes(source, bytes);
        Directory.CreateDirectory(Path.Combine(root, "b"));
        File.WriteAllText(twin, "anderer Film");
        File.WriteAllText(Path.Combine(root, "list.json"), JsonSerializer.Serialize(new[] { source, twin }));
        // The server cuts the first download of the large file at byte 700000 and logs each
        // request's id and start offset to the range log.
        var server = Helpers.Serve(root, "--files", Path.Combine(root, "list.json"), "--throttle-ms", "2", "--break-once", "700000", "--range-log", log);
        using (var client = new DeckClient(Path.Combine(root, "client"), Path.Combine(root, "received"), null))
        {
            client.ImportLink(File.ReadAllText(Path.Combine(root, "signal")));
            var items = await client.Catalog();
            var item = items.Single(i => i.Size == bytes.Length);
            // The first download breaks off at the cut and surfaces as an IOException.
            await Assert.ThrowsAnyAsync<IOException>(() => client.Download(item));
            // The other film of the same name takes the name the cut download had reserved.
            var other = items.Single(i => i != item);
            // The resumed download of the large file then lands in "film (1).bin", and its bytes
            // must equal the random source exactly.
            Assert.Equal(Path.Combine(root, "received", "film.bin"), await client.Download(other));
            string saved = await client.Download(item);
            Assert.Equal(Path.Combine(root, "received", "film (1).bin"), saved);
            Assert.Equal(bytes, File.ReadAllBytes(saved));
            // The range log shows the large file from 0, the twin from 0, then the large file
            // again from 700000; the .http log shows that resume sent as a Range request and
            // answered with 206.
            Assert.Equal([item.Id + " 0", other.Id + " 0", item.Id + " 700000"], File.ReadAllLines(log));
            Assert.Contains($"GET /v1/files/{item.Id} bytes=700000- 206", File.ReadAllLines(log + ".http"));
        }
        // Writing signal.stop tells the serve-test copy to end; it must exit with 0 within 30
        // seconds.
        File.WriteAllText(Path.Combine(root, "signal.stop"), "");
        Assert.Equal(0, Helpers.Finish(server, 30));
    }

    [Fact]
    public void ClientTestAgainstServeTestDownloadsSendsAndSyncs()
    {
        string root = Helpers.NewFolder(), share = Path.Combine(root, "Paket"), note = Path.Combine(root, "note.txt"), client = Path.Combine(root, "client");
        Directory.CreateDirectory(Path.Combine(share, "Unterordner", "Leer"));
        File.WriteAllBytes(Path.Combine(share, "Unterordner", "daten.bin"), RandomNumberGenerator.GetBytes(600_000));
        File.WriteAllText(Path.Combine(share, "Grüße.txt"), "äöü");
        File.WriteAllBytes(Path.Combine(share, "leer.bin"), []);
        File.WriteAllText(Path.Combine(root, "list.json"), JsonSerializer.Serialize(new[] { share }));
        File.WriteAllText(note, "Vom Server gesät");
        var server = Helpers.Serve(root, "--files", Path.Combine(root, "list.json"), "--seed-note", note);
        // The client test runs as a separate mono process and reads the pairing link from the
        // signal file.
        int code = Helpers.Finish(Helpers.Start("--client-test", "--test-root", client, "--link", Path.Combine(root, "signal")));
        File.WriteAllText(Path.Combine(root, "signal.stop"), "");
        Assert.Equal(0, Helpers.Finish(server, 30));
        // On failure the client's results.txt becomes the assertion message.
        Assert.True(code == 0, File.ReadAllText(Path.Combine(client, "results.txt")));
        Assert.Equal(4, File.ReadAllLines(Path.Combine(client, "results.txt")).Count(l => l.StartsWith("PASS: ")));
        var hashes = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(client, "download-hashes.json")))!;
        // Keys are paths relative to the share: the substring drops the share path and one
        // separator, so ".../Paket/Unterordner/daten.bin" becomes "Unterordner/daten.bin". Empty
        // folders hold no files and add no entries.
        var expected = Directory.GetFiles(share, "*", SearchOption.AllDirectories).ToDictionary(
            p => p.Substring(share.Length + 1), p => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(p))));
        Assert.Equal(expected.OrderBy(x => x.Key), hashes.OrderBy(x => x.Key));
        // The client's upload must arrive as a "Vom Windows-Client" folder with its empty Leer
        // folder and a Zurück.bin whose hash matches the one the client recorded.
        string uploaded = Path.Combine(root, "server-received", "Vom Windows-Client");
        Assert.True(Directory.Exists(Path.Combine(uploaded, "Leer")));
        Assert.Equal(File.ReadAllText(Path.Combine(client, "upload-sha.txt")), Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(uploaded, "Zurück.bin")))));
        // Notes travel both ways: the seeded note reaches the client profile, and the client's
        // note reaches the server's store.
        Assert.Contains(new NotesStore(Path.Combine(client, "profile")).All(), n => n.Title == "PC-Testnotiz" && n.Text == "Vom Server gesät");
        Assert.Contains(new NotesStore(Path.Combine(root, "server")).All(), n => n.Title == "Windows zu Linux");
        // A synced note whose ancestor clock does not fit a long is refused, not stored.
        var store = new NotesStore(Path.Combine(client, "profile"));
        var far = store.All()[0];
        // A fresh id keeps the refused copy apart from the stored note it was taken from.
        far.Id = Guid.NewGuid().ToString("N");
        // 99999999999999999999 exceeds long.MaxValue, 9223372036854775807.
        far.Ancestors.Add("99999999999999999999@" + far.Device);
        Assert.Throws<InvalidDataException>(() => store.Sync(new NotesRequest(1, [], [far])));
        Assert.DoesNotContain(store.All(), n => n.Id == far.Id);
    }
}
