using Microsoft.AspNetCore.Http;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Connectivity;
using SysaVan.Booth.Services.OfflineStation;
using SysaVan.Booth.Services.Print;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.Services.LocalServer.Endpoints;

/// <summary>
/// Status snapshot for guest phones; every branch returns a StatusResponse, and an offline station
/// never reads the event session, manifest or queues.
/// </summary>
internal static class StatusEndpoint
{
    /// <summary>
    /// Capability strings go over the wire as-is and phones compare them with Contains, so renaming
    /// one changes what guests see.
    /// </summary>
    internal const string ShareQrCapability = "share-qr";
    internal const string PrintCapability = "print";
    internal const string ShareSmsCapability = "share-sms";
    internal const string ShareEmailCapability = "share-email";
    internal const string ShareAirdropCapability = "share-airdrop";
    internal const string ShareCapsV2Capability = "share-caps-v2";

    // Advertised only when the event's branding enables guest editing.
    internal const string GuestEditCapability = "guest-edit";

    /// <summary>
    /// trialWatermark is optional; when it is null the watch-folder version is passed through
    /// without a trial or clean suffix.
    /// </summary>
    public static async Task<IResult> HandleAsync(
        IEventSessionService session,
        IUploadQueueRepository uploadRepo,
        IShareQueueRepository shareRepo,
        IConnectivityProvider connectivity,
        IBoothModeStore modeStore,
        ISyncManifestStore manifestStore,
        IInstallIdProvider installIdProvider,
        IPrintQueueRepository printRepo,
        IPrinterConfigRepository printerConfigs,
        ISettingsStore settingsStore,
        CancellationToken ct,
        ITrialWatermarkState? trialWatermark = null)
    {
        // BoothId is needed in both modes so the chrome's Device ID row
        // works on offline booths too.
        var boothId = await installIdProvider.GetOrCreateAsync(ct).ConfigureAwait(false);

        // The mode is read once, so a mode switch during this request cannot mix offline and event
        // fields in one response.
        var currentMode = modeStore.Current;
        if (currentMode == BoothMode.OfflineStation)
        {
            // Offline station: no event session, counts always zero. Mode
            // tells the chrome which gear items / shortcuts to enable.
            var offline = new StatusResponse(
                Mode: "offline_station",
                Online: false,
                EventId: null,
                QueuedShares: 0,
                QueuedUploads: 0,
                Capabilities: _emptyCapabilities,
                WatchFolderVersion: null,
                BoothId: boothId,
                RunSessionId: session.CurrentRunSessionId,
                QueuedPrints: 0,
                PrintClasses: _emptyCapabilities,
                MaxPrintsPerGuest: null);
            return Results.Json(offline, LocalServerJsonOptions.Default);
        }

        var eventId = session.CurrentEventId;
        // Mode is null when online with no bound event, which is distinct from "offline_station".
        string? mode = eventId is null ? null : "event";
        // With no event every count stays zero, so no repository is asked for a null event id.
        var uploads = eventId is null ? 0 : uploadRepo.CountActive(eventId);
        var shares = eventId is null ? 0 : shareRepo.CountActive(eventId);
        // Derived from the cached manifest's branding switches.
        IReadOnlyList<string> capabilities = _emptyCapabilities;
        // Station print state — the station's own print queue size + the
        // host's per‑guest cap (null = unlimited).
        IReadOnlyList<string> printClasses = _emptyCapabilities;
        var queuedPrints = 0;
        int? maxPrintsPerGuest = null;
        if (eventId is not null)
        {
            var manifest = await manifestStore.ReadAsync(eventId, ct).ConfigureAwait(false);
            // share-caps-v2 is advertised whenever a manifest is cached.
            var derived = new List<string>(capacity: 6);
            // With no cached manifest, derived stays empty and the response carries the shared
            // empty list, not share-caps-v2.
            if (manifest is not null)
            {
                derived.Add(ShareCapsV2Capability);
                if (manifest.Branding.QrCodeEnabled)
                {
                    derived.Add(ShareQrCapability);
                }
                if (manifest.Branding.TextEnabled)
                {
                    derived.Add(ShareSmsCapability);
                }
                if (manifest.Branding.EmailEnabled)
                {
                    derived.Add(ShareEmailCapability);
                }
                if (manifest.Branding.AirdropEnabled)
                {
                    derived.Add(ShareAirdropCapability);
                }
                // Pattern match treats a null GuestEdit block the same as disabled.
                if (manifest.Branding.GuestEdit is { Enabled: true })
                {
                    derived.Add(GuestEditCapability);
                }

                // Surface the print affordance only when the host switch
                // `PrintEnabled` is on, the station may print for this
                // manifest, and at least one effective printer exists.
                if (manifest.Branding.PrintEnabled
                    && PrintEndpoint.StationMayPrint(manifest))
                {
                    // Prefer the active run's pinned printer ids over a live
                    // ListEnabled() read.
                    var runConfigs = PrintRunSelection.EffectiveConfigs(
                        session.CurrentPrintConfigIds,
                        printerConfigs.ListEnabled());
                    // An empty effective printer set hides print even when the host switch is on,
                    // and printClasses stays empty.
                    if (runConfigs.Count > 0)
                    {
                        derived.Add(PrintCapability);
                        printClasses = DerivePrintClasses(runConfigs);
                    }
                }
            }

            // An empty derived list is not assigned, so the response always reuses the static
            // empty array rather than a fresh list.
            if (derived.Count > 0)
            {
                // Stable ordering so phone-side capability checks can rely
                // on `Contains` without considering ordering drift.
                derived.Sort(StringComparer.Ordinal);
                capabilities = derived;
            }

            // Per-event print queue size.
            queuedPrints = printRepo.CountActive(eventId);
            var settings = await settingsStore.LoadAsync(ct).ConfigureAwait(false);
            // Loaded per request, so a settings change shows up on the next status poll.
            maxPrintsPerGuest = settings.Print.MaxPrintsPerGuest;
        }

        var response = new StatusResponse(
            Mode: mode,
            Online: connectivity.IsOnline,
            EventId: eventId,
            QueuedShares: shares,
            QueuedUploads: uploads,
            Capabilities: capabilities,
            WatchFolderVersion: PhotoCacheToken(
                session.CurrentWatchFolderVersion, trialWatermark),
            BoothId: boothId,
            RunSessionId: session.CurrentRunSessionId,
            QueuedPrints: queuedPrints,
            // `printClasses` is the capability class COVERAGE this station
            // can honour for the current event (derived from the printers
            // it can actually print with).
            PrintClasses: printClasses,
            MaxPrintsPerGuest: maxPrintsPerGuest);
        // Same serializer options as the offline branch so both shapes keep identical field
        // naming.
        return Results.Json(response, LocalServerJsonOptions.Default);
    }

