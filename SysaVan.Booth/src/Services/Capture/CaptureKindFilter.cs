namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// Which upload rows count, by capture kind: rows without a kind (files dropped in the watch
/// folder), the listed kinds, and the AI kind only where its session turned the AI style off.
/// </summary>
public sealed class CaptureKindFilter
{
    /// <summary>Rows with no kind and rows of every kind.</summary>
    public static readonly CaptureKindFilter Both = new(noKind: true, CaptureKinds.All);

    /// <summary>Only rows no capture wrote.</summary>
    public static readonly CaptureKindFilter NoKindOnly = new(noKind: true, new HashSet<string>());

    private readonly bool _noKind;
    private readonly IReadOnlySet<string> _kinds;
    private readonly string? _whenAiOff;

    public CaptureKindFilter(bool noKind, IReadOnlySet<string> kinds, string? whenAiOff = null)
    {
        _noKind = noKind;
        _kinds = kinds;
        _whenAiOff = whenAiOff;
    }

    public bool Allows(string? kind, string? aiStyle) => string.IsNullOrEmpty(kind)
        ? _noKind
        : _kinds.Contains(kind)
          || (string.Equals(kind, _whenAiOff, StringComparison.Ordinal) && string.Equals(aiStyle, "off", StringComparison.Ordinal));
}
