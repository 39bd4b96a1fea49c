using System.Globalization;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace SysaVan.Booth.Services.Logging;

/// <summary>
/// <see cref="ITextFormatter"/> decorator that runs every rendered log line through
/// <see cref="LogScrubber.ScrubString"/>, so guest PII (phones, email addresses) never
/// reaches any sink built on this formatter. Wraps any <see cref="ITextFormatter"/>.
/// </summary>
internal sealed class ScrubbingTextFormatter : ITextFormatter
{
    /// <summary>
    /// Booth log line layout — &lt;timestamp&gt; [&lt;level&gt;] &lt;message line&gt; plus exception
    /// detail.
    /// </summary>
    internal const string DefaultOutputTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}";

    private readonly ITextFormatter _inner;

    /// <summary>
    /// Decorator: whatever the inner formatter renders is scrubbed, whatever layout it uses.
    /// </summary>
    public ScrubbingTextFormatter(ITextFormatter inner)
    {
        ArgumentNullException.ThrowIfNull(inner);
        _inner = inner;
    }

    /// <summary>
    /// Factory around a MessageTemplateTextFormatter with the default output template.
    /// </summary>
    public static ScrubbingTextFormatter Default() =>
        new(new MessageTemplateTextFormatter(DefaultOutputTemplate, CultureInfo.InvariantCulture));

    public void Format(Serilog.Events.LogEvent logEvent, TextWriter output)
    {
        // The whole event, exception text included, is rendered into a buffer first so patterns
        // that span a line can match before anything reaches the sink.
        using var buffer = new StringWriter(CultureInfo.InvariantCulture);
        _inner.Format(logEvent, buffer);
        // On a regex timeout the sink gets only the timeout marker for this event.
        output.Write(LogScrubber.ScrubString(buffer.ToString()));
    }
}
