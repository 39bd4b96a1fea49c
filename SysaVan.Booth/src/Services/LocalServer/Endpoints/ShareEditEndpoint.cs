using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.LocalMediaKey;
using SysaVan.Booth.Services.OfflineStation;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Upload;
using SysaVan.Booth.Services.Variants;
using SixLabors.ImageSharp;

namespace SysaVan.Booth.Services.LocalServer.Endpoints;

/// <summary>
/// <c>POST /local/v1/share-edit</c>: a guest's filtered copy from the sharing page. The body
/// is the JPEG, <c>Content-Type: image/jpeg</c>, the parent's key in the <c>parent</c> query.
/// Answers with the edit's key — the lower-cased MD5 of the bytes and their size,
/// <c>{md5}:{size}</c> — idempotently (the same edit resent is the same key and no second row).
/// </summary>
internal static partial class ShareEditEndpoint
{
    /// <summary>The body ceiling: 25 MB.</summary>
    public const long MaxBytes = 26214400;

    /// <summary>Handles <c>POST /local/v1/share-edit</c> for the guest filter set.</summary>
    public static async Task<IResult> HandleAsync(
        HttpContext http,
        IEventSessionService session,
        IBoothModeStore modeStore,
        ISyncManifestStore manifestStore,
        IUploadQueueRepository uploadRepo,
        IVariantMediaRepository variantRepo,
        IUploadQueuePublisher publisher,
        IAppPaths paths,
        TimeProvider time,
        ILogger logger,
        CancellationToken ct)
    {
        var eventId = session.CurrentEventId;
        // The id becomes a folder under the edits directory, so an id outside 1..80 of letters,
        // digits, '_' and '-' is refused before any path is built.
        if (eventId is null || !SafeFolderName().IsMatch(eventId))
        {
            // No event, or an id that can't safely be used as a folder name.
            if (eventId is not null)
            {
                logger.LogWarning(
                    "Guest edit refused: event id {EventId} can't be a folder name", eventId);
            }

            return Error(Codes.NotReady, StatusCodes.Status503ServiceUnavailable);
        }

        // Offline-station mode refuses edits before the manifest is read, whatever the event's own
        // setting.
        if (modeStore.Current == BoothMode.OfflineStation)
        {
            return Error(Codes.GuestEditOff, StatusCodes.Status403Forbidden);
        }

        var manifest = await manifestStore.ReadAsync(eventId, ct).ConfigureAwait(false);
        var guestEdit = manifest?.Branding.GuestEdit;
        // A null manifest leaves guestEdit null and fails this pattern, so a missing manifest
        // means edits are off.
        if (guestEdit is not { Enabled: true })
        {
            return Error(Codes.GuestEditOff, StatusCodes.Status403Forbidden);
        }

        var parent = http.Request.Query["parent"].ToString();
        if (string.IsNullOrEmpty(parent))
        {
            return Error(Codes.InvalidParent, StatusCodes.Status400BadRequest);
        }

        // The parent must be a still in this event's media — an own capture or a variant;
        // an edit of an edit is refused.
        string parentStem;
        // The two key shapes are told apart by their patterns; a key matching neither is refused
        // as invalid rather than not found.
        if (LocalMediaKeyConstants.Pattern.IsMatch(parent))
        {
            var row = uploadRepo.TryGetByEventAndKey(eventId, parent);
            if (row is null)
            {
                return Error(Codes.ParentNotFound, StatusCodes.Status404NotFound);
            }

            // Only the capture row carries IsGuestEdit; refusing it here keeps edits one level
            // deep.
            if (row.IsGuestEdit || !IsEditableStill(row.ContentType))
            {
                return Error(Codes.InvalidParent, StatusCodes.Status400BadRequest);
            }

            parentStem = Path.GetFileNameWithoutExtension(row.FilePath);
        }
        else if (VariantLocalMediaKeyConstants.Pattern.IsMatch(parent))
        {
            var row = variantRepo.TryGetByKey(eventId, parent);
            if (row is null)
            {
                return Error(Codes.ParentNotFound, StatusCodes.Status404NotFound);
            }

            if (!IsEditableStill(row.ContentType))
            {
                return Error(Codes.InvalidParent, StatusCodes.Status400BadRequest);
            }

            parentStem = Path.GetFileNameWithoutExtension(row.FileName);
        }
        else
        {
            return Error(Codes.InvalidParent, StatusCodes.Status400BadRequest);
        }

        // Edits are always JPEG — any other content type is refused, no transcode.
        if (!string.Equals(
                http.Request.ContentType?.Split(';')[0].Trim(),
                "image/jpeg",
                StringComparison.OrdinalIgnoreCase))
        {
            return Error(Codes.NotJpeg, StatusCodes.Status400BadRequest);
        }

        // A declared length over the ceiling is refused before any byte is read; a missing
        // Content-Length compares as false and is left to the body limit while streaming.
        if (http.Request.ContentLength > MaxBytes)
        {
            return Error(Codes.TooLarge, StatusCodes.Status413PayloadTooLarge);
        }

        // Whole still photos are larger than the server's default body limit, so it is
        // raised to this endpoint's ceiling for this request.
        var sizeFeature = http.Features.Get<IHttpMaxRequestBodySizeFeature>();
        // The feature is read-only once the body has started to be read, so the raise only applies
        // when it is still allowed; otherwise the server's own limit stays.
        if (sizeFeature is not null && !sizeFeature.IsReadOnly)
        {
            sizeFeature.MaxRequestBodySize = MaxBytes;
        }

        var editsDir = Path.Combine(paths.GuestEditsDirectory, eventId);
        Directory.CreateDirectory(editsDir);
        // The temp name is unique per request and dot-prefixed, so concurrent uploads never share
        // a file and a half-written body never has the final name.
        var tempPath = Path.Combine(editsDir, $".incoming-{Guid.NewGuid():N}.tmp");
        string md5;
        long size;
        try
        {
            (md5, size, bool looksLikeJpeg) = await ReceiveAsync(http.Request.Body, tempPath, ct)
                .ConfigureAwait(false);

            // A wrong content type still fails the check: the bytes must open with
            // the SOI marker.
            if (!looksLikeJpeg)
            {
                TryDelete(tempPath);
                return Error(Codes.NotJpeg, StatusCodes.Status400BadRequest);
            }
        }
        catch (BadHttpRequestException ex) when (ex.StatusCode == StatusCodes.Status413PayloadTooLarge)
        {
            // The body ceiling hit mid-stream (no Content-Length on a chunked request):
            // the same 413 from the same limit, just discovered while reading.
            TryDelete(tempPath);
            return Error(Codes.TooLarge, StatusCodes.Status413PayloadTooLarge);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The client hung up mid-upload; the partial body is dropped.
            TryDelete(tempPath);
            logger.LogInformation(
                "Guest edit upload for {ParentKey} aborted by the client", parent);
            // Results.Empty writes nothing; the client has already gone.
            return Results.Empty;
        }
        catch
        {
            // Any other failure still removes the partial file before the exception goes on.
            TryDelete(tempPath);
            throw;
        }

        var key = $"{md5}:{size}";
        // The final name holds the md5, so the same bytes always land on the same path; this is
        // what makes a resend idempotent.
        var finalPath = Path.Combine(editsDir, $"edit-{SafeStem(parentStem)}-{md5}.jpg");

        try
        {
            // Never overwrites: the same md5 means the same bytes, so an existing file
            // already is this edit.
            File.Move(tempPath, finalPath);
        }
        catch (IOException) when (File.Exists(finalPath))
        {
            TryDelete(tempPath); // same md5 = same bytes — the existing file is the edit
        }
        catch
        {
            TryDelete(tempPath);
            throw;
        }

        // Reads the dimensions of the file at rest; an unreadable file is refused like any
        // other non-JPEG (400 not_jpeg).
        IImageInfo? info;
        try
        {
            // Identify reads only the header, so dimensions come without decoding the whole image.
            info = await Image.IdentifyAsync(finalPath, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(
                "Guest edit for {ParentKey} isn't a readable image ({Error})",
                parent, ex.GetType().Name);
            info = null;
        }

        if (info is null)
        {
            // The deleted file may be one an earlier identical upload left, since bad bytes always
            // map to the same path.
            TryDelete(finalPath);
            return Error(Codes.NotJpeg, StatusCodes.Status400BadRequest);
        }

        // The insert returns false for an existing key; the request still answers 201 with the
        // same key.
        var inserted = uploadRepo.TryEnqueueEdit(
            eventId, key, finalPath, size, info.Width, info.Height, parent, time.GetUtcNow());
        logger.LogInformation(
            "Guest edit {Key} of {ParentKey} received ({Size} bytes, {Width}x{Height}){Repeat}",
            key, parent, size, info.Width, info.Height, inserted ? string.Empty : " -- already queued");
        // Published even when the row already existed, so the uploader picks it up again.
        publisher.Publish(eventId);

        return Results.Json(new ShareEditResponse(key), LocalServerJsonOptions.Default, statusCode: StatusCodes.Status201Created);
    }

    /// <summary>
    /// Streams the body to <paramref name="tempPath"/>, hashing 80 KB buffers as they pass.
    /// Also reports whether the leading bytes are a JPEG's (<c>ff d8 ff</c>): the
    /// declared content type is checked against the bytes, not taken on faith.
    /// </summary>
    private static async Task<(string Md5, long Size, bool LooksLikeJpeg)> ReceiveAsync(
        Stream body, string tempPath, CancellationToken ct)
    {
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        var buffer = new byte[80 * 1024];
        // Only the first three bytes are kept, filled across reads, since a read may return fewer
        // than three bytes.
        var head = new byte[3];
        var headLength = 0;
        long size = 0;
        // CreateNew fails if the temp path exists, so a file is never appended to or overwritten.
        await using var file = new FileStream(
            tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 80 * 1024, useAsync: true);
        int read;
        while ((read = await body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            for (var i = 0; i < read && headLength < head.Length; i++)
            {
                head[headLength++] = buffer[i];
            }

            md5.AppendData(buffer, 0, read);
            await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            size += read;
        }

        // A body shorter than three bytes, including an empty one, never looks like a JPEG.
        var looksLikeJpeg = headLength == head.Length
            && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF;
        // Lower-case hex gives the same key the response and file name use, e.g. 32 hex characters
        // then ":" and the byte count.
        return (Convert.ToHexString(md5.GetHashAndReset()).ToLowerInvariant(), size, looksLikeJpeg);
    }

    /// <summary>Any still image except a GIF can be edited.</summary>
    private static bool IsEditableStill(string contentType) =>
        contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
        && !contentType.Equals("image/gif", StringComparison.OrdinalIgnoreCase);

    // The parent's stem for the edit's file name, so the file names where it came from:
    // any character outside the safe class replaced, at most 40 characters, "photo" when empty.
    private static string SafeStem(string stem)
    {
        var safe = UnsafeStemChars().Replace(stem ?? string.Empty, "_");
        // A 55-character stem is cut to its first 40; a stem made of nothing but empty input
        // becomes "photo". Unsafe characters become '_', so length is unchanged before the cut.
        return safe.Length > 40 ? safe[..40] : (safe.Length == 0 ? "photo" : safe);
    }

    [GeneratedRegex("[^A-Za-z0-9_-]")]
    private static partial Regex UnsafeStemChars();

    // An event id must be usable as a folder name, or it could steer the edits folder
    // elsewhere (path traversal).
    [GeneratedRegex("^[A-Za-z0-9_-]{1,80}$")]
    private static partial Regex SafeFolderName();

    private static IResult Error(string code, int status) =>
        Results.Json(new EventEndpoint.ErrorResponse(code), LocalServerJsonOptions.Default, statusCode: status);

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
            // Already gone or locked — the temp file is cleanup, not correctness.
        }
        catch (UnauthorizedAccessException)
        {
            // Same.
        }
    }

    /// <summary>The response a saved edit answers with.</summary>
    public sealed record ShareEditResponse(string Key);

    /// <summary>The endpoint's <c>error</c> codes.</summary>
    public static class Codes
    {
        public const string NotReady = "not_ready";
        public const string GuestEditOff = "guest_edit_off";
        public const string InvalidParent = "invalid_parent";
        public const string ParentNotFound = "parent_not_found";
        public const string NotJpeg = "not_jpeg";
        public const string TooLarge = "too_large";
    }
}
