using SysaVan.Booth.Services.LocalServer;

namespace SysaVan.Booth;

/// <summary>
/// The user-facing wording for a startup failure. The operator sees this,
/// nothing else — the exception and its stack go to the log and to telemetry.
/// </summary>
internal static class StartupFailureMessage
{
    /// <summary>An exception type name means nothing to the user, so the fallback is human.</summary>
    public const string Generic = "SysaVan couldn't start. Restart this PC, then open SysaVan again.";

    /// <summary>
    /// A busy port is the one startup failure the booth can name, because
    /// <see cref="LocalServerPortsBusyException"/> carries the port range it needs.
    /// </summary>
    public static string For(Exception exception)
    {
        // The busy-port failure may arrive wrapped in other exceptions.
        for (Exception? e = exception; e is not null; e = e.InnerException)
        {
            // Only the first busy-port exception in the chain is reported; an outer one wins over
            // an inner one.
            if (e is LocalServerPortsBusyException busy)
            {
                return "SysaVan couldn't start: another program is using the network ports it needs "
                     + $"({busy.FirstPort}–{busy.LastPort}). Restart this PC, then open SysaVan again.";
            }
        }

        // Any other failure, including an empty chain of inner exceptions, gets the generic
        // wording.
        return Generic;
    }

}
