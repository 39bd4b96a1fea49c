namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>The field tokens a text element may carry; the booth fills them in when it draws.</summary>
public static class StudioFields
{
    public static readonly IReadOnlyList<string> Tokens = ["{event_name}", "{date}", "{time}"];

    public static bool IsFieldText(string? text) =>
        text is not null && Tokens.Any(token => text.Contains(token, StringComparison.Ordinal));
}
