using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace SysaVan.Cloud.StandIn;

/// <summary>The stand-in cloud's routes (see Program.cs).</summary>
public static class StandInCloud
{
    public const string DefaultUrl = "http://127.0.0.1:5080";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(DefaultUrl);
        builder.Services.AddSingleton<CloudState>();
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var cloud = app.Services.GetRequiredService<CloudState>();
        var v1 = "/api/v1";

        app.MapGet(v1 + "/health", () => Results.Ok(new { status = "ok" }));

        // Dashboard side: what an operator does on the web.
        app.MapPost("/dashboard/pair-codes", () => Results.Ok(new { code = cloud.IssuePairCode() }));
        app.MapPost("/dashboard/events", (JsonObject body) => Results.Ok(new { id = cloud.CreateEvent(body).Id }));
        app.MapPatch("/dashboard/events/{eventId}", (string eventId, JsonObject body) =>
            cloud.EditEvent(eventId, body) is { } e ? Results.Ok(new { id = e.Id, version = e.Version }) : Error(404, "event_not_found", "Event not found"));
        app.MapPost("/dashboard/companies/{companyId}/capture", (string companyId, JsonObject body) =>
            Results.Ok(new { captureEnabled = cloud.CaptureEnabled[companyId] = (bool?)body["enabled"] ?? false }));
        app.MapPost("/dashboard/devices/{deviceId}/show-guest-screens", (string deviceId, JsonObject body) =>
            cloud.Devices.Values.FirstOrDefault(d => d.Id == deviceId) is { } d && (string?)body["eventId"] is { Length: > 0 } eventId
                ? Results.Ok(new { requestId = (d.PendingShow = new ShowRequest(Guid.NewGuid().ToString("N"), eventId)).RequestId })
                : Error(404, "not_found", "No such device or event"));
        app.MapPost("/dashboard/events/{eventId}/media/{mediaId}/variants", (string eventId, string mediaId, JsonObject body) =>
            cloud.MakeVariant(eventId, mediaId, (string?)body["variantType"] ?? "ai_style") is { } v
                ? Results.Ok(new { mediaId = v.Id, localMediaKey = v.LocalMediaKey })
                : Error(404, "media_not_found", "No such media"));

        app.MapPost(v1 + "/device-auth/pair", (JsonObject body) =>
            cloud.Pair((string?)body["code"], (string?)body["installId"], (string?)body["deviceName"]) is { } d
                ? Results.Ok(new { token = d.Token, device = new { id = d.Id, companyId = d.CompanyId, deviceName = d.Name } })
                : Error(400, "invalid_code", "Invalid or expired pairing code"));

        var device = app.MapGroup(v1).AddEndpointFilter(async (ctx, next) =>
        {
            var http = ctx.HttpContext;
            var token = http.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : null;
            if (token is null || !cloud.Devices.TryGetValue(token, out var d))
                return Error(401, "unauthorized", "Sign in again");
            http.Items["device"] = d;
            var path = http.Request.Path.Value ?? string.Empty;
            // The heartbeat and sign-out answer an unpaid booth too; the heartbeat carries the watermark.
            if (!cloud.Paid && path.Contains("/devices/me/"))
                return Error(402, "subscription_required", "Subscription required");
            return await next(ctx);
        });

        device.MapPost("/device-auth/signout", (HttpContext ctx) =>
        {
            cloud.Devices.TryRemove(Dev(ctx).Token, out _);
            return Results.NoContent();
        });
        device.MapPost("/device-auth/heartbeat", (HttpContext ctx, JsonObject body) =>
        {
            var d = Dev(ctx);
            d.LastHeartbeat = body;
            // A show request goes out on one heartbeat only.
            var show = Interlocked.Exchange(ref d.PendingShow, null);
            var version = cloud.Events.GetValueOrDefault((string?)body["currentEventId"] ?? "")?.Version;
            return Results.Ok(new
            {
                device = new { id = d.Id, deviceName = d.Name }, trialWatermark = !cloud.Paid,
                captureEnabled = cloud.CaptureEnabled.GetValueOrDefault(d.CompanyId),
                showGuestScreens = show is null ? null : new { requestId = show.RequestId, eventId = show.EventId },
                eventVersion = version,
            });
        });

