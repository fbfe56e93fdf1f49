/*
 * Stores notes as versioned JSON on disk and merges them with notes from other devices. Save,
 * SetDeleted and Sync each run under gate, change a copied dictionary and pass it to Commit, which
 * writes the file before swapping the copy in. Content and deletion each carry their own clock and
 * device, and Merge settles each pair separately. Concurrent content edits survive as conflict
 * copies. Changed is raised only after the lock is released.
 */
global using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Encodings.Web;

namespace DirektDrop;

public sealed class NotesStore
{
    /// <summary>
    /// Read-only properties are skipped on write, and relaxed escaping leaves non-ASCII text such
    /// as umlauts unescaped.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        IgnoreReadOnlyProperties = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    public string Device { get; }
    public event Action? Changed;
    public const int MaxTextBytes = 8 * 1024 * 1024;
    public const int MaxTotalBytes = 48 * 1024 * 1024;
    private readonly string path;
    private readonly object gate = new();
    private Dictionary<string, Note> notes = [];

    private sealed record NotesDisk(int Version, Note[] Notes);

    public NotesStore(string directory)
    {
        Directory.CreateDirectory(directory);
        path = Path.Combine(directory, "notes.json");
        var deviceFile = Path.Combine(directory, "notes-device.txt");
        // Guid "N" format gives 32 lowercase hex digits, which is exactly what HexId accepts.
        if (!File.Exists(deviceFile)) File.WriteAllText(deviceFile, Guid.NewGuid().ToString("N"));
        Device = File.ReadAllText(deviceFile).Trim();
        if (!HexId(Device)) throw new InvalidDataException("Notiz-Gerätekennung beschädigt.");
        if (!File.Exists(path)) return;
        // Errors are rethrown instead of starting empty, because a later Commit would otherwise
        // replace the unreadable file.
        try { notes = Decode(File.ReadAllText(path)); }
        catch (Exception e) when (e is IOException or JsonException or InvalidDataException)
        {
            throw new InvalidDataException("Notizen konnten nicht geladen werden. notes.json und notes.json.bak bleiben unverändert; bitte nicht neu anlegen.", e);
        }
    }

    public Note[] All()
    {
        lock (gate) return notes.Values.OrderBy(n => n.Title, StringComparer.CurrentCultureIgnoreCase).Select(n => n.Copy()).ToArray();
    }

    /// <summary>
    /// Exactly 32 characters of 0-9 or lowercase a-f; uppercase hex and null fail.
    /// </summary>
    public static bool HexId(string? s) => s is { Length: 32 } && s.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Keeps the highest clock per device from clock@device stamps, sorted ordinally; for example,
    /// 3@A, 7@A and 2@B become 2@B and 7@A.
    /// </summary>
    private static List<string> Compact(IEnumerable<string> stamps) => stamps
        .GroupBy(s => s[(s.IndexOf('@') + 1)..], StringComparer.Ordinal)
        .Select(g => g.OrderByDescending(s => long.Parse(s[..s.IndexOf('@')], System.Globalization.CultureInfo.InvariantCulture)).First())
        .Order(StringComparer.Ordinal).ToList();

    /// <summary>
    /// True when n already contains other's revision: either a same-device revision at an equal or
    /// later clock, or an ancestor from other's device at a clock of at least other.Clock.
    /// </summary>
    private static bool Knows(Note n, Note other) => n.Device == other.Device && n.Clock >= other.Clock ||
        n.Ancestors.Any(s => s.EndsWith("@" + other.Device, StringComparison.Ordinal) &&
            long.Parse(s[..s.IndexOf('@')], System.Globalization.CultureInfo.InvariantCulture) >= other.Clock);

