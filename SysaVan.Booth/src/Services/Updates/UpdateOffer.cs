using System.Collections.Generic;

namespace SysaVan.Booth.Services.Updates;

/// <summary>
/// An update the server has offered, shaped like it arrives rather than as the view wants it
/// <para>
/// The version stays a string because that is all the platform has to say: it decides what is
/// newer, and the booth only spends it. <see cref="Notes"/> is already split into lines
/// </para></summary>
/// <param name="Version">The offered build, exactly as the server tagged it</param>
/// <param name="FromBeta">True when this device has opted into the beta channel</param>
/// <param name="Notes">The release notes, one entry per line, trimmed and in their own order</param>
public sealed record UpdateOffer(
    string Version,
    bool FromBeta,
    IReadOnlyList<string> Notes);
