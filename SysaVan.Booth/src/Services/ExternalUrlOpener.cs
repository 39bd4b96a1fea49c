using System.Diagnostics;

namespace SysaVan.Booth.Services;

/// <summary>
/// Opens a URL in the operator's default browser via the Shell's
/// "open this URL" verb (<c>ProcessStartInfo.UseShellExecute = true</c>).
/// That makes Windows consult the registered handler for the URL's scheme
/// -- typically <c>http</c> / <c>https</c> -- and launch the user's
/// configured browser without the Booth needing to know which one.
/// </summary>
/// <remarks>
/// <para><b>Scheme allow-list:</b> only
/// <c>http</c> / <c>https</c> and the
/// <c>ms-settings:</c> URI scheme (Windows Settings deep links)
/// are accepted. Any other scheme —
/// notably <c>file:</c>, which would launch an Explorer / exe handler — is
/// rejected.</para>
/// <para>Every accepted URL is re-serialised via
/// <see cref="Uri.AbsoluteUri"/> before it reaches
/// <see cref="ProcessStartInfo.FileName"/>, so quotes / spaces / argument
/// separators in the caller-supplied string are percent-encoded and cannot
/// smuggle a second argument through the Shell handler.</para>
/// </remarks>
public sealed class ExternalUrlOpener : IExternalUrlOpener
{
    /// <summary>URI scheme for the Windows Settings app.</summary>
    internal const string WindowsSettingsScheme = "ms-settings";

    public void Open(string url)
    {
        // Blank, relative, unparseable or disallowed URLs are silently ignored; nothing is thrown
        // to the caller.
        if (string.IsNullOrWhiteSpace(url)) return;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) || !IsAllowed(parsed)) return;

        Process.Start(new ProcessStartInfo
        {
            // Pass the canonical, fully-encoded URI — never the raw caller
            // string — so no embedded quotes / spaces survive into FileName.
            FileName = parsed.AbsoluteUri,
            UseShellExecute = true,
        });
    }

    /// <summary>
    /// Scheme allow-list: <c>http</c> / <c>https</c> and <c>ms-settings</c>
    /// only. Everything else (notably <c>file:</c>) is rejected before it can
    /// reach the Shell handler.
    /// </summary>
    internal static bool IsAllowed(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        return uri.Scheme == Uri.UriSchemeHttp
            || uri.Scheme == Uri.UriSchemeHttps
            || string.Equals(uri.Scheme, WindowsSettingsScheme, StringComparison.OrdinalIgnoreCase);
    }
}
