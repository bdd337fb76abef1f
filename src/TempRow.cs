/*
 * Immutable record pairing a path with a byte count and its modified and created times.
 */
namespace LorsaDex;

public sealed record TempRow(string Path, long Bytes, DateTime Modified, DateTime Created);
