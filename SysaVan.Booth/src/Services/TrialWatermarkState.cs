using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Imaging;
using System.Text.Json;

namespace SysaVan.Booth.Services;

/// <summary>
/// Posting the watermark into Trial-entitled user-event galleries: the operator's switch,
/// global to the booth. A missing or unreadable saved flag means <em>off</em>.
/// </summary>
/// <remarks>
/// <para>
/// The flag changes on a handful of deliberate operator actions — never per capture — so every
/// read comes from memory; the file exists only so the toggle survives a restart.
/// </para>
/// <para>
/// Turning the watermark off also clears the bundled assets (<see cref="ITrialStampService.DeleteAll"/>).
/// They carry the SysaVan name and logo, so leaving them behind would make "off" a half-measure.
/// Turning it back on does not recreate them.
/// </para>
/// </remarks>
public sealed class TrialWatermarkState : ITrialWatermarkState, IDisposable
{
    private readonly string _path;
    private readonly ITrialStampService _stamps;
    private readonly ILogger<TrialWatermarkState> _log;

    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private volatile bool _isOn;

    public TrialWatermarkState(
        IAppPaths paths,
        ITrialStampService stamps,
        ILogger<TrialWatermarkState> log)
    {
        _path = Path.Combine(paths.DataDirectory, "trial-watermark.json");
        _stamps = stamps;
        _log = log;

        // Read never throws for missing or malformed files, so construction always yields a state,
        // defaulting to off.
        _isOn = Read(_path, log);

        // A booth that starts with the watermark off would otherwise keep an orphaned
        // SysaVan logo on the machine until the next change of mind.
        if (!_isOn)
        {
            // Fire-and-forget on a pool thread so file deletion never blocks construction; its
            // failures are not observed here.
            _ = Task.Run(_stamps.DeleteAll);
        }
    }

    public bool IsOn => _isOn;

    public event EventHandler? Changed;

    public async Task SetAsync(bool isOn)
    {
        // The gate serialises toggles so the in-memory flag and the saved file change in the same
        // order.
        await _writeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_isOn == isOn)
            {
                return; // no persistence, no assets deleted, no notification for a no-op
            }

            // Memory is updated before the write, so a failed save still leaves this process
            // showing the new value.
            _isOn = isOn;

            try
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(new Stored(isOn));
                await AtomicFile.WriteAllBytesAsync(_path, bytes).ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                // The toggle still holds for this process; it just will not remember next start.
                _log.LogWarning(ex, "Could not save the trial watermark flag");
            }
        }
        finally
        {
            _writeGate.Release();
        }

        // Logging, deletion and the Changed event run after the gate is released, so handlers that
        // call SetAsync again do not deadlock.
        _log.LogInformation("Trial watermark {State}", isOn ? "on" : "off");

        if (!isOn)
        {
            // Only the off transition deletes; the no-op return above means repeated "off"
            // requests never delete twice.
            _ = Task.Run(_stamps.DeleteAll);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        _writeGate.Dispose();
    }

    private static bool Read(string path, ILogger log)
    {
        try
        {
            // A file holding JSON null, or an object without the flag, falls through to false just
            // like a missing file.
            if (File.Exists(path)
                && JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(path))?.TrialWatermark is { } saved)
            {
                return saved;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable flag means the booth is back to the default until an operator acts,
            // and the default is off.
            log.LogWarning(ex, "Could not read the trial watermark flag; treating it as off");
        }

        return false;
    }

    private sealed record Stored(bool TrialWatermark);
}
