/*
 * Derives a key for a watched media file from an MD5 digest of its lowercased, slash-normalized
 * path relative to the watch folder, a single zero byte and up to the first 64 KiB of content,
 * joined with the file length as "hex:length". ComputeAsync rejects unknown extensions before any
 * I/O, opens and reads the head, builds and checks the key, then probes width and height. Videos
 * go to the injected ffprobe extractor; images are identified from the head bytes already read.
 * Missing files, denied access and I/O errors come back as LocalMediaKeyResult variants.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;

namespace SysaVan.Booth.Services.LocalMediaKey;

public sealed class LocalMediaKeyComputer : ILocalMediaKeyComputer
{
    private const string ImageContentTypePrefix = "image/";
    private const string VideoContentTypePrefix = "video/";

    /// <summary>
    /// Lookup is case-insensitive, so ".JPG" and ".jpg" both give image/jpeg; the content type
    /// found here decides the later probe branch.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string>
        _extensionToContentType = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".jpg"]  = "image/jpeg",
            [".jpeg"] = "image/jpeg",
            [".png"]  = "image/png",
            [".gif"]  = "image/gif",
            [".webp"] = "image/webp",
            [".tif"]  = "image/tiff",
            [".tiff"] = "image/tiff",
            [".bmp"]  = "image/bmp",
            [".heic"] = "image/heic",
            [".heif"] = "image/heif",
            [".mp4"]  = "video/mp4",
            [".mov"]  = "video/quicktime",
            [".webm"] = "video/webm",
        };

    /// <summary>
    /// The same keys as a case-insensitive set, so callers can filter files by the rule
    /// ComputeAsync applies first.
    /// </summary>
    public static IReadOnlySet<string> SupportedExtensions { get; } =
        _extensionToContentType.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);

    private readonly IFfprobeDimensionExtractor _ffprobe;
    private readonly Microsoft.Extensions.Logging.ILogger<LocalMediaKeyComputer> _log;

    public LocalMediaKeyComputer(
        IFfprobeDimensionExtractor ffprobe,
        Microsoft.Extensions.Logging.ILogger<LocalMediaKeyComputer> log)
    {
        _ffprobe = ffprobe;
        _log = log;
    }

    public async Task<LocalMediaKeyResult> ComputeAsync(
        string filePath, string watchFolderRoot, CancellationToken cancellationToken)
    {
        // STEP 0 — Extension allow-list BEFORE opening the file (no I/O on rejection).
        var extension = Path.GetExtension(filePath);
        // Path.GetExtension keeps the leading dot, which matches the dictionary keys.
        if (!_extensionToContentType.TryGetValue(extension, out var contentType))
            return new LocalMediaKeyResult.UnsupportedExtension(extension);

        // STEP 1 — Open the file, sharing it with writers and deleters.
        FileStream stream;
        try
        {
            // Sharing Write and Delete lets the file be opened while another process still writes
            // or removes it.
            stream = new FileStream(
                filePath, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                bufferSize: LocalMediaKeyConstants.HashHeadBytes, useAsync: true);
        }
        catch (FileNotFoundException)
        {
            return new LocalMediaKeyResult.FileNotFound(filePath);
        }
        catch (DirectoryNotFoundException)
        {
            return new LocalMediaKeyResult.FileNotFound(filePath);
        }
        catch (UnauthorizedAccessException ex)
        {
            return new LocalMediaKeyResult.IoError($"Access denied: {ex.Message}");
        }
        catch (IOException ex)
        {
            return new LocalMediaKeyResult.IoError(ex.Message);
        }

        await using (stream.ConfigureAwait(false))
        {
            // Length is read once and used for both the key suffix and FileSizeBytes, so a growing
            // file is keyed by its size at this moment.
            var length = stream.Length;
            if (length <= 0)
                return new LocalMediaKeyResult.IoError("File is empty");

            var buffer = new byte[LocalMediaKeyConstants.HashHeadBytes];
            int bytesRead;
            try
            {
                // minimumBytes is the smaller of 65536 and the length, so a 1,000-byte file waits
                // for all 1,000 bytes; with throwOnEndOfStream false a file that shrank meanwhile
                // yields fewer bytes, and bytesRead bounds every later use of the buffer.
                bytesRead = await stream.ReadAtLeastAsync(
                    buffer.AsMemory(0, buffer.Length),
                    minimumBytes: (int)Math.Min(buffer.Length, length),
                    throwOnEndOfStream: false,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                return new LocalMediaKeyResult.IoError(ex.Message);
            }

            // STEP 2 — Key material = NormalizeRelativePath(watchFolderRoot, filePath) + 0x00 + first-64KiB.
            var relativePath = NormalizeRelativePath(watchFolderRoot, filePath);
            using var md5 = MD5.Create();
            var pathBytes = Encoding.UTF8.GetBytes(relativePath);
            // The path is hashed first, then the 0x00 byte marks where path bytes end and content
            // begins, so identical content under two relative paths gives two different keys.
            md5.TransformBlock(pathBytes, 0, pathBytes.Length, null, 0);
            md5.TransformBlock(new byte[] { 0x00 }, 0, 1, null, 0);
            md5.TransformFinalBlock(buffer, 0, bytesRead);
            // MD5 yields 16 bytes, so the lowercase hex is 32 characters, inside the 32..64 the
            // pattern allows.
            var hashHex = Convert.ToHexString(md5.Hash!).ToLowerInvariant();

            // For example a 2,048-byte file gives the 32 hex characters, a colon and "2048".
            var localMediaKey = string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{hashHex}:{length}");

            // STEP 3 — Regex validation. A mismatch is a contract violation: log
            // and emit IoError rather than a corrupt Ok.
            if (!LocalMediaKeyConstants.Pattern.IsMatch(localMediaKey))
            {
                _log.LogError(
                    "Computed localMediaKey {Key} does not match contract regex",
                    localMediaKey);
                return new LocalMediaKeyResult.IoError(
                    "Internal error: computed key violates contract");
            }

            // A head of only zero bytes cannot be probed; report it as Ok with a CantOpen marker.
            if (buffer.AsSpan(0, bytesRead).IndexOfAnyExcept((byte)0) < 0)
            {
                // Width and Height stay 0 and the probe step is skipped, but the key is still
                // returned.
                return new LocalMediaKeyResult.Ok(
                    localMediaKey,
                    contentType, length, Width: 0, Height: 0,
                    CantOpen: "its start is blank (all zeros)");
            }

            // STEP 4 — Resolution probe, branching on ContentType, never on extension again.
            var (width, height, cantOpen) =
                await ProbeDimensionsAsync(contentType, filePath, buffer, bytesRead, cancellationToken)
                    .ConfigureAwait(false);

            // cantOpen comes from ffprobe for videos and is null for images.
            return new LocalMediaKeyResult.Ok(localMediaKey, contentType, length,
                                              width, height, cantOpen);
        }
    }

    private async Task<(int Width, int Height, string? CantOpen)> ProbeDimensionsAsync(
        string contentType, string filePath, byte[] buffer, int bytesRead,
        CancellationToken ct)
    {
        if (contentType.StartsWith(VideoContentTypePrefix, StringComparison.OrdinalIgnoreCase))
        {
            var probe = await _ffprobe.InspectAsync(filePath, ct).ConfigureAwait(false);
            return (probe.Width, probe.Height, probe.CantOpen);
        }

        if (!contentType.StartsWith(ImageContentTypePrefix, StringComparison.OrdinalIgnoreCase))
            return (0, 0, null);

        // Only the first 64 KiB slice already read is used; the file is not re-read.
        try
        {
            // ToArray copies only the bytesRead prefix, so Identify never sees the unused zero
            // tail of the buffer.
            var info = Image.Identify(buffer.AsSpan(0, bytesRead).ToArray());
            if (info is null)
                return (0, 0, null);

            // Swap width and height when the EXIF Orientation value is in 5..8
            // (the four 90°-rotation values).
            return IsRotated90(info)
                ? (info.Height, info.Width, null)
                : (info.Width, info.Height, null);
        }
        catch (UnknownImageFormatException)
        {
            // An unrecognized or damaged header gives 0x0 with no CantOpen text, unlike the
            // all-zero case.
            return (0, 0, null);
        }
        catch (InvalidImageContentException)
        {
            return (0, 0, null);
        }
    }

    /// <summary>
    /// Any exception while reading the EXIF tag counts as not rotated, so a malformed profile
    /// cannot fail the probe.
    /// </summary>
    private static bool IsRotated90(IImageInfo info)
    {
        try
        {
            var profile = info.Metadata.ExifProfile;
            if (profile is not null
                && profile.GetValue(ExifTag.Orientation) is { } tagValue)
            {
                var orientation = tagValue.Value;
                // For example orientation 6 turns a 4000x3000 header into 3000 wide by 4000 tall.
                return orientation >= 5 && orientation <= 8;
            }
        }
        catch (Exception)
        {
            return false;
        }
        return false;
    }

    internal static string NormalizeRelativePath(string watchFolderRoot, string filePath)
    {
        var relative = Path.GetRelativePath(watchFolderRoot, filePath);
        // For example root C:\watch and file C:\watch\Sub\IMG.JPG give "sub/img.jpg", so case and
        // separator differences do not change the key.
        return relative.Replace('\\', '/').ToLowerInvariant();
    }
}

public static partial class LocalMediaKeyConstants
{
    /// <summary>
    /// Holds the same text the generated regex is built from; the two must stay identical, and
    /// \d{1,15} caps lengths at 15 digits.
    /// </summary>
    public const string PatternLiteral = @"^[a-f0-9]{32,64}:\d{1,15}$";

    [System.Text.RegularExpressions.GeneratedRegex(
        @"^[a-f0-9]{32,64}:\d{1,15}$")]
    private static partial System.Text.RegularExpressions.Regex BuildPattern();

    public static System.Text.RegularExpressions.Regex Pattern { get; } = BuildPattern();

    /// <summary>
    /// 64 KiB; it sets the read buffer, the minimum read and the FileStream buffer, so changing it
    /// changes every key.
    /// </summary>
    public const int HashHeadBytes = 65536;
}