    // Coverage‑shaped class derivation.
    //
    // Coverage vocabulary:
    //   - "standard" — at least one printer NOT marked as a strip config.
    //   - "strip"    — at least one printer marked as a strip config.
    //
    // A printer set holding both kinds reports BOTH classes.
    private static IReadOnlyList<string> DerivePrintClasses(
        IReadOnlyList<PrinterConfig> enabledConfigs)
    {
        // An empty input gives hasStandard and hasStrip both false, and the method returns
        // standard-only; the caller only passes a non-empty set.
        var hasStandard = false;
        var hasStrip = false;
        foreach (var c in enabledConfigs)
        {
            if (c.IsStripConfig)
                hasStrip = true;
            else
                hasStandard = true;
        }
        // Returns shared static arrays; callers must not cast and mutate them.
        if (hasStandard && hasStrip) return _bothPrintClasses;
        if (!hasStrip) return _standardOnlyPrintClasses;
        return _stripOnlyPrintClasses;
    }

    // The token the guest's photo cache is namespaced under. The
    // trial-watermark flag folds in because the watermark is burned into
    // the bytes — marked and clean bytes must never share a namespace.
    internal static string? PhotoCacheToken(
        string? watchFolderVersion, ITrialWatermarkState? trialWatermark)
    {
        // No version or no watermark state: the version passes through
        // unchanged (null stays null).
        if (watchFolderVersion is null || trialWatermark is null)
            return watchFolderVersion;
        // Example: version "v7" with the watermark on gives "v7-trial", and with it off gives
        // "v7-clean".
        return watchFolderVersion + (trialWatermark.IsOn ? "-trial" : "-clean");
    }

    /// <summary>
    /// Shared read-only instances so each response does not allocate a fresh list.
    /// </summary>
    private static readonly string[] _emptyCapabilities = Array.Empty<string>();
    private static readonly string[] _standardOnlyPrintClasses = new[] { "standard" };
    private static readonly string[] _stripOnlyPrintClasses = new[] { "strip" };
    private static readonly string[] _bothPrintClasses = new[] { "standard", "strip" };

    public sealed record StatusResponse(
        string? Mode,
        bool Online,
        string? EventId,
        int QueuedShares,
        int QueuedUploads,
        IReadOnlyList<string>? Capabilities,
        string? WatchFolderVersion,
        // Install-stable device id.
        string? BoothId,
        // The session's current run id.
        string? RunSessionId,
        // Station print queue size.
        int QueuedPrints,
        // Class COVERAGE the station can honour for the current event.
        IReadOnlyList<string>? PrintClasses,
        // Host's per-guest print cap (null = unlimited).
        int? MaxPrintsPerGuest);
}