        device.MapGet("/devices/me/events", (string? tz) =>
        {
            var zone = TimeZoneInfo.TryFindSystemTimeZoneById(tz ?? "UTC", out var z) ? z : TimeZoneInfo.Utc;
            var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).DateTime);
            return Results.Ok(new
            {
                events = cloud.Events.Values.Where(e => e.Date == today).Select(e => new
                {
                    id = e.Id, name = e.Name, eventDate = e.Date.ToString("yyyy-MM-dd"), type = e.Type, lastSyncedAt = e.LastSyncedAt,
                }),
            });
        });

        device.MapGet("/devices/me/events/{eventId}/sync", (HttpContext ctx, string eventId) =>
        {
            if (!cloud.Events.TryGetValue(eventId, out var e)) return Error(404, "event_not_found", "Event not found");
            e.LastSyncedAt = DateTimeOffset.UtcNow;
            var start = e.Date.ToDateTime(TimeOnly.MinValue);
            return Results.Ok(new
            {
                @event = new { id = e.Id, name = e.Name, shortCode = e.ShortCode, type = e.Type, startDate = start, endDate = start.AddDays(1).AddTicks(-1),
                    publicGalleryUrl = $"{Base(ctx)}/g/{e.ShortCode}", sharingStationUrl = $"{Base(ctx)}/s/{e.ShortCode}" },
                branding = e.Branding,
                assets = e.Assets.Select(a => new { logicalName = a.Key, contentType = cloud.Objects[a.Value].ContentType, url = cloud.SignGet(Base(ctx), a.Value) }),
                syncedAt = e.LastSyncedAt,
                trialWatermark = !cloud.Paid,
                eventVersion = e.Version,
                removedMedia = Array.Empty<object>(),
            });
        });

        device.MapPost("/devices/me/media/upload-url", (HttpContext ctx, JsonObject body) =>
        {
            var eventId = (string?)body["eventId"] ?? string.Empty;
            var key = (string?)body["localMediaKey"] ?? string.Empty;
            var contentType = (string?)body["contentType"] ?? string.Empty;
            var size = (long?)body["fileSize"] ?? 0;
            if (!cloud.Events.ContainsKey(eventId)) return Error(404, "event_not_found", "Event not found");
            if (key.Length == 0 || contentType.Length == 0 || size <= 0) return Error(400, "validation_error", "localMediaKey, contentType and fileSize are required");
            var media = cloud.Media.GetOrAdd((eventId, key), _ => new Media(Guid.NewGuid().ToString(), eventId, key, $"media/{eventId}/{Guid.NewGuid():N}")
                { FileName = (string?)body["fileName"] ?? "file", AiVideo = (string?)body["aiVideo"] });
            if (media.Confirmed)
                return Results.Ok(new { alreadyUploaded = true, cloudMediaId = media.Id, s3Key = media.S3Key });
            var (url, expiresAt) = cloud.SignPut(Base(ctx), media.S3Key, contentType, size);
            return Results.Ok(new
            {
                uploadUrl = url, s3Key = media.S3Key, method = "PUT", headers = new Dictionary<string, string> { ["Content-Type"] = contentType },
                expiresAt, alreadyUploaded = false, cloudMediaId = media.Id,
            });
        });
        device.MapPost("/devices/me/media/confirm", (JsonObject body) =>
        {
            if (!cloud.Media.TryGetValue(((string?)body["eventId"] ?? "", (string?)body["localMediaKey"] ?? ""), out var media))
                return Error(404, "media_not_found", "No upload was reserved for this media");
            if (!cloud.Objects.TryGetValue(media.S3Key, out var obj)) return Error(422, "upload_not_found", "The file is not in storage");
            var already = media.Confirmed;
            media.Confirmed = true;
            return Results.Ok(new
            {
                cloudMediaId = media.Id, fileSize = obj.Bytes.Length, uploadedAt = obj.StoredAt, alreadyConfirmed = already,
                status = "ready", contentType = obj.ContentType,
            });
        });
        device.MapPost("/devices/me/media/speed-test-url", (HttpContext ctx, JsonObject body) =>
        {
            var size = (int?)body["sizeBytes"] ?? 1_000_000;
            var key = $"speed-test/{Guid.NewGuid():N}";
            var (url, _) = cloud.SignPut(Base(ctx), key, "application/octet-stream", size);
            return Results.Ok(new { url, key, sizeBytes = size, expiresInSec = (int)cloud.UrlLifetime.TotalSeconds });
        });

        device.MapGet("/devices/me/events/{eventId}/media-variants", (HttpContext ctx, string eventId, string? since) =>
        {
            if (!cloud.Events.ContainsKey(eventId)) return Error(404, "event_not_found", "Event not found");
            var all = cloud.Media.Values.Where(m => m.EventId == eventId && m.ParentMediaId is not null).OrderBy(m => m.Seq).ToList();
            var start = 0;
            if (since is not null && (!int.TryParse(since, out start) || start < 0 || start > all.Count))
                return Error(400, "invalid_cursor", "Invalid cursor");
            var page = all.Skip(start).Take(CloudState.PageSize).ToList();
            return Results.Ok(new
            {
                variants = page.Select(v => new
                {
                    mediaId = v.Id, parentMediaId = v.ParentMediaId, variantType = v.VariantType, signedUrl = cloud.SignGet(Base(ctx), v.S3Key),
                    localMediaKey = v.LocalMediaKey, fileName = v.FileName, contentType = cloud.Objects[v.S3Key].ContentType,
                }),
                nextCursor = start + page.Count < all.Count ? (start + page.Count).ToString() : null,
            });
        });
        device.MapGet("/devices/me/events/{eventId}/media-transform-failures", (string eventId) =>
            Results.Ok(new { failures = cloud.Failures.GetValueOrDefault(eventId) ?? [] }));
        device.MapPost("/devices/me/events/{eventId}/media-transform-failures/retry", (string eventId, JsonObject body) =>
        {
            var ids = body["mediaIds"]?.AsArray().Select(n => (string?)n).ToList() ?? [];
            var failures = cloud.Failures.GetValueOrDefault(eventId) ?? [];
            var enqueued = failures.RemoveAll(f => ids.Contains((string?)f["sourceMediaId"]));
            return Results.Ok(new { requested = ids.Count, enqueued, skippedNonRecoverable = 0, insufficientCredits = false });
        });
        device.MapGet("/devices/me/events/{eventId}/ai-video-states", (string eventId, string? ids) =>
        {
            var wanted = (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            var media = cloud.Media.Values.Where(m => m.EventId == eventId && wanted.Contains(m.Id.ToLowerInvariant()) && m.AiVideo is not null);
            return Results.Ok(new
            {
                states = media.Select(m => new
                {
                    mediaId = m.Id,
                    state = cloud.Media.Values.Any(v => v.ParentMediaId == m.Id && v.VariantType == "ai_video") ? "ready" : "making",
                }),
            });
        });

        foreach (var kind in new[] { "sms", "email", "qr", "ai-collection" })
        {
            device.MapPost("/devices/me/share/" + kind, (JsonObject body) =>
            {
                var id = Guid.NewGuid().ToString();
                cloud.Shares.Enqueue((kind, body));
                var shortCode = kind is "qr" or "ai-collection" ? id[..8] : null;
                return Results.Ok(new { success = true, queued = shortCode is null ? 1 : 0, logIds = shortCode is null ? new[] { id } : [], shareShortCode = shortCode });
            });
        }

        // Presigned storage: only a URL this cloud signed, unexpired, for the exact type and size.
        app.MapPut("/storage/{**key}", async (HttpContext ctx, string key, string? sig) =>
        {
            if (sig is null || !cloud.Signatures.TryGetValue(sig, out var s) || s.Key != key || s.Method != "PUT")
                return S3Error(403, "SignatureDoesNotMatch", "The request signature we calculated does not match");
            if (s.ExpiresAt < DateTimeOffset.UtcNow) return S3Error(403, "AccessDenied", "Request has expired");
            if (ctx.Request.ContentType != s.ContentType || ctx.Request.ContentLength != s.Size)
                return S3Error(403, "SignatureDoesNotMatch", "Content-Type or Content-Length differs from the signed request");
            using var buffer = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(buffer);
            cloud.Objects[key] = new StoredObject(buffer.ToArray(), s.ContentType, DateTimeOffset.UtcNow);
            return Results.Ok();
        });
        app.MapGet("/storage/{**key}", (string key, string? sig) =>
        {
            if (sig is null || !cloud.Signatures.TryGetValue(sig, out var s) || s.Key != key || s.Method != "GET")
                return S3Error(403, "SignatureDoesNotMatch", "The request signature we calculated does not match");
            if (s.ExpiresAt < DateTimeOffset.UtcNow) return S3Error(403, "AccessDenied", "Request has expired");
            return cloud.Objects.TryGetValue(key, out var obj)
                ? Results.Bytes(obj.Bytes, obj.ContentType)
                : S3Error(404, "NoSuchKey", "The specified key does not exist.");
        });

        return app;
    }

    private static string Base(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

    private static Device Dev(HttpContext ctx) => (Device)ctx.Items["device"]!;

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { code, message, error = message }, statusCode: status);

    private static IResult S3Error(int status, string code, string message) =>
        Results.Text($"<?xml version=\"1.0\" encoding=\"UTF-8\"?><Error><Code>{code}</Code><Message>{message}</Message></Error>",
            "application/xml", statusCode: status);
}

