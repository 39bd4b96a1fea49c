using Sentry;

namespace SysaVan.Booth.Services.Logging;

/// <summary>
/// Sentry privacy contract &mdash; the transmit gate.
///
/// BeforeSend and BeforeBreadcrumb run on every event before it transmits. Each
/// handler wraps its work in a try/catch that returns null (drop the event)
/// rather than rethrowing. The worst case is "an event is dropped and goes
/// unreported", never "unscrubbed data goes out". Fail-closed, never fail-open.
/// </summary>
internal static class SentryPrivacy
{
    /// <summary>
    /// Throttle applied to outbound events so an exception flood is capped.
    /// Settable so tests can substitute their own instance.
    /// </summary>
    internal static SentryEventThrottle Throttle { get; set; } = new(TimeProvider.System, SentryEventThrottle.DefaultMaxPerWindow, null);

    /// <summary>
    /// Scrubs an outbound Sentry event.
    /// SentryExceptions is a readonly list but its Values are mutable, so
    /// exception text is scrubbed via value mutation; Extra and Tags use their
    /// supported Set* methods. Returns the event itself (never a copy).
    /// </summary>
    public static SentryEvent? BeforeSend(SentryEvent sentryEvent, SentryHint hint)
    {
        // A throw anywhere in here, including from the throttle or tag stamping, drops the event
        // instead of letting it leave unscrubbed.
        try
        {
            // The throttle runs first so a flood of events is rejected before any tagging or
            // scrubbing work is spent on it.
            if (!Throttle.Allow(sentryEvent))
            {
                return null;
            }

            // Tags are stamped before scrubbing so values coming from the tag source also pass
            // through the tag scrub below.
            SentryScopeTags.Apply(sentryEvent);
            return ScrubEvent(sentryEvent);
        }
        catch (Exception)
        {
            // Fail-closed: an exception drops the event, never propagates.
            return null;
        }
    }

    /// <summary>
    /// Scrubs breadcrumbs. Breadcrumb Message has a private setter, so scrubbed
    /// values flow into a NEW breadcrumb that preserves Type, Category, Level
    /// and the remaining Data.
    /// </summary>
    public static Breadcrumb? BeforeBreadcrumb(Breadcrumb breadcrumb, SentryHint hint)
    {
        try
        {
            return ScrubBreadcrumb(breadcrumb);
        }
        catch (Exception)
        {
            // Fail-closed: drop the crumb rather than propagate.
            return null;
        }
    }

    /// <summary>
    /// Internal entry point so tests can drive the pipeline without touching
    /// the SDK. Mutates and returns the given event.
    /// </summary>
    internal static SentryEvent ScrubEvent(SentryEvent sentryEvent)
    {
        ArgumentNullException.ThrowIfNull(sentryEvent);

        // Message carries the templated log text (e.g. "... from {Session}")
        // and its resolved arguments.
        SentryMessage? message = sentryEvent.Message;
        if (message is not null)
        {
            // Both the template and the formatted text are scrubbed, since either can carry the
            // resolved argument values.
            message.Message = Scrub(message.Message);
            message.Formatted = Scrub(message.Formatted);

            if (message.Params is { } parameters)
            {
                // A parameter whose scrub yields null is kept as it was; only null parameters
                // produce null here.
                message.Params = parameters
                    .Select(p => ScrubObject(p) ?? p)
                    .ToList();
            }
        }

        // SentryExceptions is readonly; the exception Values are mutable so we
        // scrub in place (Value is also the grouping fingerprint input).
        if (sentryEvent.SentryExceptions is { } exceptions)
        {
            foreach (var exception in exceptions)
            {
                exception.Value = Scrub(exception.Value);
            }
        }

        // The Extra and Tags loops walk a ToList snapshot because SetExtra and SetTag write into
        // the collections being read.
        foreach (var pair in sentryEvent.Extra.ToList())
        {
            var scrubbed = ScrubObject(pair.Value);
            // Only changed values are written back, so untouched entries keep their original
            // objects.
            if (!ReferenceEquals(scrubbed, pair.Value))
            {
                sentryEvent.SetExtra(pair.Key, scrubbed);
            }
        }

        foreach (var tag in sentryEvent.Tags.ToList())
        {
            var scrubbedValue = LogScrubber.ScrubString(tag.Value);
            if (!ReferenceEquals(scrubbedValue, tag.Value))
            {
                sentryEvent.SetTag(tag.Key, scrubbedValue);
            }
        }

        // Logger / TransactionName / Request: scrub any path- or PII-shaped text.
        sentryEvent.Logger = Scrub(sentryEvent.Logger);
        sentryEvent.TransactionName = Scrub(sentryEvent.TransactionName);

        // Request is written to without a null check, so any exception here drops the event
        // through the catch in BeforeSend.
        var request = sentryEvent.Request;
        request.Url = Scrub(request.Url);
        request.QueryString = Scrub(request.QueryString);
        request.Cookies = Scrub(request.Cookies);
        if (request.Data is string requestBody)
        {
            // Request.Data is object and the SDK serializes it; only a string
            // body is scrubbed, and no Data is synthesized when none was set.
            request.Data = LogScrubber.ScrubString(requestBody);
        }

        // Header values are written back unconditionally; the snapshot keeps the indexer writes
        // from disturbing the enumeration.
        foreach (var header in request.Headers.ToList())
        {
            request.Headers[header.Key] = LogScrubber.ScrubString(header.Value);
        }

        // Replace User with a fresh SentryUser that keeps only the Id.
        sentryEvent.User = new SentryUser { Id = sentryEvent.User.Id };

        return sentryEvent;
    }

