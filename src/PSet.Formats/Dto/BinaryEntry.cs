namespace PSet.Formats.Dto;

/// <summary>
/// .pset コンテナ内のバイナリエントリ（<c>layers/</c>・<c>references/</c> 配下。DOC-03 3.6）。
/// Path is the entry name inside the container, and Data is written as it is.
/// </summary>
public sealed record BinaryEntry(string Path, byte[] Data);