/// <summary>Everything the stand-in was sent, in memory.</summary>
public sealed class CloudState
{
    public const int PageSize = 50;
    private long _seq;

    /// <summary>Unpaid until a test says otherwise.</summary>
    public bool Paid { get; private set; }

    /// <summary>For tests only: the booth's subscription is paid (true) or lapsed (false).</summary>
    public void SetPaid(bool paid) => Paid = paid;

    /// <summary>How long a presigned URL stays good.</summary>
    public TimeSpan UrlLifetime { get; set; } = TimeSpan.FromMinutes(15);

    public ConcurrentDictionary<string, byte> PairCodes { get; } = new();
    public ConcurrentDictionary<string, Device> Devices { get; } = new();
    public ConcurrentDictionary<string, CloudEvent> Events { get; } = new();
    public ConcurrentDictionary<(string EventId, string LocalMediaKey), Media> Media { get; } = new();
    public ConcurrentDictionary<string, StoredObject> Objects { get; } = new();
    public ConcurrentDictionary<string, Signature> Signatures { get; } = new();
    public ConcurrentDictionary<string, List<JsonObject>> Failures { get; } = new();
    /// <summary>The dashboard's capture switch, per company; off until turned on.</summary>
    public ConcurrentDictionary<string, bool> CaptureEnabled { get; } = new();
    public ConcurrentQueue<(string Kind, JsonObject Body)> Shares { get; } = new();

