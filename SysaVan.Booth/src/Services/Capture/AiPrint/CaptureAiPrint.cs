namespace SysaVan.Booth.Services.Capture.AiPrint;

/// <summary>
/// The media key that marks a print record as the sheet rendered from an AI video,
/// and how such a key is recognised.
/// </summary>
public static class CaptureAiPrint
{
    public const string KeyPrefix = "aiprint:";

    public const string SheetFileName = "ai-print.jpg";

    public const string JobName = "AI print";

    public static string Key(string sessionId)
    {
        // Rejects null or empty ids so every key carries a session after the prefix.
        ArgumentException.ThrowIfNullOrEmpty(sessionId);
        return KeyPrefix + sessionId;
    }

    /// <summary>
    /// Ordinal and case-sensitive, so "AIPRINT:x" is not recognised.
    /// </summary>
    public static bool IsKey(string? localMediaKey) =>
        localMediaKey is not null && localMediaKey.StartsWith(KeyPrefix, StringComparison.Ordinal);

    /// <summary>
    /// The session a key names, or null when <paramref name="localMediaKey"/> is not one of ours.
    /// </summary>
    public static string? SessionOf(string? localMediaKey) =>
        IsKey(localMediaKey) && localMediaKey!.Length > KeyPrefix.Length
            ? localMediaKey[KeyPrefix.Length..]
            : null;
}
