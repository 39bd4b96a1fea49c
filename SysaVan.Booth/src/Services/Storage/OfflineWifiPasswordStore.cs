using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.Services.Storage;

/// <summary>
/// Offline Wi-Fi credential store backed by a DPAPI-CurrentUser envelope around the
/// Wi-Fi password, UTF-8 encoded, written to <see cref="IAppPaths.OfflineWifiPasswordPath"/>.
/// The plaintext password is NEVER stored on disk by this store.
///
/// On a decrypt failure (file loaded under a different account, or file corruption)
/// the file is purged and the method returns null so the operator can re-enter the
/// password.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class OfflineWifiPasswordStore : IOfflineWifiPasswordStore, IDisposable
{
    // Purpose-string for DPAPI, passed as optional entropy — any future
    // change invalidates previously saved files (operator would be re-prompted).
    private static readonly byte[] _entropy = Encoding.UTF8.GetBytes("SysaVan.Booth.OfflineWifi.v1");

    private readonly IAppPaths _paths;
    private readonly ILogger<OfflineWifiPasswordStore> _log;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public OfflineWifiPasswordStore(IAppPaths paths, ILogger<OfflineWifiPasswordStore> log)
    {
        _paths = paths;
        _log = log;
    }

    /// <inheritdoc />
    public bool IsSet => File.Exists(_paths.OfflineWifiPasswordPath);

    /// <inheritdoc />
    public async Task<string?> LoadAsync(CancellationToken ct = default)
    {
        // All loads, saves and clears share one gate, so a load never reads a file that a save or
        // clear is part of the way through changing.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!File.Exists(_paths.OfflineWifiPasswordPath))
            {
                return null;
            }

            byte[] cipher;
            try
            {
                cipher = await File.ReadAllBytesAsync(_paths.OfflineWifiPasswordPath, ct)
                                   .ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                // A read failure does not delete the file, unlike a decrypt failure, so a
                // transient lock leaves the saved password intact.
                _log.LogWarning(ex, "Failed to read offline-wifi.bin; treating as absent");
                return null;
            }

            try
            {
                // Decryption needs both the same Windows user and the same entropy bytes; a change
                // to either lands in the catch below.
                var plaintext = ProtectedData.Unprotect(cipher, _entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plaintext);
            }
            catch (CryptographicException ex)
            {
                // Account changed, file moved between accounts, or envelope corrupt.
                // Purge so the next save can land cleanly.
                _log.LogError(ex,
                    "offline-wifi.bin exists but DPAPI decrypt failed; deleting so a fresh save can succeed");
                // Deleting here means the next call finds no file and returns null without
                // retrying the failed decrypt.
                TryDelete(_paths.OfflineWifiPasswordPath);
                return null;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task SaveAsync(string password, CancellationToken ct = default)
    {
        // An empty password is accepted and saved; only null is rejected.
        ArgumentNullException.ThrowIfNull(password);

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var plaintext = Encoding.UTF8.GetBytes(password);
            var cipher = ProtectedData.Protect(plaintext, _entropy, DataProtectionScope.CurrentUser);

            // Written in one piece through AtomicFile, so LoadAsync sees either the previous
            // envelope or the new one.
            await AtomicFile.WriteAllBytesAsync(_paths.OfflineWifiPasswordPath, cipher, ct)
                            .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task ClearAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            TryDelete(_paths.OfflineWifiPasswordPath);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Callers hold the gate. Failures are logged and swallowed, so Load and Clear still complete
    /// with the file left in place.
    /// </summary>
    private void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException ex)
        {
            _log.LogWarning(ex, "Failed to delete offline-wifi.bin (best-effort); will retry on next clear");
        }
        catch (UnauthorizedAccessException ex)
        {
            _log.LogWarning(ex, "Permission denied deleting offline-wifi.bin (best-effort); will retry on next clear");
        }
    }

    /// <summary>
    /// Disposing the gate while a call is waiting or running makes that call's Release throw.
    /// </summary>
    public void Dispose() => _gate.Dispose();
}