    public string IssuePairCode()
    {
        // The booth's pair screen takes only these characters (no 0/O, 1/I), as the dashboard issues them.
        var code = new string(Enumerable.Range(0, 6).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[Random.Shared.Next(32)]).ToArray());
        PairCodes[code] = 0;
        return code;
    }

    /// <summary>A code pairs once; the device gets a fresh token.</summary>
    public Device? Pair(string? code, string? installId, string? deviceName)
    {
        if (code is null || !PairCodes.TryRemove(code.ToUpperInvariant(), out _) || string.IsNullOrEmpty(installId)) return null;
        var device = new Device(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString(), "company-1", installId) { Name = deviceName ?? "" };
        Devices[device.Token] = device;
        return device;
    }

    /// <summary>
    /// Body: <c>{ name, type?, date? (yyyy-MM-dd, default today UTC), branding? {..}, assets? [{ logicalName, contentType, base64 }] }</c>.
    /// </summary>
    public CloudEvent CreateEvent(JsonObject body)
    {
        var id = Guid.NewGuid().ToString();
        var e = new CloudEvent(id, (string?)body["name"] ?? "Event", (string?)body["type"] ?? "share",
            DateOnly.TryParse((string?)body["date"], out var d) ? d : DateOnly.FromDateTime(DateTime.UtcNow), id[..6].ToUpperInvariant())
        { Branding = body["branding"]?.DeepClone() as JsonObject ?? [], Version = NewVersion() };
        foreach (var asset in body["assets"]?.AsArray() ?? [])
        {
            var key = $"assets/{id}/{(string?)asset!["logicalName"]}";
            Objects[key] = new StoredObject(Convert.FromBase64String((string?)asset["base64"] ?? ""), (string?)asset["contentType"] ?? "application/octet-stream", DateTimeOffset.UtcNow);
            e.Assets[(string?)asset["logicalName"] ?? "asset"] = key;
        }
        Events[id] = e;
        return e;
    }

    /// <summary>Body: any of <c>{ name, type, branding }</c>; the event gets a new version.</summary>
    public CloudEvent? EditEvent(string eventId, JsonObject body)
    {
        if (!Events.TryGetValue(eventId, out var e)) return null;
        var edited = e with
        {
            Name = (string?)body["name"] ?? e.Name, Type = (string?)body["type"] ?? e.Type,
            Branding = body["branding"]?.DeepClone() as JsonObject ?? e.Branding, Version = NewVersion(),
        };
        Events[eventId] = edited;
        return edited;
    }

    private static string NewVersion() => DateTimeOffset.UtcNow.ToString("O");

    /// <summary>The "AI": a variant of a confirmed photo, its bytes those of the photo.</summary>
    public Media? MakeVariant(string eventId, string mediaId, string variantType)
    {
        var parent = Media.Values.FirstOrDefault(m => m.EventId == eventId && m.Id == mediaId && m.Confirmed);
        if (parent is null || !Objects.TryGetValue(parent.S3Key, out var obj)) return null;
        var id = Guid.NewGuid().ToString("N");
        var variant = new Media(id, eventId, "ai:" + id, $"variants/{eventId}/{id}")
        { ParentMediaId = parent.Id, VariantType = variantType, FileName = variantType + "_" + parent.FileName, Confirmed = true, Seq = Interlocked.Increment(ref _seq) };
        Objects[variant.S3Key] = obj;
        Media[(eventId, variant.LocalMediaKey)] = variant;
        return variant;
    }

    public (string Url, DateTimeOffset ExpiresAt) SignPut(string baseUrl, string key, string contentType, long size)
    {
        var sig = new Signature(key, "PUT", contentType, size, DateTimeOffset.UtcNow + UrlLifetime);
        return (Sign(baseUrl, sig), sig.ExpiresAt);
    }

    public string SignGet(string baseUrl, string key) =>
        Sign(baseUrl, new Signature(key, "GET", null, null, DateTimeOffset.UtcNow + UrlLifetime));

    private string Sign(string baseUrl, Signature sig)
    {
        // The signature is a random token looked up in this process's memory, unlike S3, whose
        // presigned URLs carry a signature computed from the request and a secret key. So here a
        // URL works only while this process runs and holds the token.
        var token = Guid.NewGuid().ToString("N");
        Signatures[token] = sig;
        return $"{baseUrl}/storage/{sig.Key}?sig={token}";
    }
}

