/*
 * Immutable event summary; LastSyncedAt is nullable, so a summary can carry no sync time.
 */
namespace SysaVan.Booth.Models;

public sealed record EventSummary(string Id, string Name, DateOnly EventDate, EventType Type, DateTimeOffset? LastSyncedAt);
