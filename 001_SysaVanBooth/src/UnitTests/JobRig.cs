using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.UnitTests;

/// <summary>What the job tests (capture session, AI print, new designs, guest QR, printing) share.</summary>
internal static class JobRig
{
    /// <summary>Writes an event's synced manifest where the sync leaves it.</summary>
    public static SyncManifestStore Manifest(IAppPaths paths, SyncManifest manifest)
    {
        var store = new SyncManifestStore(paths, NullLogger<SyncManifestStore>.Instance);
        Directory.CreateDirectory(store.GetEventDirectory(manifest.EventId));
        File.WriteAllText(Path.Combine(store.GetEventDirectory(manifest.EventId), SyncManifestStore.ManifestFileName),
            JsonSerializer.Serialize(manifest, SyncJsonOptions.Default));
        return store;
    }

    /// <summary>Moves the fake clock on in small steps until the condition holds.</summary>
    public static async Task RunUntil(this FakeTimeProvider time, Func<bool> done, CancellationToken ct)
    {
        while (!done())
        {
            time.Advance(TimeSpan.FromMilliseconds(200));
            await Task.Delay(20, ct);
        }
    }

    /// <summary>Waits in real time until the condition holds.</summary>
    public static async Task Until(Func<bool> done, CancellationToken ct)
    {
        while (!done()) await Task.Delay(50, ct);
    }

    /// <summary>A landscape guest screen.</summary>
    public sealed class Display : IGuestDisplay
    {
        public GuestDisplayInfo? Read() => GuestDisplayInfo.From(1920, 1080, 96);
    }
}
