using System;
using Microsoft.Data.Sqlite;

namespace SysaVan.Booth.Services.Storage;

/// <summary>Load snapshot of a single queue row — used by <c>ShareQueueSender</c> to evaluate + dispatch.</summary>
/// <param name="Id">share_queue.id PK.</param>
/// <param name="EventId">FK to events.id.</param>
/// <param name="Type">What kind of send this is.</param>
/// <param name="Recipient">Email or phone-like string from the event_contacts row at queue time.</param>
/// <param name="LocalMediaKeys">CSV of upload_queue.local_key values to attach.</param>
/// <param name="Status">Current status.</param>
/// <param name="Attempts">Retry counter so far.</param>
/// <param name="NextAttemptAt">Don't attempt before this timestamp.</param>
/// <param name="CreatedAt">Insertion timestamp (audit).</param>
/// <param name="SentAt">Set on <see cref="ShareQueueStatus.Sent"/>.</param>
/// <param name="LastError">Last exception message for operator triage.</param>
/// <param name="CloudLogIds">CSV of cloud send log IDs. Stamped at confirm so operator sees the receipt locally.</param>
/// <param name="ConsentGiven">Guest explicitly consented to AI messaging at queue creation.</param>
/// <param name="ConsentText">Snapshot of the modal copy guest agreed to.</param>
/// <param name="UpdatedAt">Last mutation timestamp.</param>
/// <param name="AiCall">True when this row is pre-populated with an AI campaign.</param>
/// <param name="SendNow">True when this row was queued post-session and should start sending immediately.</param>
/// <param name="ShareRequestId">ID grouping this row with its siblings (multi-recipient + AI fan-out). May be null.</param>
/// <param name="AiVideo">True when AI Call or AI Text should reference a stitched video of the event instead of stitched photos.</param>
public sealed record ShareQueueRow(
    long Id,
    string EventId,
    ShareQueueType Type,
    string Recipient,
    string LocalMediaKeys,
    ShareQueueStatus Status,
    int Attempts,
    DateTimeOffset NextAttemptAt,
    DateTimeOffset CreatedAt,
    DateTimeOffset? SentAt,
    string LastError,
    string CloudLogIds,
    bool ConsentGiven,
    string ConsentText,
    DateTimeOffset UpdatedAt,
    bool AiCall = false,
    bool SendNow = false,
    string? ShareRequestId = null,
    bool AiVideo = false);

/// <summary>
/// Counts of rows still waiting on their AI campaign (<c>ai_call = 1</c> with a non-terminal
/// <c>status</c>), split by type.
/// </summary>
/// <param name="Texts">Rows of <see cref="ShareQueueType.Sms"/> + <c>ai_call = 1</c>.</param>
/// <param name="Emails">Rows of <see cref="ShareQueueType.Email"/> + <c>ai_call = 1</c>.</param>
public readonly record struct ShareWaitingAiCount(int Texts, int Emails)
{
    /// <summary>Sum across types.</summary>
    public int Total => Texts + Emails;
}

/// <summary>
/// Single source of truth for the <see cref="ShareQueueStatus"/> ↔ on-disk string mapping
/// of the <c>share_queue.status</c> column (<c>queued</c> / <c>waiting_upload</c> / <c>sending</c> /
/// <c>sent</c> / <c>failed</c> / <c>waiting_ai</c>), so no layer ever stores or parses a raw status
/// literal. Adding a new <see cref="ShareQueueStatus"/> member requires extending both methods.
/// </summary>
internal static class ShareQueueStatusWire
{
    /// <summary>
    /// These literals are the stored form of existing rows. Renaming one makes every row already
    /// written with the old text unreadable through FromWire.
    /// </summary>
    public const string Queued        = "queued";
    public const string WaitingUpload = "waiting_upload";
    public const string Sending       = "sending";
    public const string Sent          = "sent";
    public const string Failed        = "failed";
    public const string WaitingAi     = "waiting_ai";

    /// <summary>
    /// The default arm only fires for a value outside the declared members, such as a cast integer.
    /// It throws instead of writing a string that FromWire would later reject.
    /// </summary>
    public static string ToWire(this ShareQueueStatus s) => s switch
    {
        ShareQueueStatus.Queued        => Queued,
        ShareQueueStatus.WaitingUpload => WaitingUpload,
        ShareQueueStatus.Sending       => Sending,
        ShareQueueStatus.Sent          => Sent,
        ShareQueueStatus.Failed        => Failed,
        ShareQueueStatus.WaitingAi     => WaitingAi,
        _ => throw new ArgumentOutOfRangeException(nameof(s), s, "Unknown ShareQueueStatus"),
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so "Sent" or " sent" read from disk throws rather than
    /// mapping. A null value also falls to the throw, so a nullable column must be checked before
    /// calling this.
    /// </summary>
    public static ShareQueueStatus FromWire(string wire) => wire switch
    {
        Queued        => ShareQueueStatus.Queued,
        WaitingUpload => ShareQueueStatus.WaitingUpload,
        Sending       => ShareQueueStatus.Sending,
        Sent          => ShareQueueStatus.Sent,
        Failed        => ShareQueueStatus.Failed,
        WaitingAi     => ShareQueueStatus.WaitingAi,
        // A mapped column should only ever hold a wire value we wrote; anything else is surfaced.
        _ => throw new InvalidOperationException($"Unknown share_queue.status wire value '{wire}'"),
    };
}

/// <summary>
/// Single source of truth for the <see cref="ShareQueueType"/> ↔ on-disk string mapping of the
/// <c>share_queue.type</c> column (<c>sms</c> / <c>email</c>), so no layer parses a raw type
/// literal. See <see cref="ShareQueueStatusWire"/>.
/// </summary>
internal static class ShareQueueTypeWire
{
    /// <summary>
    /// Stored in share_queue.type; changing either literal orphans existing rows the same way as
    /// the status constants.
    /// </summary>
    public const string Sms   = "sms";
    public const string Email = "email";

    /// <summary>
    /// Throws for an undefined enum value, so a bad type never reaches the column.
    /// </summary>
    public static string ToWire(this ShareQueueType t) => t switch
    {
        ShareQueueType.Sms   => Sms,
        ShareQueueType.Email => Email,
        _ => throw new ArgumentOutOfRangeException(nameof(t), t, "Unknown ShareQueueType"),
    };

    /// <summary>
    /// As with status, matching is exact and case-sensitive, and null or unknown text throws
    /// InvalidOperationException instead of defaulting to a type.
    /// </summary>
    public static ShareQueueType FromWire(string wire) => wire switch
    {
        Sms   => ShareQueueType.Sms,
        Email => ShareQueueType.Email,
        _ => throw new InvalidOperationException($"Unknown share_queue.type wire value '{wire}'"),
    };
}
