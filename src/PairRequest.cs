/*
 * Immutable record whose equality compares Nonce and Name by value.
 */
namespace DirektDrop;

public sealed record PairRequest(string Nonce, string Name);
