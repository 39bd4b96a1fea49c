namespace SysaVan.Booth.Services.Storage;

/// <summary>
/// One eligible source file for a session export: the session's own capture media (PrimaryVideo /
/// PrimaryPhoto / PrimaryGif) plus the named-variant carriers carrying the
/// session's own print artifacts — every physical artifact file is reported
/// under its owning carrier capture's key with the variant noted, so the
/// zip and the dispatcher's three-way-identity resolver both find it.
/// Missing is an EXPORTABLE state (pre-2026-06-24 backfill gap), not a
/// failure: the experience-summary path tolerates it, the explicit
/// re-export path reports it Skipped-with-reason.
/// CaptureKind records what the captured file IS (video/photo/gif)
/// for attachments, or "variant" when VariantType names the owning
/// carrier.
/// </summary>
public sealed record ExportableFile(
    string FilePath,
    string CaptureKind,
    string? VariantType,
    bool Removed);
