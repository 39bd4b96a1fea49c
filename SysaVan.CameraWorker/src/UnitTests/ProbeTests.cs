/*
 * Runs the camera probe with an empty folder as its probe folder, then checks that it exits with 0
 * and that its JSON report gives the outcome "driverMissing".
 */
using System.Text.Json;
using SysaVan.CameraWorker.Probe;

namespace SysaVan.CameraWorker.UnitTests;

public class ProbeTests
{
    [Test]
    public async Task Probe_WithoutTheCameraSdk_ReportsDriverMissing()
    {
        var folder = Directory.CreateTempSubdirectory("probe-").FullName;
        try
        {
            // This folder holds no EDSDK.dll, as on any PC without Canon's SDK installed.
            var exit = await CameraProbe.RunAsync(new WorkerOptions { ProbeFolder = folder }, AppContext.BaseDirectory, TextWriter.Null, CancellationToken.None);

            // The probe writes its report into ProbeFolder under the name CameraProbe.ReportFile.
            using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, CameraProbe.ReportFile)));
            // A missing SDK is a reported outcome and not a failure of the probe, so the exit code
            // is still zero.
            Assert.That(exit, Is.Zero);
            Assert.That(report.RootElement.GetProperty("outcome").GetString(), Is.EqualTo("driverMissing"));
        }
        finally { Directory.Delete(folder, true); }
    }
}
