using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using SysaVan.Booth.Services.Imaging;
using SysaVan.Booth.Services.Media;
using SysaVan.Booth.Services.Print;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.Services.LocalServer;

/// <summary>The local server's JSON: web defaults (camelCase names, case-insensitive reads).</summary>
public static class LocalServerJsonOptions
{
    public static JsonSerializerOptions Default { get; } = new(JsonSerializerDefaults.Web);
}

/// <summary>The guests' media hub at <c>/hubs/media</c>. Clients only listen: the server pushes MediaAdded, MediaRemoved, WatchFolderChanged and EventUpdated.</summary>
public sealed class MediaHub : Hub
{
}

/// <summary>The media and session services the local server needs, as one constructor argument.</summary>
public sealed record MediaServerDeps(
    IMediaFeedSignal Feed,
    IThumbnailGenerator ThumbnailGenerator,
    IAppPaths Paths,
    IStationSessionStore SessionStore,
    EventRefreshSignal? EventRefresh = null,
    IRemovedMediaRepository? Removed = null,
    ITrialWatermarkState? TrialWatermark = null,
    ITrialStampService? TrialStamps = null);

/// <summary>The print services the local server's print and status routes need.</summary>
public sealed record PrintServerDeps(
    IPrintQueueRepository PrintQueue,
    IPrinterConfigRepository PrinterConfigs,
    IPrintWorkerWaker PrintWaker,
    ISpoolerGateway Spooler,
    IEventPrintBudget Budget);

/// <summary>Every port of the local server's range is taken; the booth goes on cloud-only.</summary>
public sealed class LocalServerPortsBusyException(string message, int firstPort, int lastPort) : Exception(message)
{
    public int FirstPort { get; } = firstPort;

    public int LastPort { get; } = lastPort;
}

/// <summary>The running event's data can't be read yet; <c>/api/event</c> answers 503.</summary>
public sealed class BootstrapUnavailableException(string message) : Exception(message);
