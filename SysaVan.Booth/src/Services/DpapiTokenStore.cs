/*
 * Keeps the paired device's token encrypted with Windows DPAPI for the current user, and caches
 * the last value loaded or saved. One semaphore serializes LoadAsync, SaveAsync and ClearAsync, so
 * file access and the cache change together, while Current reads the volatile field without
 * waiting. Current reflects the disk only after a load. A failed decrypt or parse deletes the
 * file, but a read error leaves it in place for the next attempt.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services;

/// <summary>
/// Device token store: the <see cref="StoredAuth"/> JSON inside a DPAPI-CurrentUser envelope,
/// written to <see cref="IAppPaths.AuthBlobPath"/> (the same scheme as OfflineWifiPasswordStore).
/// A file that no longer decrypts is deleted and reads as "not paired".
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiTokenStore : ITokenStore, IDisposable
{
    /// <summary>
    /// Extra entropy mixed into Protect and Unprotect. Both must use the same bytes, so changing
    /// them makes every stored file fail to decrypt and be deleted on the next load.
    /// </summary>
    private static readonly byte[] _entropy = Encoding.UTF8.GetBytes("SysaVan.Booth.Auth.v1");

    private readonly IAppPaths _paths;
    private readonly ILogger<DpapiTokenStore> _log;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Volatile so that Current, which bypasses the gate, sees the latest value written under it.
    /// </summary>
    private volatile DeviceTokenInfo? _current;

    public DpapiTokenStore(IAppPaths paths, ILogger<DpapiTokenStore> log)
    {
        _paths = paths;
        _log = log;
    }

    public DeviceTokenInfo? Current => _current;

    public async Task<DeviceTokenInfo?> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var path = _paths.AuthBlobPath;
            // Each exit assigns _current as well as returning it, so a missing file also clears
            // any cached token.
            if (!File.Exists(path)) return _current = null;

            byte[] cipher;
            try
            {
                cipher = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                _log.LogWarning(ex, "Failed to read the auth file; treating as not paired");
                return _current = null;
            }

            StoredAuth? stored;
            try
            {
                var plaintext = ProtectedData.Unprotect(cipher, _entropy, DataProtectionScope.CurrentUser);
                stored = JsonSerializer.Deserialize<StoredAuth>(plaintext);
            }
            catch (Exception ex) when (ex is CryptographicException or JsonException)
            {
                _log.LogError(ex, "Auth file exists but can't be read back; deleting it so pairing can start over");
                TryDelete(path);
                return _current = null;
            }

            // A file that decrypts to null JSON or to an empty token reads as not paired, but it
            // is not deleted.
            if (stored is null || string.IsNullOrEmpty(stored.Token)) return _current = null;
            return _current = new DeviceTokenInfo(
                stored.DeviceId, stored.CompanyId, stored.DeviceName, stored.Token, stored.PairedAt);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(DeviceTokenInfo token, CancellationToken cancellationToken = default)
    {
        // Checked before the gate is taken, so a null token throws without waiting.
        ArgumentNullException.ThrowIfNull(token);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var plaintext = JsonSerializer.SerializeToUtf8Bytes(new StoredAuth
            {
                DeviceId = token.DeviceId,
                CompanyId = token.CompanyId,
                DeviceName = token.DeviceName,
                Token = token.Token,
                PairedAt = token.PairedAt,
            });
            var cipher = ProtectedData.Protect(plaintext, _entropy, DataProtectionScope.CurrentUser);
            await AtomicFile.WriteAllBytesAsync(_paths.AuthBlobPath, cipher, cancellationToken).ConfigureAwait(false);
            // Current changes only once the file is written, so memory never runs ahead of disk.
            _current = token;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The cache is cleared before the delete, so Current reads as not paired even when
            // deletion fails. In that case the file remains, and a later LoadAsync would read it
            // back.
            _current = null;
            TryDelete(_paths.AuthBlobPath);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(ex, "Failed to delete the auth file (best-effort)");
        }
    }

    /// <summary>
    /// Once the semaphore is disposed, further Load, Save or Clear calls throw from it.
    /// </summary>
    public void Dispose() => _gate.Dispose();
}
