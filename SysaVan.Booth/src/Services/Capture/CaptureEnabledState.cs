/*
 * Holds an on/off flag in memory, loaded synchronously from a small JSON file in the data
 * directory at construction and rewritten atomically on change. SetAsync lets one writer through
 * at a time, updates the volatile field before saving, then logs and raises Changed after
 * releasing the gate. An unpair notification turns the flag off, and any read failure starts it
 * off.
 */
using System.Text.Json;

using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.Services.Capture;

/// <summary>File-backed boot source and authoritative state for the Studio Capture flag.
/// The small local file is the one synchronous answer available before the booth paints;
/// <see cref="SetAsync"/> updates that same truth.</summary>
public sealed class CaptureEnabledState : ICaptureEnabledState, IDisposable
{
    private readonly string _path;
    private readonly ILogger<CaptureEnabledState> _log;
    private volatile bool _isEnabled;
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    public CaptureEnabledState(IAppPaths paths, BoothNotificationBus bus, ILogger<CaptureEnabledState> log)
    {
        _path = Path.Combine(paths.DataDirectory, "capture-enabled.json");
        _log = log;
        _isEnabled = Read(_path, log);
        // The handler cannot await, so the returned task is discarded and the flag turns off
        // asynchronously.
        bus.Unpaired += (_, _) => _ = SetAsync(false);
    }

    public bool IsEnabled => _isEnabled;

    public event EventHandler? Changed;

    public async Task SetAsync(bool isEnabled)
    {
        await _writeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked inside the gate, so two concurrent calls with the same value save and notify
            // only once.
            if (_isEnabled == isEnabled) return;

            // Set before saving, so IsEnabled keeps the new value even when the file write fails
            // with an IO or access error.
            _isEnabled = isEnabled;
            try
            {
                byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new Stored(isEnabled));
                await AtomicFile.WriteAllBytesAsync(_path, bytes).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _log.LogWarning(exception, "Could not save the Capture flag");
            }
        }
        finally
        {
            _writeGate.Release();
        }
        _log.LogInformation("Capture {State} for this company", isEnabled ? "on" : "off");
        // Raised after the gate is released, so a handler calling SetAsync again does not block on
        // the semaphore.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => _writeGate.Dispose();

    private static bool Read(string path, ILogger log)
    {
        try
        {
            // A missing file, JSON null or false value all read as off.
            return File.Exists(path)
                   && JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(path))?.CaptureEnabled is true;
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            log.LogWarning(exception, "Could not read the Capture flag; treating it as off");
            return false;
        }
    }

    private sealed record Stored(bool CaptureEnabled);
}