    /// <summary>
    /// Used on load, on save, and for every incoming and merged note; ancestors must look like
    /// digits@32-hex, with 1 to 16 digits so the clock fits a long, at most 60 characters and
    /// 50,000 entries.
    /// </summary>
    private static void Validate(Note? n)
    {
        if (n == null || !HexId(n.Id) || !HexId(n.Device) || !HexId(n.DeleteDevice) || n.Clock < 1 || n.DeleteClock < 1 ||
            n.Clock > 9000000000000000L || n.DeleteClock > 9000000000000000L || n.Title == null || n.Title.Length > 200 ||
            n.Text == null || Encoding.UTF8.GetByteCount(n.Text) > MaxTextBytes || n.Ancestors == null || n.Ancestors.Count > 50_000 ||
            n.Ancestors.Any(a => a == null || a.Length > 60 || !Regex.IsMatch(a, "^[0-9]{1,16}@[a-f0-9]{32}$")))
            throw new InvalidDataException("Ungültige oder zu große Notiz (maximal 8 MiB Text je Notiz).");
    }
    private static Dictionary<string, Note> Decode(string json)
    {
        var disk = JsonSerializer.Deserialize<NotesDisk>(json, Json) ?? throw new InvalidDataException("Notizen fehlen.");
        if (disk.Version != 1 || disk.Notes == null) throw new InvalidDataException("Unbekanntes Notizformat.");
        var result = new Dictionary<string, Note>();
        foreach (var n in disk.Notes)
        {
            Validate(n);
            if (!result.TryAdd(n.Id, n)) throw new InvalidDataException("Doppelte Notiz-ID.");
        }
        return result;
    }

    /// <summary>
    /// The caller must hold gate. Limits are checked first, then the temp file is flushed, the old
    /// file is copied to .bak and replaced, and only then is notes swapped, so an exception leaves
    /// memory unchanged.
    /// </summary>
    private void Commit(Dictionary<string, Note> next)
    {
        if (next.Count > 5000) throw new InvalidDataException("Zu viele Notizen.");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new NotesDisk(1, next.Values.ToArray()), Json);
        if (bytes.Length > MaxTotalBytes) throw new InvalidDataException("Notizsammlung zu groß (maximal 48 MiB gespeichert).");
        using (var file = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        { file.Write(bytes); file.Flush(true); }
        if (File.Exists(path))
            File.Copy(path, path + ".bak", true);
        File.Move(path + ".tmp", path, true);
        notes = next;
    }

    /// <summary>
    /// One above the highest content or deletion clock; for an empty store DefaultIfEmpty yields 0,
    /// so the result is 1. It reads committed notes, so repeated calls inside one Save return the
    /// same value.
    /// </summary>
    private long NextClock() => Math.Max(1, notes.Values.Select(n => Math.Max(n.Clock, n.DeleteClock)).DefaultIfEmpty().Max() + 1);

    /// <summary>
    /// A missing basis, or an id no longer stored, creates a new note. A stored stamp that differs
    /// from basis.Stamp sends the edit to a new conflict-copy note and leaves the stored revision
    /// untouched.
    /// </summary>
    public Note Save(Note? basis, string title, string text)
    {
        Note saved;
        lock (gate)
        {
            var next = notes.ToDictionary(x => x.Key, x => x.Value.Copy());
            var current = basis == null ? null : next.GetValueOrDefault(basis.Id);
            var conflict = basis != null && current != null && current.Stamp != basis.Stamp;
            // A new note inherits the current deletion flag, so a conflict copy of a deleted note
            // starts deleted.
            var note = (conflict ? null : current)?.Copy() ?? new Note
            {
                Id = Guid.NewGuid().ToString("N"), DeleteClock = NextClock(), DeleteDevice = Device,
                Deleted = current?.Deleted ?? false
            };
            saved = note;
            if (conflict) title = title.Trim() + " (Konfliktkopie)";
            note.Title = string.IsNullOrWhiteSpace(title) ? "Ohne Titel" : title.Trim()[..Math.Min(title.Trim().Length, 200)];
            note.Text = text;
            // The replaced revision becomes an ancestor before the clock moves on, so Knows
            // elsewhere treats this edit as built on it.
            if (note.Clock > 0) note.Ancestors.Add(note.Stamp);
            note.Ancestors = Compact(note.Ancestors);
            note.Clock = NextClock(); note.Device = Device; Validate(note);
            next[note.Id] = note; Commit(next);
        }
        Changed?.Invoke();
        return saved.Copy();
    }

