using System.Text.Json;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Sync;

// The sync pass itself: fetch the envelope, stage assets and stickers beside the event folder,
// write the manifest, swap the folder in, then apply what the envelope says beyond the folder.
public sealed partial class RealSyncService
{
    private async Task<SyncResult> RunOnceAsync(string eventId, CancellationToken ct)
    {
        var api = await _api.FetchAsync(eventId, ct).ConfigureAwait(false);
        if (api is not SyncApiResult.Ok { Envelope: var envelope })
        {
            // Only an unreachable cloud may fall back to the saved sync; a refusal is an answer.
            if (api is SyncApiResult.NetworkError network
                && await TryUseSavedSyncAsync(eventId, network.Kind).ConfigureAwait(false) is { } saved)
            {
                return saved;
            }
            return new SyncResult.Failed(MapApiFailureMessage(api));
        }
        if (envelope.Event is null || !string.Equals(envelope.Event.Id, eventId, StringComparison.Ordinal))
        {
            _log.LogWarning("Sync for {EventId} answered for event {Other}", eventId, envelope.Event?.Id);
            return new SyncResult.Failed(MapApiFailureMessage(new SyncApiResult.EventNotFound(string.Empty)));
        }

        var finalDir = _store.GetEventDirectory(eventId);
        Directory.CreateDirectory(Path.GetDirectoryName(finalDir)!);
        var stagingDir = BuildStagingPath(finalDir);
        var syncedAt = _time.GetUtcNow();
        try
        {
            Directory.CreateDirectory(Path.Combine(stagingDir, "assets"));
            var assets = new List<SyncManifestAsset>(envelope.Assets.Count);
            foreach (var asset in envelope.Assets)
            {
                var relativePath = "assets/" + BuildAssetFileName(asset);
                var target = Path.Combine(stagingDir, relativePath);
                if (!TryStageBuiltIn(asset, target, eventId))
                {
                    var download = await _downloader.DownloadAsync(asset.Url, target, ct).ConfigureAwait(false);
                    if (download is not AssetDownloadResult.Ok)
                    {
                        _log.LogWarning("Sync for {EventId}: asset {LogicalName} not downloaded ({Result})",
                            eventId, asset.LogicalName, download);
                        TryDelete(stagingDir);
                        return new SyncResult.Failed(download is AssetDownloadResult.NetworkError n
                            ? NetworkErrorCopy(n.Kind)
                            : $"Couldn't download the event's {asset.LogicalName}. Try syncing again.");
                    }
                }
                assets.Add(new SyncManifestAsset { LogicalName = asset.LogicalName, RelativePath = relativePath, ContentType = asset.ContentType });
            }

            await StageGuestEditStickersAsync(envelope.Branding.GuestEdit, finalDir, stagingDir, eventId, ct).ConfigureAwait(false);

            var manifest = BuildManifest(envelope, assets, syncedAt);
            await File.WriteAllBytesAsync(Path.Combine(stagingDir, SyncManifestStore.ManifestFileName),
                JsonSerializer.SerializeToUtf8Bytes(manifest, SyncJsonOptions.Default), ct).ConfigureAwait(false);

            // The swap can lose a race with a reader holding a file open; a short backoff rides it out.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    CommitStaging(stagingDir, finalDir);
                    break;
                }
                catch (Exception ex) when (attempt < CommitAttempts && ex is IOException or UnauthorizedAccessException)
                {
                    await Task.Delay(CommitRetryBaseDelayMs * (1 << (attempt - 1)), ct).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogError(ex, "Sync for {EventId} couldn't be written", eventId);
            TryDelete(stagingDir);
            return new SyncResult.Failed("Couldn't save the event on this PC. Try syncing again.");
        }
        catch
        {
            TryDelete(stagingDir);
            throw;
        }

        _log.LogInformation("Sync for {EventId} committed ({Assets} assets)", eventId, envelope.Assets.Count);

        if (_removedMedia is not null && envelope.RemovedMedia.Count > 0)
        {
            try { _removedMedia.Apply(eventId, envelope.RemovedMedia.Select(r => r.LocalMediaKey)); }
            catch (Exception ex) { _log.LogWarning(ex, "Sync for {EventId}: removed media not applied", eventId); }
        }
        if (_trialWatermark is not null)
        {
            try { await _trialWatermark.SetAsync(envelope.TrialWatermark).ConfigureAwait(false); }
            catch (Exception ex) { _log.LogWarning(ex, "Sync for {EventId}: trial watermark not applied", eventId); }
        }
        if (_aiStyleSamples is not null && envelope.Capture?.AiStyles is { } styles)
        {
            try { await _aiStyleSamples.FetchAsync(eventId, styles, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { _log.LogWarning(ex, "Sync for {EventId}: AI style samples not fetched", eventId); }
        }
        await ApplyCapturePrintingAsync(eventId, ct).ConfigureAwait(false);
        return new SyncResult.Ok(syncedAt);
    }
}
