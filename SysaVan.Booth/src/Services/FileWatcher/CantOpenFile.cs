/*
 * Carries the path and byte size of a file that couldn't be opened.
 */
namespace SysaVan.Booth.Services.FileWatcher;

public sealed record CantOpenFile(string Path, long SizeBytes);