    /// <summary>
    /// Internal breadcrumb pipeline. Breadcrumb.Message has a private setter,
    /// so a scrubbed message requires a NEW breadcrumb that preserves Type,
    /// Category, Level and the remaining Data. Returns the SAME instance when
    /// nothing needed scrubbing (identity preserved), so an all-clean breadcrumb
    /// set stays observably unchanged.
    /// </summary>
    internal static Breadcrumb ScrubBreadcrumb(Breadcrumb breadcrumb)
    {
        ArgumentNullException.ThrowIfNull(breadcrumb);

        // A null message stays null here; it becomes an empty string only if a new breadcrumb has
        // to be built.
        var scrubbedMessage = Scrub(breadcrumb.Message);

        // Data is IReadOnlyDictionary<string, string>; rebuild it scrubbed.
        Dictionary<string, string>? scrubbedData = null;
        var anyDataChanged = false;
        if (breadcrumb.Data is { } data)
        {
            // Ordinal comparison keeps keys exactly as they were, so keys differing only in case
            // are never merged.
            scrubbedData = new Dictionary<string, string>(data.Count, StringComparer.Ordinal);
            foreach (var pair in data)
            {
                var value = LogScrubber.ScrubString(pair.Value);
                anyDataChanged |= !ReferenceEquals(value, pair.Value);
                scrubbedData[pair.Key] = value;
            }
        }

        // Change is detected by reference, which relies on ScrubString returning its input
        // instance when nothing matched.
        if (!anyDataChanged && ReferenceEquals(scrubbedMessage, breadcrumb.Message))
        {
            return breadcrumb;
        }

        // A null Type becomes "default" and a null Message an empty string, because the rebuilt
        // crumb takes non-null values for both.
        return new Breadcrumb(
            scrubbedMessage ?? string.Empty,
            breadcrumb.Type ?? "default",
            scrubbedData,
            breadcrumb.Category,
            breadcrumb.Level);
    }

    private static string? Scrub(string? value)
    {
        return value is null ? null : LogScrubber.ScrubString(value);
    }

    private static object? ScrubObject(object? value)
    {
        // Primitive, date, Guid and enum values pass through untouched, while any other object is
        // flattened to its scrubbed ToString text.
        return value switch
        {
            null => null,
            string s => LogScrubber.ScrubString(s),
            bool or byte or sbyte or short or ushort or int or uint or long or ulong
                or float or double or decimal or DateTime or DateTimeOffset
                or TimeSpan or Guid or Enum => value,
            _ => LogScrubber.ScrubString(value.ToString() ?? string.Empty),
        };
    }
}
