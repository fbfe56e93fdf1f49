/*
 * Rules for folder transfers, shared by the server, the client and the download journal: the JSON
 * options manifests and journal entries are written with, the checks a manifest must pass before
 * anything is staged, and the path checks that keep every file inside its root. Manifest paths are
 * relative and use "/" on every system. Build walks a local folder into a manifest.
 */

namespace DirektDrop;

public static class FolderRules
{
    /// <summary>
    /// camelCase on write and case-insensitive on read, so phones and other copies read the same
    /// manifest.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Returns name when it is one safe path segment; empty names, "." and "..", separators and
    /// characters the file system forbids throw.
    /// </summary>
    public static string Name(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." || name.IndexOfAny(['/', '\\']) >= 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidDataException("Ungültiger Name: " + name);
        return name;
    }

    /// <summary>
    /// Refuses a manifest with a bad root name, a path that is rooted, empty or holds "..", a path
    /// listed twice, a file id that is not 32 lowercase hex digits (or repeats), or a negative size.
    /// </summary>
    public static void Validate(FolderManifest manifest)
    {
        if (manifest?.Directories == null || manifest.Files == null) throw new InvalidDataException("Ordnerliste unvollständig.");
        Name(manifest.Name);
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ids = new HashSet<string>();
        foreach (var path in manifest.Directories.Concat(manifest.Files.Select(f => f?.Path!)))
        {
            if (path == null || Path.IsPathRooted(path)) throw new InvalidDataException("Ungültiger Pfad in der Ordnerliste.");
            foreach (var segment in path.Split('/')) Name(segment);
            if (!paths.Add(path)) throw new InvalidDataException("Doppelter Pfad in der Ordnerliste: " + path);
        }
        foreach (var file in manifest.Files)
            if (!NotesStore.HexId(file.Id) || !ids.Add(file.Id) || file.Size < 0) throw new InvalidDataException("Ungültiger Eintrag in der Ordnerliste: " + file.Path);
    }

    /// <summary>
    /// Creates every directory of the manifest under stage, and the parent of every file, so empty
    /// folders exist before any byte arrives.
    /// </summary>
    public static void Prepare(string stage, FolderManifest manifest)
    {
        foreach (var directory in manifest.Directories) Directory.CreateDirectory(Inside(stage, directory));
        foreach (var file in manifest.Files) Directory.CreateDirectory(Path.GetDirectoryName(Inside(stage, file.Path))!);
    }

    /// <summary>
    /// The full path of a "/"-separated relative path below root; a path that leaves root throws.
    /// </summary>
    public static string Inside(string root, string relative)
    {
        string baseDir = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(baseDir, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(baseDir, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidDataException("Pfad außerhalb des Zielordners: " + relative);
        return full;
    }

    /// <summary>
    /// Throws when path, or a folder between it and root, is a symbolic link or another reparse
    /// point. Root itself is not checked.
    /// </summary>
    public static void NoLinks(string root, string? path)
    {
        string top = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        for (string? current = path == null ? null : Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
             current != null && current.Length > top.Length; current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Verknüpfungen werden nicht übertragen: " + current);
        }
    }

    /// <summary>
    /// Lists every sub-folder and file of folder, empty ones included, with a fresh id per file,
    /// its relative path, size and last write time (UTC ticks). A link inside refuses the folder.
    /// </summary>
    public static FolderManifest Build(string folder)
    {
        string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        var directories = new List<string>();
        var files = new List<FolderFile>();
        foreach (var entry in new DirectoryInfo(root).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
        {
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Verknüpfungen werden nicht übertragen: " + entry.FullName);
            string relative = entry.FullName.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
            if (entry is FileInfo file) files.Add(new(Guid.NewGuid().ToString("N"), relative, file.Length, file.LastWriteTimeUtc.Ticks));
            else directories.Add(relative);
        }
        var manifest = new FolderManifest(Path.GetFileName(root), [.. directories], [.. files]);
        Validate(manifest);
        return manifest;
    }
}
