/*
 * Immutable records for a shared file entry, a found PC's address, a remote catalog entry and the
 * folder manifest with its files and the folder share that holds it.
 */
namespace DirektDrop;
public sealed record SharedFile(string Id, string Name, long Size, long Modified, string Path);
public sealed record FoundPc(string Host, int Port, string Id, string Name){ public override string ToString()=>$"{Name} · {Host}";}
public sealed record RemoteItem(string Id, string Name, long Size, bool Folder, int Count, string Revision){ public override string ToString()=>Folder?$"[Ordner] {Name} · {Count} Dateien · {MainForm.SizeText(Size)}":$"{Name} · {MainForm.SizeText(Size)}";}
public sealed record FolderFile(string Id, string Path, long Size, long Modified);
public sealed record FolderManifest(string Name, string[] Directories, FolderFile[] Files);
public sealed record FolderShare(string Id, string Root, FolderManifest Manifest);
