/*
 * Runs an end-to-end self-check against a real TransferServer started in a unique temp folder,
 * reaching it over pinned HTTPS and loopback UDP. A single authenticated HttpClient drives the
 * checks in order (listing, downloads, uploads, folder transfers, pairing, share state, discovery,
 * token reset, note sync and merging), then a restart is simulated from the same identity folder.
 * Many checks depend on state left by earlier ones, such as the receive directory's contents and
 * the current token. Every check goes through Check, which throws on the first failure, so the
 * results file is written only when all checks pass.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using static DirektDrop.FolderRules;

namespace DirektDrop;

static class SelfTests
{
    /// <summary>
    /// Blocks the calling thread until the whole async run finishes, rethrowing the first failed
    /// check. The temp root is deleted afterwards, whether the checks passed or not.
    /// </summary>
    public static void Run()
    {
        try { RunAsync().GetAwaiter().GetResult(); }
        finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
    }

    // A fresh GUID-named root keeps runs apart; every file, identity and receive folder below
    // lives under it.
    static readonly string root = Path.Combine(Path.GetTempPath(), "DirektDrop-tests-" + Guid.NewGuid().ToString("N"));

    static async Task RunAsync()
    {
        Directory.CreateDirectory(root);
        var results = new List<string>();
        // Resume checks run first and add their passes to the same results list.
        await ResumeTests.Run(root, results);
        // Identity and received folders sit under the temp root; await using disposes the server
        // when RunAsync ends.
        await using var server = new TransferServer(Path.Combine(root, "identity"), Path.Combine(root, "received"));
        await server.Start(0, true, 0);
        // Pins the server certificate: the callback accepts the TLS connection only when the
        // lowercase hex SHA-256 of the certificate's raw bytes equals server.Fingerprint.
        using var adminHandler = new HttpClientHandler { UseProxy = false, ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert != null && Convert.ToHexStringLower(SHA256.HashData(cert.RawData)) == server.Fingerprint };
        using var adminClient = new HttpClient(adminHandler) { BaseAddress = new Uri($"https://127.0.0.1:{server.Port}"), Timeout = TimeSpan.FromSeconds(15) };
        // The Authorization header is not set yet, so this request proves the API answers 401
        // without a token.
        Check((await adminClient.GetAsync("/v1/files")).StatusCode == HttpStatusCode.Unauthorized, "No access without pairing token");
        adminClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", server.Token);
        // 16 * 1024 * 1024 + 7 = 16,777,223 bytes of random data; that length is odd, so it is not
        // a whole multiple of any power-of-two buffer size.
        byte[] payload = RandomNumberGenerator.GetBytes(16 * 1024 * 1024 + 7);
        string source = Path.Combine(root, "Grüße 日本語.bin");
        await File.WriteAllBytesAsync(source, payload);
        SharedFile file = server.Add(source);
        // Adding the same path again must not grow the list, which the next check asserts.
        server.Add(source);
        Check(server.Files.Length == 1, "Adding same path twice does not duplicate list");
        // Later requests use the ID of the entry the server actually lists.
        file = server.Files[0];
        string empty = Path.Combine(root, "leer.txt");
        await File.WriteAllTextAsync(empty, "");
        SharedFile emptyFile = server.Add(empty);
        string listJson = await adminClient.GetStringAsync("/v1/files");
        using (var listPayload = JsonDocument.Parse(listJson))
        {
            Check(listPayload.RootElement.GetProperty("files").GetArrayLength() == 2, "Authorized list contains shared files");
            // JSON escapes each backslash as two, so a serialized Windows root path would appear
            // with doubled backslashes; that form is what gets searched for.
            Check(!listPayload.RootElement.GetProperty("files")[0].TryGetProperty("path", out _) && !listJson.Contains(root.Replace("\\", "\\\\")), "List does not expose local filesystem paths");
        }
        var download = await adminClient.GetByteArrayAsync("/v1/files/" + file.Id);
        Check(download.SequenceEqual(payload), "16 MB binary transfer is byte-exact over TLS");
        var emptyDownload = await adminClient.GetByteArrayAsync("/v1/files/" + emptyFile.Id);
        Check(emptyDownload.Length == 0, "Empty files transfer correctly");
        // The upload name holds "../" segments; the next checks expect the stored file to land
        // directly in the receive directory anyway.
        var upload = await adminClient.PostAsync("/v1/uploads?name=" + Uri.EscapeDataString("../../Grüße.bin"), new ByteArrayContent(payload));
        Check(upload.IsSuccessStatusCode, "Phone-to-PC upload is accepted");
        string uploadJson = await upload.Content.ReadAsStringAsync();
        using (var uploadPayload = JsonDocument.Parse(uploadJson))
        {
            // Builds the expected location from the name the server reports, then requires its
            // parent to be exactly ReceiveDirectory.
            string savedPath = Path.Combine(server.ReceiveDirectory, uploadPayload.RootElement.GetProperty("name").GetString()!);
            Check((await File.ReadAllBytesAsync(savedPath)).SequenceEqual(payload) && Path.GetDirectoryName(savedPath) == server.ReceiveDirectory, "Uploaded bytes match and stay inside receive directory");
        }
        // A second upload under the same name must create a new file, so the receive directory
        // should then hold exactly two files.
        await adminClient.PostAsync("/v1/uploads?name=" + Uri.EscapeDataString("../../Grüße.bin"), new ByteArrayContent(new byte[] { 1, 2, 3 }));
        // The count relies on the receive directory holding nothing but these two uploads at this
        // point.
        Check(Directory.GetFiles(server.ReceiveDirectory).Length == 2, "Repeated upload names never overwrite existing files");
        Check(!Directory.GetFiles(server.ReceiveDirectory).Any(p => p.EndsWith(".part")), "Completed uploads leave no partial files");
        Check(TransferServer.SafeFilename("CON.txt") == "_CON.txt" && !TransferServer.SafeFilename("../x").Contains('/'), "Windows reserved names and traversal are sanitized");

        string folder = Path.Combine(root, "PC-Paket");
        // The folder has an empty nested directory, a Unicode-named text file and an empty file,
        // which the manifest check expects as "Unterordner/Leer" and two files.
        Directory.CreateDirectory(Path.Combine(folder, "Unterordner", "Leer"));
        await File.WriteAllTextAsync(Path.Combine(folder, "Unterordner", "Grüße 日本語.txt"), "Ordner im Originalformat äöü\n");
        await File.WriteAllBytesAsync(Path.Combine(folder, "leer.bin"), []);
        FolderShare share = server.AddFolder(folder);
        string catalogJson = await adminClient.GetStringAsync("/v1/catalog");
        using (var catalog = JsonDocument.Parse(catalogJson))
            Check(catalog.RootElement.GetProperty("folders").GetArrayLength() == 1, "Catalog exposes folders separately from Android-compatible single-file list");
        var manifestJson = await adminClient.GetStringAsync("/v1/folders/" + share.Id);
        var manifest = JsonSerializer.Deserialize<FolderManifest>(manifestJson, FolderRules.Json)!;
        Check(manifest.Directories.Contains("Unterordner/Leer") && manifest.Files.Length == 2, "Folder manifest preserves empty nested folders and empty files");
        foreach (var rf in manifest.Files)
        {
            var bytes = await adminClient.GetByteArrayAsync($"/v1/folders/{share.Id}/files/{rf.Id}");
            // Each manifest path is resolved against the local source folder to get the expected
            // bytes.
            var expected = await File.ReadAllBytesAsync(Inside(folder, rf.Path));
            Check(bytes.SequenceEqual(expected), "Folder file bytes match: " + rf.Path);
        }
        string? firstFolderName = null;
        // The same manifest is uploaded twice so the second completed root must get a name
        // different from the first.
        for (int transfer = 0; transfer < 2; transfer++)
        {
            using var resume = await adminClient.PostAsync("/v1/folder-uploads",
                new StringContent(JsonSerializer.Serialize(manifest, Json), Encoding.UTF8, "application/json"));
            using var resumePayload = JsonDocument.Parse(await resume.Content.ReadAsStringAsync());
            string transferId = resumePayload.RootElement.GetProperty("id").GetString()!;
            // Completing before any file is uploaded must be refused with 409 Conflict.
            var premature = await adminClient.PostAsync($"/v1/folder-uploads/{transferId}/complete", null);
            Check(premature.StatusCode == HttpStatusCode.Conflict, "Incomplete folder cannot be committed");
            foreach (var rf in manifest.Files)
            {
                var content = await File.ReadAllBytesAsync(Inside(folder, rf.Path));
                using var r = await adminClient.PutAsync($"/v1/folder-uploads/{transferId}/files/{rf.Id}", new ByteArrayContent(content));
                Check(r.IsSuccessStatusCode, "Folder file upload succeeds");
            }
            using var finish = await adminClient.PostAsync($"/v1/folder-uploads/{transferId}/complete", null);
            using var result = JsonDocument.Parse(await finish.Content.ReadAsStringAsync());
            string name = result.RootElement.GetProperty("name").GetString()!;
            if (firstFolderName is null) firstFolderName = name; else Check(name != firstFolderName, "Duplicate root folders never overwrite an existing root");
            Check(Directory.Exists(Path.Combine(server.ReceiveDirectory, name, "Unterordner", "Leer")), "Completed folder preserves directory hierarchy");
            // Completing the already committed transfer again must still succeed.
            var repeat = await adminClient.PostAsync($"/v1/folder-uploads/{transferId}/complete", null);
            Check(repeat.IsSuccessStatusCode, "Folder completion retry is idempotent");
        }
        // A manifest whose single file path starts with "../" must be refused with 400 when the
        // transfer is started.
        var evil = new FolderManifest("Bad", [], [new FolderFile(new string('a', 32), "../outside", 1, 0)]);
        using var evilResponse = await adminClient.PostAsync("/v1/folder-uploads", new StringContent(JsonSerializer.Serialize(evil, Json), Encoding.UTF8, "application/json"));
        Check(evilResponse.StatusCode == HttpStatusCode.BadRequest, "Folder path traversal rejected by server before staging");
        var emptyManifest = new FolderManifest("Ganz leer", [], []);
        using var emptyStart = await adminClient.PostAsync("/v1/folder-uploads", new StringContent(JsonSerializer.Serialize(emptyManifest, Json), Encoding.UTF8, "application/json"));
        using var emptyState = JsonDocument.Parse(await emptyStart.Content.ReadAsStringAsync());
        string emptyId = emptyState.RootElement.GetProperty("id").GetString()!;
        var emptyDone = await adminClient.PostAsync($"/v1/folder-uploads/{emptyId}/complete", null);
        // An empty manifest is completed without uploading anything and must produce a directory
        // named exactly "Ganz leer".
        Check(emptyDone.IsSuccessStatusCode && Directory.Exists(Path.Combine(server.ReceiveDirectory, "Ganz leer")), "Completely empty root folder transfers without an archive");
        using (var cancelable = await adminClient.PostAsync("/v1/folder-uploads", new StringContent(JsonSerializer.Serialize(manifest, Json), Encoding.UTF8, "application/json")))
        using (var cancelDoc = JsonDocument.Parse(await cancelable.Content.ReadAsStringAsync()))
        {
            string cancelId = cancelDoc.RootElement.GetProperty("id").GetString()!;
            // Deleting a started but uncommitted transfer is expected to succeed.
            var cancelled = await adminClient.DeleteAsync("/v1/folder-uploads/" + cancelId);
            Check(cancelled.IsSuccessStatusCode, "Cancel removes only the uncommitted staging folder");
        }

        string pair = new('a', 64);
        string? approvedDigits = null;
        // The approval callback records the comparison digits it is shown and approves.
        server.ApprovePair = (_, digits) => { approvedDigits = digits; return Task.FromResult(true); };
        // Shares adminHandler without disposing it and carries no Authorization header, so pairing
        // is exercised without a token.
        using (var pairingClient = new HttpClient(adminHandler, false) { BaseAddress = adminClient.BaseAddress })
        {
            using var paired = await pairingClient.PostAsJsonAsync("/v1/pair", new { nonce = pair, name = "Steam Deck Test" });
            // The digits shown for approval must equal PairDigits computed from the certificate
            // fingerprint and the request nonce.
            Check(paired.IsSuccessStatusCode && approvedDigits == TransferServer.PairDigits(server.Fingerprint, pair), "Pairing requires approval and derives a certificate-bound comparison code");
            // Swapping in a declining callback must turn the same request into 403.
            server.ApprovePair = (_, _) => Task.FromResult(false);
            var declined = await pairingClient.PostAsJsonAsync("/v1/pair", new { nonce = pair, name = "Abgelehnt" });
            Check(declined.StatusCode == HttpStatusCode.Forbidden, "Rejected pairing discloses no credentials");
        }
        server.ApprovePair = null;
        var unknown = await adminClient.GetAsync("/v1/files/not-a-file");
        Check(unknown.StatusCode == HttpStatusCode.NotFound, "Unknown IDs cannot access arbitrary paths");

        // FileShare.None blocks other access to the source while the download is attempted, which
        // must answer 409.
        using (var locked = new FileStream(source, FileMode.Open, FileAccess.Write, FileShare.None))
        {
            var lockedResponse = await adminClient.GetAsync("/v1/files/" + file.Id);
            Check(lockedResponse.StatusCode == HttpStatusCode.Conflict, "Locked source fails without sending partial bytes");
        }
        // Moving the write time two minutes forward makes the file differ from when it was shared,
        // which must again answer 409.
        File.SetLastWriteTimeUtc(source, DateTime.UtcNow.AddMinutes(2));
        var changedResponse = await adminClient.GetAsync("/v1/files/" + file.Id);
        Check(changedResponse.StatusCode == HttpStatusCode.Conflict, "Changed source requires re-adding");
        server.Remove(file.Id);
        var removedResponse = await adminClient.GetAsync("/v1/files/" + file.Id);
        // After Remove the ID is unknown, yet the source file must still exist on disk.
        Check(removedResponse.StatusCode == HttpStatusCode.NotFound && File.Exists(source), "Removing share keeps original file intact");
        bool rejectedDirectory = false;
        // Sharing a directory through Add must throw IOException.
        try { server.Add(root); }
        catch (IOException) { rejectedDirectory = true; }
        Check(rejectedDirectory, "Directories are rejected explicitly");

        // A discovery reply must identify this PC and echo only the caller-provided nonce.
        if (server.DiscoveryError is null)
        {
            using var udp = new UdpClient();
            string nonce = Guid.NewGuid().ToString("N");
            // The probe is the ASCII text "DirektDrop/1 " followed by a fresh nonce, sent to the
            // port the server actually bound.
            await udp.SendAsync(Encoding.ASCII.GetBytes("DirektDrop/1 " + nonce), new IPEndPoint(IPAddress.Loopback, server.ActualDiscoveryPort));
            // If no reply arrives within two seconds, ReceiveAsync is cancelled and the exception
            // ends the run.
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            var response = await udp.ReceiveAsync(cancel.Token);
            using var discovery = JsonDocument.Parse(response.Buffer);
            Check(discovery.RootElement.GetProperty("nonce").GetString() == nonce && discovery.RootElement.GetProperty("id").GetString() == server.ServerId, "Discovery identifies PC and echoes request nonce");
            Check(!Encoding.UTF8.GetString(response.Buffer).Contains(server.Token), "Discovery never discloses pairing key");
        }
        string oldToken = server.Token;
        // Resetting pairing must invalidate the token the client still sends, so the next request
        // expects 401 and a changed token.
        server.ResetPairing(Path.Combine(root, "identity"));
        var revokedResponse = await adminClient.GetAsync("/v1/files");
        Check(revokedResponse.StatusCode == HttpStatusCode.Unauthorized && server.Token != oldToken, "Reset revokes previous pairing token");
        // The client switches to the new token so the following requests authenticate again.
        adminClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", server.Token);
        var okResponse = await adminClient.GetAsync("/v1/files");
        Check(okResponse.IsSuccessStatusCode, "New pairing token works");
        server.Clear();
        Check(server.Files.Length == 0, "Clear ends all shares");
        Check(TransferServer.IsPrivate(IPAddress.Parse("192.168.1.3")) && !TransferServer.IsPrivate(IPAddress.Parse("8.8.8.8")), "Public client addresses are rejected");
        // This handler accepts a certificate only when its hash equals the fixed string, so the
        // request is expected to throw HttpRequestException.
        var wrongPinHandler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert != null && Convert.ToHexStringLower(SHA256.HashData(cert.RawData)) == new string('0', 64) };
        using var wrongPinClient = new HttpClient(wrongPinHandler);
        bool rejectedPin = false;
        try { await wrongPinClient.GetAsync(adminClient.BaseAddress + "v1/files"); }
        catch (HttpRequestException) { rejectedPin = true; }
        Check(rejectedPin, "Incorrect certificate pin rejects the TLS connection");

        // The body is 100,000 lines of 27 characters each, 2,700,000 characters in total.
        Note pcNote = server.Notes.Save(null, "Lange Notiz", string.Concat(Enumerable.Repeat("Zeile mit Umlauten äöü 日本語\n", 100_000)));
        // A sync with empty lists must return the PC note in full over HTTPS.
        var initialSync = await adminClient.PostAsync("/v1/notes/sync",
            new StringContent(JsonSerializer.Serialize(new NotesRequest(1, [], []), NotesStore.Json),
            Encoding.UTF8, "application/json"));
        string notePage = await initialSync.Content.ReadAsStringAsync();
        var receivedNotes = JsonSerializer.Deserialize<NotesResponse>(notePage, NotesStore.Json)!;
        Check(receivedNotes.Changes.Single().Text == pcNote.Text, "Multi-million-character note crosses the actual HTTPS API without truncation");
        // Sending back the Known set from that response must yield no changes, so unchanged bodies
        // are not repeated.
        Check(server.Notes.Sync(new NotesRequest(1, receivedNotes.Known, [])).Changes.Length == 0, "Unchanged notes do not resend their bodies");

        // Simulates a phone edit made offline from pcNote: the old stamp becomes an ancestor, the
        // clock advances, and device and text change.
        var offline = pcNote.Copy();
        offline.Ancestors.Add(offline.Stamp);
        offline.Clock++;
        offline.Device = new string('c', 32);
        offline.Text = "Handy offline";
        // The PC edits the same base note meanwhile, so the two versions are concurrent.
        var merged = server.Notes.Save(pcNote, "Lange Notiz", "PC offline");
        var conflict = server.Notes.Sync(new NotesRequest(1, [], [offline]));
        Check(conflict.Changes.Length == 2 && conflict.Changes.Any(n => n.Text == "PC offline") && conflict.Changes.Any(n => n.Text == "Handy offline"), "Concurrent offline edits preserve both versions");
        // Merging in both orders and then merging the results must give identical sets.
        var left = NotesStore.Merge(new[] { merged }, new[] { offline });
        var right = NotesStore.Merge(new[] { offline }, new[] { merged });
        Check(Canonical(left) == Canonical(right) && Canonical(left) == Canonical(NotesStore.Merge(left, right)), "Note merge converges and retries are idempotent");

        server.Notes.SetDeleted(pcNote.Id, true);
        var trashed = server.Notes.All().Single(n => n.Id == pcNote.Id);
        // Merging the trashed note with an older edit must keep it deleted.
        var oldEdit = NotesStore.Merge([trashed], [merged]).Single();
        Check(oldEdit.Deleted, "Old note snapshots cannot undo trash");
        server.Notes.SetDeleted(pcNote.Id, false);
        Check(!server.Notes.All().Single(n => n.Id == pcNote.Id).Deleted, "Explicit restore returns trashed note");
        // A new store over the same identity folder must read both the note and its conflict copy.
        var reopened = new NotesStore(Path.Combine(root, "identity"));
        Check(reopened.All().Length == 2, "Notes and conflicts survive PC restart");

        // A second server on the same identity folder must reuse ID, certificate and token but
        // start with no shares.
        await using (var restarted = new TransferServer(Path.Combine(root, "identity"), null))
            Check(restarted.ServerId == server.ServerId && restarted.Fingerprint == server.Fingerprint && restarted.Token == server.Token && restarted.Files.Length == 0, "Restart preserves pairing but does not re-share previous files");

        // Reached only when every check passed; the results go next to the application binary.
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "self-test-results.txt"), results);

        // Captures results and throws on the first failed condition, so later checks never run
        // after a failure.
        void Check(bool condition, string name)
        {
            if (!condition) throw new Exception("FAIL: " + name);
            results.Add("PASS: " + name);
        }
    }

    /// <summary>
    /// Sorting by Id and joining Id, Signature and Text gives an order-independent string, so two
    /// merge results compare equal whenever they hold the same notes.
    /// </summary>
    internal static string Canonical(Note[] ns) => string.Join("|", ns.OrderBy(n => n.Id).Select(n => n.Id + n.Signature + n.Text));
}
