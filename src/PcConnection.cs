/*
 * Immutable record holding a paired PC's address, identifier, fingerprint and key.
 */
namespace DirektDrop;
public sealed record PcConnection(string Host, int Port, string Id, string Fingerprint, string Key);
