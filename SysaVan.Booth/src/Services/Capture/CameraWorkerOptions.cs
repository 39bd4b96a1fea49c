/*
 * Gathers the camera worker's launch settings from configuration. These are the exe path beside
 * the app's base directory, an optional fake-camera folder and the capture staging folder.
 */
using System.IO;
using Microsoft.Extensions.Configuration;

namespace SysaVan.Booth.Services.Capture;

internal sealed record CameraWorkerOptions(string WorkerPath, string? FakeCameraFolder, string? StagingFolder)
{
    // Shipped next to the main exe.
    public const string WorkerFileName = "SysaVan.CameraWorker.exe";

    // The dev/test switch: a folder the worker serves as a fake camera.
    public const string FakeCameraFolderKey = "Capture:FakeCameraFolder";

    public const string StagingFolderName = "capture-staging";

    /// <summary>
    /// Based on AppContext.BaseDirectory, so the path doesn't depend on the current working
    /// directory.
    /// </summary>
    public static string DefaultWorkerPath => Path.Combine(AppContext.BaseDirectory, WorkerFileName);

    public static CameraWorkerOptions From(IConfiguration configuration, IAppPaths appPaths)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(appPaths);

        // A missing, empty or whitespace setting becomes null, so the worker is started without
        // --fake and uses the real camera.
        string? fake = configuration[FakeCameraFolderKey];
        return new CameraWorkerOptions(
            DefaultWorkerPath,
            fake is null || string.IsNullOrWhiteSpace(fake) ? null : fake,
            CaptureStaging.FolderFor(appPaths));
    }
}