    /// <summary>
    /// Only the deletion fields change, so Merge resolves deletion apart from content. An unknown
    /// id is ignored and raises no event.
    /// </summary>
    public void SetDeleted(string id, bool deleted)
    {
        lock (gate)
        {
            var next = notes.ToDictionary(x => x.Key, x => x.Value.Copy());
            if (!next.TryGetValue(id, out var n)) return;
            n.Deleted = deleted; n.DeleteClock = NextClock(); n.DeleteDevice = Device; Commit(next);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Ties on clock are broken by an ordinal device comparison, so every device orders the
    /// revisions the same way; (5, "a…") against (5, "b…") gives a negative result.
    /// </summary>
    private static int Compare(long a, string ad, long b, string bd)
    {
        var result = a.CompareTo(b);
        return result == 0 ? string.CompareOrdinal(ad, bd) : result;
    }

    public static Note[] Merge(Note[] local, Note[] remote)
    {
        var merged = local.ToDictionary(n => n.Id, n => n.Copy());
        var conflicts = new List<Note>();
        foreach (var incoming in remote)
        {
            Validate(incoming);
            if (!merged.TryGetValue(incoming.Id, out var current))
                merged[incoming.Id] = incoming.Copy();
            else
            {
                var sameRevision = current.Stamp == incoming.Stamp;
                if (sameRevision && (current.Title != incoming.Title || current.Text != incoming.Text))
                    throw new InvalidDataException("Widersprüchliche Notizrevision.");
                var winner = (Compare(current.Clock, current.Device, incoming.Clock, incoming.Device) >= 0 ? current : incoming).Copy();
                var loser = winner.Stamp == current.Stamp ? incoming : current;
                // Deletion state is picked by its own clock, regardless of which content revision
                // won.
                var delete = Compare(current.DeleteClock, current.DeleteDevice, incoming.DeleteClock, incoming.DeleteDevice) >= 0 ? current : incoming;
                winner.Deleted = delete.Deleted; winner.DeleteClock = delete.DeleteClock; winner.DeleteDevice = delete.DeleteDevice;
                // auch nebenläufige Änderungen bleiben stets abrufbar
                if (!sameRevision && !Knows(current, incoming) && !Knows(incoming, current)
                    && (current.Title != incoming.Title || current.Text != incoming.Text))
                {
                    // The id is hashed from incoming.Id and the loser's stamp, so every device
                    // derives the same copy id and repeated syncs produce one copy.
                    var copy = loser.Copy();
                    copy.Id = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(incoming.Id + "|" + loser.Stamp)))[..32];
                    // 184 characters plus the 16-character suffix stay within Validate's
                    // 200-character title limit.
                    copy.Title = loser.Title[..Math.Min(loser.Title.Length, 184)] + " (Konfliktkopie)";
                    copy.Deleted = delete.Deleted; copy.DeleteClock = delete.DeleteClock; copy.DeleteDevice = delete.DeleteDevice;
                    conflicts.Add(copy);
                }
                // The union of both histories plus the loser's stamp, minus the winner's own
                // stamp, compacted to one stamp per device.
                winner.Ancestors = Compact(current.Ancestors.Concat(incoming.Ancestors).Concat(
                    sameRevision ? [] : [loser.Stamp]).Where(a => a != winner.Stamp));
                Validate(winner); merged[winner.Id] = winner;
            }
        }
        // An id that is already present is kept, so an earlier copy is not replaced.
        foreach (var c in conflicts) if (!merged.ContainsKey(c.Id)) merged[c.Id] = c;
        return merged.Values.ToArray();
    }

    /// <summary>
    /// Writes only when the note count or a signature changed, so a sync that changes nothing
    /// leaves notes.json and .bak alone.
    /// </summary>
    public NotesResponse Sync(NotesRequest request)
    {
        NotesResponse response;
        lock (gate)
        {
            if (request.Version != 1 || request.Known == null || request.Changes == null ||
                request.Known.Count > 5_000 || request.Changes.Length > 5_000) throw new InvalidDataException("Unbekannte Notiz-Synchronisierung.");
            var merged = Merge([.. notes.Values], request.Changes).ToDictionary(n => n.Id);
            if (merged.Count != notes.Count || merged.Any(x => !notes.TryGetValue(x.Key, out var old) || old.Signature != x.Value.Signature))
                Commit(merged);
            // Sends every note's signature, plus copies of the notes whose signature differs from
            // the client's Known entry; ids missing from Known compare against null.
            response = new NotesResponse(1, notes.ToDictionary(x => x.Key, x => x.Value.Signature),
                [.. notes.Values.Where(n => request.Known.GetValueOrDefault(n.Id) != n.Signature).Select(n => n.Copy())]);
        }
        Changed?.Invoke();
        return response;
    }
}
