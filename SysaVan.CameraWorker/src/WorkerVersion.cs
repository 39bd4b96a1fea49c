using System.Reflection;

namespace SysaVan.CameraWorker;

/// <summary>The worker's version, sent in <c>helloAck</c> and written into probe reports.</summary>
internal static class WorkerVersion
{
    public static string Current { get; } =
        typeof(WorkerVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
        ?? "unknown";
}