public sealed record Device(string Token, string Id, string CompanyId, string InstallId)
{
    public string Name { get; set; } = "";
    public JsonObject? LastHeartbeat { get; set; }
    /// <summary>A request to show the guest screens, waiting for the booth's next heartbeat.</summary>
    public ShowRequest? PendingShow;
}

public sealed record ShowRequest(string RequestId, string EventId);

public sealed record CloudEvent(string Id, string Name, string Type, DateOnly Date, string ShortCode)
{
    public JsonObject Branding { get; init; } = [];
    /// <summary>Changes whenever the dashboard changes the event; the heartbeat and the sync carry it.</summary>
    public string Version { get; init; } = "";
    public Dictionary<string, string> Assets { get; } = new();
    public DateTimeOffset? LastSyncedAt { get; set; }
}

public sealed record Media(string Id, string EventId, string LocalMediaKey, string S3Key)
{
    public string FileName { get; set; } = "";
    public string? AiVideo { get; set; }
    public string? ParentMediaId { get; init; }
    public string? VariantType { get; init; }
    public bool Confirmed { get; set; }
    public long Seq { get; init; }
}

public sealed record StoredObject(byte[] Bytes, string ContentType, DateTimeOffset StoredAt);

public sealed record Signature(string Key, string Method, string? ContentType, long? Size, DateTimeOffset ExpiresAt);
