// Stand-in for Sentry.Serilog's sink (not served here): `WriteTo.Sentry(...)` hands each Serilog
// event on to the Sentry SDK, as a breadcrumb from MinimumBreadcrumbLevel and as an event from
// MinimumEventLevel. The SDK itself is the served Sentry package.
using Sentry;
using Sentry.Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Sentry.Serilog
{
    /// <summary>What the sink hands on to Sentry.</summary>
    public sealed class SentrySerilogOptions
    {
        public LogEventLevel MinimumBreadcrumbLevel { get; set; } = LogEventLevel.Information;
        public LogEventLevel MinimumEventLevel { get; set; } = LogEventLevel.Error;

        /// <summary>Stays false in the booth, which starts the SDK itself; this sink never starts it.</summary>
        public bool InitializeSdk { get; set; }
    }

    /// <summary>Serilog events to Sentry breadcrumbs and events.</summary>
    public sealed class SentrySink(SentrySerilogOptions options) : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            var message = logEvent.RenderMessage();
            if (logEvent.Level >= options.MinimumEventLevel)
            {
                var sentryEvent = new SentryEvent(logEvent.Exception)
                {
                    Message = new SentryMessage { Formatted = message, Message = logEvent.MessageTemplate.Text },
                    Level = ToSentry(logEvent.Level),
                };
                SentrySdk.CaptureEvent(sentryEvent);
            }
            else if (logEvent.Level >= options.MinimumBreadcrumbLevel)
            {
                SentrySdk.AddBreadcrumb(message, "log", level: ToBreadcrumb(logEvent.Level));
            }
        }

        private static SentryLevel ToSentry(LogEventLevel level) => level switch
        {
            LogEventLevel.Fatal => SentryLevel.Fatal,
            LogEventLevel.Error => SentryLevel.Error,
            LogEventLevel.Warning => SentryLevel.Warning,
            LogEventLevel.Information => SentryLevel.Info,
            _ => SentryLevel.Debug,
        };

        private static BreadcrumbLevel ToBreadcrumb(LogEventLevel level) => level switch
        {
            LogEventLevel.Fatal => BreadcrumbLevel.Fatal,
            LogEventLevel.Error => BreadcrumbLevel.Error,
            LogEventLevel.Warning => BreadcrumbLevel.Warning,
            LogEventLevel.Information => BreadcrumbLevel.Info,
            _ => BreadcrumbLevel.Debug,
        };
    }
}

namespace Serilog
{
    public static class SentrySinkExtensions
    {
        public static LoggerConfiguration Sentry(this LoggerSinkConfiguration writeTo, Action<SentrySerilogOptions> configure)
        {
            var options = new SentrySerilogOptions();
            configure(options);
            return writeTo.Sink(new SentrySink(options), options.MinimumBreadcrumbLevel);
        }
    }
}
