/*
 * Downloads a remote file or folder into a stage path inside the receive folder, then moves it to
 * a free target name there. Each transfer is recorded as a JSON journal entry, named by a hash of
 * the server, receive folder and item identity, so repeating a call reuses the same stage and
 * target (a new free one if something else took it) and resumes partial data. Download runs one
 * call at a time per journal file, loads or creates the entry, fetches the data with ranged
 * If-Match requests, and then commits. Commit advances Phase from "receiving" through
 * "committing" to "complete", saving the journal at each step.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace DirektDrop;

public sealed class DownloadJournal(string directory, string receive)
{
    /// <summary>
    /// Hex SHA-256 of the UTF-8 text, giving 64 lowercase characters that are usable in file names.
    /// </summary>
    private string Key(string text) => Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// Static, so every journal instance shares it, keyed by the journal file path. Entries are
    /// never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> gates = new();
    /// <summary>
    /// Phase holds "receiving", "committing" or "complete". Stage and Target are stored so a later
    /// run can reuse them.
    /// </summary>
    public sealed record Job(string Key, string Name, bool Folder, string Stage, string Target, string Revision, string Phase = "receiving");
    private string FileFor(string key) => Path.Combine(directory, key + ".json");
    private void Save(Job job)
    {
        Directory.CreateDirectory(directory);
        string path = FileFor(job.Key);
        // The entry is written and flushed to disk in a side file. The overwriting move then
        // replaces the journal as a whole, so a crash leaves either the old entry or the new one.
        using (FileStream tmp = new(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(tmp, job, FolderRules.Json);
            tmp.Flush(true);
        }
        File.Move(path + ".tmp", path, true);
    }
    private Job Begin(string key, string name, bool folder, string revision)
    {
        FolderRules.Name(name);
        Directory.CreateDirectory(receive);
        if (File.Exists(FileFor(key)))
        {
            Job loaded = JsonSerializer.Deserialize<Job>(File.ReadAllText(FileFor(key)), FolderRules.Json) ?? throw new IOException("Übertragungsstand beschädigt.");
            // A stored entry is reused only if it describes the same source. Any mismatch refuses
            // the transfer instead of mixing data.
            if (loaded.Key != key || loaded.Revision != revision || loaded.Name != name || loaded.Folder != folder) throw new IOException("Übertragungsstand passt nicht zur Quelle.");
            Validate(loaded);
            // A target that something else took while the stage still waited is given up, and a
            // new free name is reserved below for the same stage.
            if (!(File.Exists(loaded.Target) || Directory.Exists(loaded.Target)) || loaded.Phase != "receiving" && !Exists(loaded.Stage, folder)) return loaded;
        }
        int n = 0;
        string target;
        do
        {
            // The first try is the plain name. After that, "a.txt" becomes "a (1).txt" and a
            // folder "Photos" becomes "Photos (1)". The name is only recorded, not created, until
            // Commit moves the stage there.
            target = Path.Combine(receive, n == 0 ? name : folder ? name + " (" + n + ")" : Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + Path.GetExtension(name));
            n++;
        } while (File.Exists(target) || Directory.Exists(target));
        // The stage name comes from the key, so the same item always resumes into the same partial
        // file or folder.
        string stage = Path.Combine(receive, ".direktdrop-" + key + ".part");
        Job fresh = new(key, name, folder, stage, target, revision);
        Save(fresh); return fresh;
    }
    private void Validate(Job job)
    {
        // The root ends in a separator, for example "C:\recv\". Each path must start with it and
        // have it as its parent, so only direct children of the receive folder pass.
        string root = Path.GetFullPath(receive).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (string path in new[] { job.Stage, job.Target })
            if (!Path.GetFullPath(path).StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) || Path.GetDirectoryName(Path.GetFullPath(path)) + Path.DirectorySeparatorChar != root)
                throw new IOException("Unsicherer gespeicherter Übertragungspfad.");
        if (Path.GetFileName(job.Stage) != ".direktdrop-" + job.Key + ".part") throw new IOException("Ungültiger temporärer Pfad.");
        // Link checks run only when the stage already exists. A fresh stage has nothing to check
        // yet.
        if (File.Exists(job.Stage) || Directory.Exists(job.Stage)) FolderRules.NoLinks(receive, job.Stage);
    }
    private static bool Exists(string path, bool folder) => folder ? Directory.Exists(path) : File.Exists(path);
    private Job Commit(Job job)
    {
        // Calling Commit again after success is harmless, because the entry is returned unchanged.
        if (job.Phase == "complete" && Exists(job.Target, job.Folder)) return job;
        // If the stage is gone and the target exists, the move finished before a crash interrupted
        // it, so only the phase needs recording.
        if (job.Phase == "committing" && !Exists(job.Stage, job.Folder) && Exists(job.Target, job.Folder)) { job = job with { Phase = "complete" }; Save(job); return job; }
        job = job with { Phase = "committing" }; Save(job);
        // Neither move overwrites, so a target taken by something else in the meantime makes it
        // fail.
        try { if (job.Folder) Directory.Move(job.Stage, job.Target); else File.Move(job.Stage, job.Target, false); }
        catch (IOException) when (Exists(job.Target, true) || Exists(job.Target, false)) { throw new IOException("Der reservierte Zielname wurde inzwischen belegt. Der fertige Zwischenstand bleibt erhalten; Ziel bitte prüfen."); }
        job = job with { Phase = "complete" }; Save(job); return job;
    }
    public async Task<string> Download(HttpClient http, string serverId, RemoteItem item, Action<string>? progress = null, CancellationToken ct = default)
    {
        // Revision, size and folder flag are part of the key, so a changed source gets a new entry
        // and a new stage instead of resuming old bytes.
        string key = Key(serverId + "|" + Path.GetFullPath(receive) + "|" + item.Id + "|" + item.Revision + "|" + item.Size + "|" + item.Folder);
        SemaphoreSlim gate = gates.GetOrAdd(FileFor(key), static _ => new SemaphoreSlim(1));
        // Waiting can be cancelled. The gate is taken before the journal is read and released in
        // finally.
        await gate.WaitAsync(ct);
        try
        {
            Job job = Begin(key, item.Name, item.Folder, item.Revision);
            // An item that was already moved is returned without any network request.
            if ((job.Phase == "complete" || job.Phase == "committing") && Exists(job.Target, item.Folder) && !Exists(job.Stage, item.Folder)) return Commit(job).Target;
            if (item.Folder)
            {
                using HttpResponseMessage manifestResponse = await http.GetAsync("/v1/folders/" + item.Id, ct);
                manifestResponse.EnsureSuccessStatusCode();
                FolderManifest manifest = JsonSerializer.Deserialize<FolderManifest>(await manifestResponse.Content.ReadAsStringAsync(ct), FolderRules.Json) ?? throw new IOException("Ordnerliste fehlt.");
                FolderRules.Validate(manifest);
                // For folders the revision is the SHA-256 of the manifest as reserialized with
                // FolderRules.Json. An empty revision skips this check.
                if (item.Revision.Length > 0 && Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(manifest, FolderRules.Json))) != item.Revision)
                    throw new IOException("Die Ordnerquelle hat sich verändert. Liste aktualisieren; der bisherige Stand bleibt erhalten.");
                if (!Directory.Exists(job.Stage)) Directory.CreateDirectory(job.Stage);
                FolderRules.Prepare(job.Stage, manifest);
                foreach (string directory in manifest.Directories) FolderRules.NoLinks(job.Stage, FolderRules.Inside(job.Stage, directory));
                int n = 0;
                foreach (FolderFile file in manifest.Files)
                {
                    // Shows, for example, "3/10 · docs/a.txt" before each file.
                    progress?.Invoke($"{++n}/{manifest.Files.Length} · {file.Path}");
                    string path = FolderRules.Inside(job.Stage, file.Path);
                    FolderRules.NoLinks(job.Stage, Path.GetDirectoryName(path));
                    if (File.Exists(path)) FolderRules.NoLinks(job.Stage, path);
                    // Each file passes its own id, size and modified time as the revision. Files
                    // that are already complete return at once, so a rerun continues with the
                    // first unfinished one.
                    await Fetch(http, "/v1/folders/" + item.Id + "/files/" + file.Id, path, file.Size, ct, progress, file.Id + "-" + file.Size + "-" + file.Modified);
                }
            }
            else
            {
                await Fetch(http, "/v1/files/" + item.Id, job.Stage, item.Size, ct, progress, item.Revision);
            }
            // Cancellation is checked before the commit, so a cancelled run never moves partial
            // data.
            ct.ThrowIfCancellationRequested(); return Commit(job).Target;
        }
        finally { gate.Release(); }
    }
    public static async Task Fetch(HttpClient http, string url, string path, long size, CancellationToken ct, Action<string>? progress = null, string revision = "")
    {
        long have = File.Exists(path) ? new FileInfo(path).Length : 0;
        if (have > size) throw new IOException("Zwischenstand ist größer als die Quelle.");
        // With size 100, 100 bytes on disk means the file is done, and 120 bytes fails the check
        // above.
        if (have == size && File.Exists(path)) return;
        using HttpRequestMessage request = new(HttpMethod.Get, url);
        // Nur, wenn die Datenquelle nachweislich unverändert ist (Hash/mtime aus der
        // Liste), darf ein gespeicherter Zwischenstand wiederaufgenommen werden.
        if (revision.Length > 0) request.Headers.IfMatch.Add(new EntityTagHeaderValue("\"" + revision + "\""));
        // For example, 40 bytes on disk requests "bytes=40-".
        if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
        using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // A resume needs 206 with a range that starts at have and totals size. The file is opened
        // only afterwards, so a refusal leaves it untouched.
        if (have > 0 && (response.StatusCode != HttpStatusCode.PartialContent || response.Content.Headers.ContentRange?.From != have || response.Content.Headers.ContentRange?.Length != size))
            throw new IOException("Quelle oder Server unterstützt diesen Zwischenstand nicht. Er wurde nicht überschrieben.");
        response.EnsureSuccessStatusCode();
        long? expected = response.Content.Headers.ContentLength;
        // The remaining length must match: size 100 and have 40 expect 60.
        if (expected is { } value && value != size - have) throw new IOException("Quelle hat sich verändert.");
        using Stream source = await response.Content.ReadAsStreamAsync(ct);
        using FileStream output = new(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 131072, useAsync: true);
        // OpenOrCreate does not truncate. This recheck catches changes to the file since its
        // length was read above.
        if (output.Length != have) throw new IOException("Zwischenstand wurde parallel verändert.");
        output.Position = have; var buffer = new byte[131072]; long written = have; long last = Environment.TickCount64;
        try
        {
            int count;
            while ((count = await source.ReadAsync(buffer, ct)) > 0)
            {
                // Never writes beyond the expected size.
                if (written + count > size) throw new IOException("Unerwartete Dateigröße.");
                await output.WriteAsync(buffer.AsMemory(0, count), ct);
                written += count;
                // Progress is reported at most every 250 ms, in megabytes.
                if (Environment.TickCount64 - last > 250) { last = Environment.TickCount64; progress?.Invoke($"{written / 1_048_576.0:0.0} / {size / 1_048_576.0:0.0} MB"); }
            }
            // A short stream keeps the bytes it wrote, flushed to disk in finally, so the next
            // call resumes from there.
            if (written != size) throw new IOException("Verbindung unterbrochen. Erneut herunterladen setzt diesen Stand fort.");
        }
        finally { await output.FlushAsync(CancellationToken.None); output.Flush(true); }
    }
}
