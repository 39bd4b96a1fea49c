using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// What the station shows, read from the manifest - the option the organizer chose, and the
/// kinds the event's capture types admit.
/// </summary>
public sealed record StationFeed(string Visibility, CaptureKindFilter? Originals)
{
	/// <summary>Nothing readable: the originals-only default. A read failure must not bring the whole gallery down.</summary>
	public static async Task<StationFeed> ReadAsync(ISyncManifestStore manifestStore, string eventId, CancellationToken ct)
	{
		SyncManifest? manifest;
		try { manifest = await manifestStore.ReadAsync(eventId, ct).ConfigureAwait(false); }
		catch (Exception e) when (e is not OperationCanceledException) { return new("originals_only", CaptureKindFilter.NoKindOnly); }
		var visibility = GuestMediaVisibility.Normalize(manifest?.Branding?.GuestMediaVisibility);
		var capture = manifest?.Capture;
		// Without capture types there is no kind filter, and the station falls back to the
		// visibility rule alone.
		return new(visibility, capture is { } c ? CaptureKindRules.StationOriginals(c, visibility) : null);
	}

	/// <summary>Whether the station lists the original at all.</summary>
	public bool ListsOriginals => Originals is not null || !string.Equals(Visibility, "transformed_only", StringComparison.Ordinal);

	/// <summary>Whether it lists the variants.</summary>
	public bool ListsVariants => !string.Equals(Visibility, "originals_only", StringComparison.Ordinal);

	/// <summary>The row count, filtered by <see cref="Originals"/> when there is one.</summary>
	public int CountOriginals(IUploadQueueRepository uploads, string eventId, string watchFolder) =>
		Originals is not null
			? uploads.CountByEventScopedToWatchFolder(eventId, watchFolder, Originals)
			: uploads.CountByEventScopedToWatchFolder(eventId, watchFolder);

	/// <summary>One page of them.</summary>
	public IReadOnlyList<UploadQueueRow> ListOriginals(IUploadQueueRepository uploads, string eventId, string watchFolder, int skip, int take) =>
		Originals is not null
			? uploads.ListByEventPagedScopedToWatchFolder(eventId, watchFolder, skip, take, Originals)
			: uploads.ListByEventPagedScopedToWatchFolder(eventId, watchFolder, skip, take);

	/// <summary>Whether a capture goes out. Variant keys follow the visibility rule.</summary>
	public bool ShouldBroadcast(string localMediaKey, string captureKind, string? aiStyle = null) =>
		Originals is not null && !localMediaKey.StartsWith(VariantKeyPrefix, StringComparison.Ordinal)
			? Originals.Allows(captureKind, aiStyle)
			: GuestMediaVisibility.ShouldBroadcast(localMediaKey, Visibility);

	const string VariantKeyPrefix = "ai:";
}
