namespace SysaVan.Booth.Services.Storage;

/// <summary>
/// A video captured by one device whose upload is owned by another:
/// the offered media's own
/// row was created by the owner, so this device must never create a
/// duplicate via the LocalMediaKey index. The prep path raises this
/// INSTEAD of CloudMediaMissing when the clip is owned-by-another-device
/// — the Watching:0 case where cloud_media_id is unset locally exactly
/// because the owning device's post-create write-back landed in ITS OWN
/// SQLite. PrepareOwnedAsync pushes the id with PushCloudIdAsync and
/// runs the path-targeted upload: the owner adopts BY ID (no duplicate),
/// the upload heals cloud_url / cloud_streaming_url / cloud_thumbnail_url
/// under the offered id, and id-O propagates — the other TV's location
/// resolution gets settled-warm instead of false-conflicting forever.
/// </summary>
public sealed record UploadAtPath(string LocalMediaKey, string CloudMediaId);
