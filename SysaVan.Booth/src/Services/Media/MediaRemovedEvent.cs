/*
 * Record pairing an event ID with a local media key.
 */
using System.Text.Json.Serialization;

namespace SysaVan.Booth.Services.Media;

public sealed record MediaRemovedEvent(string EventId, string LocalMediaKey);
