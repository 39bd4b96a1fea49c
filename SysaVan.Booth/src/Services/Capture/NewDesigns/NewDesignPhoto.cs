namespace SysaVan.Booth.Services.Capture.NewDesigns;

/// <summary>
/// One of a render's finished photos as the upload picks it up: the design's file and the role
/// its recipe gave it.
/// </summary>
/// <param name="LocalMediaKey">The booth's reference to it — <see cref="NewDesign.Key"/> of its file name.</param>
/// <param name="SourcePath">The design's file on disk, whole.</param>
/// <param name="Role">The photo's role.</param>
/// <param name="Number">The photo's place in its sequence; null when there's no sequence.</param>
/// <param name="SessionId">The session the design belongs to.</param>
/// <param name="AiStyle">The photo's AI style; null on an ordinary design's.</param>
public sealed record NewDesignPhoto(string LocalMediaKey, string SourcePath, string Role, int? Number, string SessionId, string? AiStyle = null);
