/*
 * Probe states as strings; NoCamera and DriverMissing reuse the same literals as IpcCodes.
 */
namespace SysaVan.CameraWorker.Probe;

internal static class ProbeOutcome
{
    public const string Running = "running";
    public const string Done = "done";
    public const string Stopped = "stopped";
    public const string NoCamera = "noCamera";
    public const string DriverMissing = "driverMissing";
}
