using System;
using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// The AI-consent settings an event's capture block carries: the consent
/// wording, the AI source, whether originals are uploaded and how singles
/// are made.
/// </summary>
public sealed record AiConsentEvent(
    SyncAiConsent Words,
    string AiSource,
    bool UploadOriginals,
    string MakeSingles)
{
    /// <summary>The event a capture block reads off.</summary>
    public static AiConsentEvent From(SyncCapture block)
    {
        // A null block throws here rather than surfacing as a null reference on the first field
        // read below.
        ArgumentNullException.ThrowIfNull(block);
        return new AiConsentEvent(
            block.AiConsent, block.AiSource, block.UploadOriginals, block.MakeSingles);
    }
}
