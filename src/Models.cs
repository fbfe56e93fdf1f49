/*
 * Immutable records for a shared file entry and a found PC's address.
 */
namespace DirektDrop;
public sealed record SharedFile(string Id, string Name, long Size, long Modified, string Path);
public sealed record FoundPc(string Host, int Port, string Id, string Name){ public override string ToString()=>$"{Name} · {Host}";}
