using Sentry;

namespace SysaVan.Booth.Services.Logging;

/// <summary>
/// Stamps tags onto outbound Sentry events from the live app state, read
/// through <see cref="Source"/>. The class itself resolves no services.
/// </summary>
internal static class SentryScopeTags
{
    /// <summary>
    /// Null by default &mdash; apply is a no-op until it is wired. Resolved per
    /// event, never stored as state.
    /// </summary>
    internal static Func<IEnumerable<KeyValuePair<string, string>>?>? Source { get; set; }

    /// <summary>
    /// Called from SentryPrivacy.BeforeSend before the event is scrubbed.
    /// </summary>
    public static void Apply(SentryEvent sentryEvent)
    {
        Apply(sentryEvent, Source);
    }

    internal static void Apply(
        SentryEvent sentryEvent,
        Func<IEnumerable<KeyValuePair<string, string>>?>? source)
    {
        if (source is null)
        {
            return;
        }

        try
        {
            // Pairs with a null or empty value are skipped, so a blank entry never overwrites an
            // existing tag.
            foreach (var pair in source())
            {
                if (!string.IsNullOrEmpty(pair.Value))
                {
                    // Tags set here go through the event's normal tag scrub, because Apply runs
                    // before ScrubEvent.
                    sentryEvent.SetTag(pair.Key, pair.Value);
                }
            }
        }
        catch (Exception)
        {
            // A missing tag is safe; the event still proceeds to scrubbing.
        }
    }
}
