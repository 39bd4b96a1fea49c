/*
 * Declares the contract the worker drives a camera through, and a three-way status for its
 * operations. Each operation returns a DriverResult, some carrying their payload directly, while
 * what follows from them, such as a finished capture or a recorded clip, is reported through the
 * events. Several events share a payload type, so a handler tells outcomes apart by which event it
 * subscribed to.
 */
using System;
using System.Collections.Generic;
using SysaVan.CameraWorker.Ipc;

namespace SysaVan.CameraWorker.Drivers;

/// <summary>What an operation against the camera came back with.</summary>
internal enum DriverStatus
{
    /// <summary>Done.</summary>
    Ok,

    /// <summary>Did not take: the camera was busy. The caller may try again.</summary>
    Busy,

    /// <summary>Failed otherwise.</summary>
    Failed
}

/// <summary>A camera the worker drives: operations return a result, and what happens after them arrives as events.</summary>
internal interface ICameraDriver : IDisposable
{
    /// <summary>
    /// Uses the same payload type as the result of Connect.
    /// </summary>
    event EventHandler<ConnectedEvent> Connected;

    event EventHandler<DisconnectedEvent> Disconnected;

    event EventHandler<ShutterPressedEvent> ShutterPressed;

    event EventHandler<CaptureCompleteEvent> Captured;

    /// <summary>
    /// Shares CaptureFailedEvent with BurstFailed, so only the event raised tells which operation
    /// failed.
    /// </summary>
    event EventHandler<CaptureFailedEvent> CaptureFailed;

    event EventHandler<BurstCompleteEvent> BurstComplete;

    event EventHandler<CaptureFailedEvent> BurstFailed;

    event EventHandler<WarningEvent> Warning;

    event EventHandler<MovieStateEvent> MovieStateChanged;

    event EventHandler<MovieReadyEvent> MovieReady;

    /// <summary>
    /// Shares RecordFailedEvent with RecordFailed.
    /// </summary>
    event EventHandler<RecordFailedEvent> PrepareFailed;

    event EventHandler<RecordStartedEvent> RecordStarted;

    event EventHandler<ClipReadyEvent> ClipReady;

    event EventHandler<RecordFailedEvent> RecordFailed;

    /// <summary>
    /// Shares MovieStateEvent with MovieStateChanged.
    /// </summary>
    event EventHandler<MovieStateEvent> MovieEnded;

    void Pump();

    DriverResult<IReadOnlyList<CameraInfo>> ListCameras();

    DriverResult<ConnectedEvent> Connect(string cameraId);

    DriverResult Disconnect();

    DriverResult<LiveViewStartedEvent> StartLiveView();

    DriverResult StopLiveView();

    DriverResult Focus();

    DriverResult Capture(string sessionId, int shotIndex, int preTriggerMs);

    DriverResult Burst(string sessionId, int durationMs);

    DriverResult<IReadOnlyList<CameraProperty>> GetProperties();

    /// <summary>
    /// Name and value are both strings, so callers pass any property's value as text.
    /// </summary>
    DriverResult SetProperty(string name, string value);

    DriverResult<EvfCapsEvent> GetEvfCaps();

    /// <summary>
    /// Returns the resulting evf state, the same payload GetEvfState gives.
    /// </summary>
    DriverResult<EvfStateEvent> SetEvfZoom(int zoom);

    DriverResult<EvfStateEvent> SetEvfZoomPosition(int x, int y);

    DriverResult<EvfStateEvent> GetEvfState();

    DriverResult PrepareMovie(string sessionId, string purpose, IReadOnlyDictionary<string, string> values);

    DriverResult Record(string sessionId, int maxMs);

    DriverResult StopRecord(string sessionId);

    DriverResult EndMovie();
}
