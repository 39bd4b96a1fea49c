/*
 * Defines the movie-recording messages sent over IPC: command records carry a session id and
 * parameters inward, and event records report camera state, readiness, recording start, finished
 * clips and failures. Each record passes a fixed name string to its base constructor. All
 * properties are init-only, and string properties default to empty or a set word rather than null,
 * so a record built without them still holds non-null strings.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using SysaVan.CameraWorker.Drivers;

namespace SysaVan.CameraWorker.Ipc;

#region IPC message types

public sealed record PrepareMovieCommand : IpcCommand
{
    public PrepareMovieCommand() : base("prepareMovie") { }
    public string SessionId { get; init; } = string.Empty;
    public string Purpose { get; init; } = string.Empty;
    /// <summary>
    /// Keys are compared ordinally, so keys that differ only in case stay distinct; the default is
    /// an empty dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, string> Values { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);
}

public sealed record RecordCommand : IpcCommand
{
    public RecordCommand() : base("record") { }
    public string SessionId { get; init; } = string.Empty;

    /// <summary>Capture cap in milliseconds.</summary>
    public int MaxMs { get; init; }
}

public sealed record StopRecordCommand : IpcCommand
{
    public StopRecordCommand() : base("stopRecord") { }
    public string SessionId { get; init; } = string.Empty;
}

public sealed record EndMovieCommand : IpcCommand
{
    /// <summary>
    /// Unlike the other commands, this one carries no SessionId.
    /// </summary>
    public EndMovieCommand() : base("endMovie") { }
}

public sealed record MovieStateEvent : IpcEvent
{
    public MovieStateEvent() : base("movieState") { }

    public bool CanRecord { get; init; }
    public bool CanSwitch { get; init; }
    public bool InMovieMode { get; init; }
    /// <summary>
    /// Card defaults to "none", while CardFreeBytes is nullable and stays null when it is not set.
    /// </summary>
    public string Card { get; init; } = "none";
    public long? CardFreeBytes { get; init; }
    public int SlowmoFps { get; init; }
    public bool SlowmoBakedIn { get; init; }
}

public sealed record MovieReadyEvent : IpcEvent
{
    public MovieReadyEvent() : base("movieReady") { }
    public string SessionId { get; init; } = string.Empty;
    public int Width { get; init; }
    public int Height { get; init; }
    public double Fps { get; init; }

    public int RecordLeadMs { get; init; }
}

public sealed record RecordStartedEvent : IpcEvent
{
    public RecordStartedEvent() : base("recordStarted") { }
    public string SessionId { get; init; } = string.Empty;
}

public sealed record ClipReadyEvent : IpcEvent
{
    public ClipReadyEvent() : base("clipReady") { }
    public string SessionId { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    public long Bytes { get; init; }
    public int RecordedMs { get; init; }
}

public sealed record RecordFailedEvent : IpcEvent
{
    public RecordFailedEvent() : base("recordFailed") { }
    public string SessionId { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    /// <summary>
    /// Retryable defaults to false when it is not set.
    /// </summary>
    public bool Retryable { get; init; }
}

#endregion
