using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace SysaVan.Booth.Services;

/// <summary>
/// Registry-based implementation of <see cref="IAutoStartProvider"/>. Writes
/// the per-user <c>HKCU\Software\Microsoft\Windows\CurrentVersion\Run</c>
/// value <c>SysaVanBooth</c> so Windows launches the Booth at user logon.
/// </summary>
/// <remarks>
/// Per-user (HKCU) -- no elevation is required and no other user account on
/// the machine is affected. The provider does not assume admin rights.
///
/// Command line written:
/// <code>"&lt;exe-path&gt;" --start-minimized</code>
///
/// The <c>root</c> parameter is exposed for tests to
/// inject a sub-tree of HKCU and avoid touching the real Run key. Production
/// callers use the public constructor and the live current-user hive.
/// </remarks>
public sealed class RegistryRunKeyAutoStartProvider : IAutoStartProvider
{
    public const string RunKeySubPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string RunKeyValueName = "SysaVanBooth";
    public const string StartMinimizedArgument = "--start-minimized";

    private readonly RegistryKey _root;
    private readonly string _subPath;
    private readonly Func<string?> _exePathProvider;
    private readonly ILogger<RegistryRunKeyAutoStartProvider> _log;

    /// <summary>Production constructor: targets the live <c>HKCU\...\Run</c> key.</summary>
    public RegistryRunKeyAutoStartProvider(ILogger<RegistryRunKeyAutoStartProvider> log)
        : this(Registry.CurrentUser, RunKeySubPath, GetCurrentExePath, log)
    {
    }

    /// <summary>
    /// Test-only constructor: lets a unit test inject a sub-tree of the
    /// current-user hive plus a custom exe-path provider.
    /// </summary>
    internal RegistryRunKeyAutoStartProvider(
        RegistryKey root,
        string subPath,
        Func<string?> exePathProvider,
        ILogger<RegistryRunKeyAutoStartProvider> log)
    {
        _root = root;
        _subPath = subPath;
        _exePathProvider = exePathProvider;
        _log = log;
    }

    /// <inheritdoc/>
    public bool IsEnabled()
    {
        // Any failure reading the key, including access denied or a corrupt value, reports "not
        // enabled" instead of throwing, so a settings screen can always render a state.
        try
        {
            using var k = _root.OpenSubKey(_subPath, writable: false);
            if (k is null) return false;
            // A value of another registry kind casts to null and counts as disabled, as does an
            // empty or whitespace string.
            var raw = k.GetValue(RunKeyValueName) as string;
            return !string.IsNullOrWhiteSpace(raw);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to read Run-key value {ValueName}; treating as not enabled",
                RunKeyValueName);
            return false;
        }
    }

    /// <inheritdoc/>
    public void Enable()
    {
        // Enable fails loudly rather than writing a Run entry that would launch nothing at logon.
        var exePath = _exePathProvider();
        if (string.IsNullOrWhiteSpace(exePath))
        {
            _log.LogError("Auto-start Enable failed: could not determine current exe path");
            throw new InvalidOperationException(
                "Could not determine the current process exe path; auto-start cannot be configured.");
        }

        // Always quote the path so spaces and any user-profile-derived
        // characters are preserved.
        var commandLine = "\"" + exePath + "\" " + StartMinimizedArgument;

        // CreateSubKey opens the key when it already exists, so repeated Enable calls overwrite
        // the one value instead of adding entries.
        using var k = _root.CreateSubKey(_subPath, writable: true)
                     ?? throw new InvalidOperationException(
                         $"Failed to open or create registry key '{_subPath}'.");
        k.SetValue(RunKeyValueName, commandLine, RegistryValueKind.String);
        _log.LogInformation("Auto-start Enabled: {ValueName} = {Command}",
            RunKeyValueName, commandLine);
    }

    /// <inheritdoc/>
    public void Disable()
    {
        try
        {
            // Opening read-only here would make DeleteValue throw, so the key must be opened
            // writable.
            using var k = _root.OpenSubKey(_subPath, writable: true);
            if (k is null) return; // Key absent -- nothing to remove.
            // A missing value is not an error, so Disable is idempotent; other failures are logged
            // and rethrown to the caller.
            k.DeleteValue(RunKeyValueName, throwOnMissingValue: false);
            _log.LogInformation("Auto-start Disabled: deleted {ValueName}", RunKeyValueName);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Auto-start Disable failed for {ValueName}", RunKeyValueName);
            throw;
        }
    }

    private static string? GetCurrentExePath()
    {
        try
        {
            // Process wraps a native handle, hence the using.
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            return process.MainModule?.FileName;
        }
        catch
        {
            // Some platforms / sandbox configurations block MainModule access.
            // Caller treats null as "cannot resolve", which is correct for that case.
            return null;
        }
    }
}
