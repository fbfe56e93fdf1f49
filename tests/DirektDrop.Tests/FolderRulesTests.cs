/*
 * Exercises the static FolderRules checks that guard shared folders: Validate on a whole manifest,
 * Name and Inside on single path parts, NoLinks on symbolic links, and Build then Prepare as a
 * round trip from a real folder to a manifest and back to an empty directory tree. Each test makes
 * its own temporary folder through Helpers.NewFolder, so no state is shared between tests.
 */
using System.Diagnostics;
using static DirektDrop.FolderRules;

namespace DirektDrop.Tests;

public class FolderRulesTests
{
    /// <summary>
    /// Every refusal case below is derived from Good with `with`, so each changes exactly one
    /// thing. Good itself has nested directories, 32-character ids and a zero-byte file, all of
    /// which Validate must accept.
    /// </summary>
    static readonly FolderManifest Good = new("Ordner", ["Unterordner", "Unterordner/Leer"],
        [new FolderFile(new string('a', 32), "Unterordner/daten.bin", 900_000, 0), new FolderFile(new string('b', 32), "leer.txt", 0, 0)]);

    [Fact]
    public void ValidateAcceptsAWellFormedManifestAndRefusesUnsafeOnes()
    {
        Validate(Good);
        // Each line breaks one rule in turn: a parent step in a file path, an absolute directory,
        // a repeated directory, a short uppercase id, a negative size, and a manifest name of
        // "..".
        Assert.Throws<InvalidDataException>(() => Validate(Good with { Files = [Good.Files[0] with { Path = "../draussen.bin" }] }));
        Assert.Throws<InvalidDataException>(() => Validate(Good with { Directories = ["/etc"] }));
        Assert.Throws<InvalidDataException>(() => Validate(Good with { Directories = ["Unterordner", "Unterordner"] }));
        Assert.Throws<InvalidDataException>(() => Validate(Good with { Files = [Good.Files[0] with { Id = "ABC" }] }));
        Assert.Throws<InvalidDataException>(() => Validate(Good with { Files = [Good.Files[0] with { Size = -1 }] }));
        Assert.Throws<InvalidDataException>(() => Validate(Good with { Name = ".." }));
    }

    [Fact]
    public void NameAndInsideKeepPathsInsideTheirRoot()
    {
        Assert.Equal("Fotos", Name("Fotos"));
        // Name takes only a single path part, so a parent reference, either kind of slash, and
        // empty text all throw.
        Assert.ThrowsAny<Exception>(() => Name(".."));
        Assert.ThrowsAny<Exception>(() => Name("a/b"));
        Assert.ThrowsAny<Exception>(() => Name("a\\b"));
        Assert.ThrowsAny<Exception>(() => Name(""));
        string root = Helpers.NewFolder();
        Assert.Equal(Path.Combine(root, "a", "b.txt"), Inside(root, "a/b.txt"));
        // Inside must refuse a path that climbs out after first descending, and one that leads
        // into a sibling whose name merely starts with the root's name, such as root
        // "DirektDrop-test-x" beside "DirektDrop-test-x-neben".
        Assert.ThrowsAny<Exception>(() => Inside(root, "a/../../b.txt"));
        Assert.ThrowsAny<Exception>(() => Inside(root, "../" + Path.GetFileName(root) + "-neben/b.txt"));
    }

    [Fact]
    public void LinksAreRefusedInStagesAndSharedFolders()
    {
        string root = Helpers.NewFolder();
        Directory.CreateDirectory(Path.Combine(root, "echt"));
        // Creates a symbolic link to /tmp with the ln tool, so this test needs a system with ln on
        // its path.
        Process.Start("ln", $"-s /tmp \"{Path.Combine(root, "link")}\"")!.WaitForExit();
        // A path under a real directory passes even though datei.txt was never created.
        NoLinks(root, Path.Combine(root, "echt", "datei.txt"));
        // NoLinks refuses the link itself, any path that runs through it, and Build refuses the
        // whole root because the root holds the link.
        Assert.Throws<IOException>(() => NoLinks(root, Path.Combine(root, "link")));
        Assert.Throws<IOException>(() => NoLinks(root, Path.Combine(root, "link", "datei.txt")));
        Assert.Throws<IOException>(() => Build(root));
    }

    [Fact]
    public void BuildKeepsEmptyFoldersAndEmptyFilesAndPrepareRecreatesThem()
    {
        string root = Helpers.NewFolder(), share = Path.Combine(root, "Paket");
        Directory.CreateDirectory(Path.Combine(share, "Unterordner", "Leer"));
        File.WriteAllText(Path.Combine(share, "Unterordner", "a.txt"), "hallo");
        File.WriteAllBytes(Path.Combine(share, "leer.bin"), []);
        var manifest = Build(share);
        Assert.Equal("Paket", manifest.Name);
        // Directories are sorted ordinally before comparing, so the check does not depend on
        // enumeration order; the empty Leer folder must still be listed.
        Assert.Equal(["Unterordner", "Unterordner/Leer"], manifest.Directories.OrderBy(d => d, StringComparer.Ordinal));
        // "hallo" is 5 bytes, so sorting by size descending puts it before the 0-byte leer.bin;
        // paths use forward slashes.
        Assert.Equal([("Unterordner/a.txt", 5L), ("leer.bin", 0L)], manifest.Files.Select(f => (f.Path, f.Size)).OrderByDescending(f => f.Size));
        string stage = Path.Combine(root, "stage");
        // The stage folder does not exist yet; Prepare must create it together with the empty Leer
        // folder from the manifest.
        Prepare(stage, manifest);
        Assert.True(Directory.Exists(Path.Combine(stage, "Unterordner", "Leer")));
    }
}
