using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.Services.Updates;

/// <summary>
/// Finds out, twenty seconds after the booth starts and every six hours after
/// that, whether SysaVan has a newer Windows build than this one.
/// </summary>
/// <remarks>
/// This is the whole of that job: ask the feed, compare, and hand an
/// <see cref="UpdateOffer"/> to the notice. Nothing here installs anything.
/// A booth that finds no update, or cannot reach the feed, says nothing at all.
/// </remarks>
public sealed class UpdateCheckService : IHostedService, IAsyncDisposable
{
    public const string HttpClientName = "SysaVan.Updates";

    /// <summary>Both version feeds.</summary>
    public static readonly Uri StableFeed = new("https://downloads.sysavan.example/windows/latest/version.json");

    public static readonly Uri BetaFeed = new("https://downloads.sysavan.example/windows/beta/version.json");

    /// <summary>Lets the network settle after a reboot before the first ask.</summary>
    public static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(20);

    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    /// <summary>Bullets a booth displays, at most. A long list belongs on the site.</summary>
    internal const int MaxNotes = 5;

    /// <summary>One bullet, in characters, before it is cut off.</summary>
    internal const int MaxNoteLength = 160;

    /// <summary>
    /// More than enough for a version and a handful of bullets; anything
    /// bigger is not our file.
    /// </summary>
    internal const int MaxFeedBytes = 16 * 1024;

    private readonly IHttpClientFactory _http;
    private readonly UpdateNotice _notice;
    private readonly TimeProvider _time;
    private readonly ILogger<UpdateCheckService> _log;
    private readonly string _currentText;
    private readonly ReleaseVersion _current;
    private readonly CancellationTokenSource _stopCts = new();
    private Task? _runner;

    public UpdateCheckService(IHttpClientFactory http, UpdateNotice notice, TimeProvider time,
        ILogger<UpdateCheckService> log)
        : this(http, notice, time, log, AppVersion.Current)
    {
    }

    internal UpdateCheckService(IHttpClientFactory http, UpdateNotice notice, TimeProvider time,
        ILogger<UpdateCheckService> log, string currentVersion)
    {
        _http = http;
        _notice = notice;
        _time = time;
        _log = log;
        _currentText = currentVersion;
        // A version that fails to parse or is marked unreleased leaves _current null, and both
        // StartAsync and CheckOnceAsync read null as "check off".
        _current = ReleaseVersion.TryParse(currentVersion, out var parsed) && !parsed.IsUnreleased
            ? parsed : null!;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A build that did not come out of the release pipeline knows nothing
        // about releases. No pretend version: the check is off.
        if (_current is null)
        {
            _log.LogInformation("Update check off: {Version} isn't a release build", _currentText);
            return Task.CompletedTask;
        }
        // ??= keeps a second StartAsync from starting a second loop. CancellationToken.None is
        // passed because the startup token must not cancel the loop, only _stopCts should.
        _runner ??= Task.Run(() => RunAsync(_stopCts.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Stop may come after DisposeAsync, so a disposed token source is ignored rather than
        // thrown from shutdown.
        try { _stopCts.Cancel(); }
        catch (ObjectDisposedException) { }
        if (_runner is null)
        {
            return;
        }
        // The host's token only bounds how long shutdown waits; the runner itself ends through
        // _stopCts.
        try { await _runner.WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    public ValueTask DisposeAsync()
    {
        _stopCts.Dispose();
        return ValueTask.CompletedTask;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            // Delays go through the injected TimeProvider, so a test clock can move the first
            // check and the six-hour interval forward.
            await Task.Delay(FirstCheckDelay, _time, ct).ConfigureAwait(false);
            while (!ct.IsCancellationRequested)
            {
                var offer = await CheckOnceAsync(ct).ConfigureAwait(false);
                if (offer is not null)
                {
                    // Only a newer version reaches the notice; no update, or an unreadable feed,
                    // shows nothing.
                    _notice.Show(offer);
                }
                await Task.Delay(CheckInterval, _time, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Host is stopping.
        }
        catch (Exception ex)
        {
            // A booth that quietly stopped checking forever is worse than one
            // that says so once.
            _log.LogWarning(ex, "Update check stopped");
        }
    }

    /// <summary>One ask. <c>null</c> when there is no update, or the feed cannot be read.</summary>
    internal async Task<UpdateOffer?> CheckOnceAsync(CancellationToken ct)
    {
        if (_current is null)
        {
            return null;
        }
        // Stable is the source of truth for ordinary booths; a pre-release
        // booth also asks the beta feed and takes whichever names the newer
        // version.
        var best = await ReadFeedAsync(StableFeed, ct).ConfigureAwait(false);
        var fromBeta = false;
        // Only a pre-release booth reads the beta feed. If stable fails, beta alone can still win;
        // on equal versions stable is kept, since beta must be strictly newer.
        if (_current.IsPreRelease)
        {
            var beta = await ReadFeedAsync(BetaFeed, ct).ConfigureAwait(false);
            if (beta is not null && (best is null || beta.Version.IsNewerThan(best.Version)))
            {
                best = beta;
                fromBeta = true;
            }
        }
        // Equal or older is not an offer. For example, a booth on 2.4.0 offered 2.4.0 gets null.
        if (best is null || !best.Version.IsNewerThan(_current))
        {
            return null;
        }
        _log.LogInformation("Update available: {New} (this booth runs {Current})", best.Version, _current);
        // FromBeta decides which download link the notice later opens.
        return new UpdateOffer(best.Version.ToString(), fromBeta, best.Notes);
    }

    private async Task<FeedEntry?> ReadFeedAsync(Uri feed, CancellationToken ct)
    {
        try
        {
            // ResponseHeadersRead leaves the body unbuffered, so the byte cap below is the only
            // limit on how much gets read.
            using var response = await _http.CreateClient(HttpClientName)
                .GetAsync(feed, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _log.LogDebug("Update feed {Feed} answered {Status}", feed, (int)response.StatusCode);
                return null;
            }
            // Read one byte past the cap, so a too-big answer is told apart
            // from an exact one.
            var buffer = new byte[MaxFeedBytes + 1];
            var read = 0;
            var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using (body.ConfigureAwait(false))
            {
                int chunk;
                // The loop stops at MaxFeedBytes + 1 bytes (16385) even when the stream has more,
                // so a huge answer is never read whole.
                while (read < buffer.Length &&
                    (chunk = await body.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false)) > 0)
                {
                    read += chunk;
                }
            }
            if (read > MaxFeedBytes)
            {
                _log.LogDebug("Update feed {Feed} is too big", feed);
                return null;
            }
            // Malformed JSON throws here and is caught below as an unreadable feed.
            var parsed = JsonSerializer.Deserialize<VersionFeed>(buffer.AsSpan(0, read));
            if (!ReleaseVersion.TryParse(parsed?.Version, out var version))
            {
                _log.LogDebug("Update feed {Feed} has no usable version", feed);
                return null;
            }
            return new FeedEntry(version, CleanNotes(parsed!.Notes));
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Offline, or a transient error from the CDN: one dropped check and
            // the next works.
            _log.LogDebug("Update feed {Feed} unreadable ({Error})", feed, ex.GetType().Name);
            return null;
        }
    }

    /// <remarks>
    /// Text the booth will show: blank lines out, inner whitespace collapsed,
    /// a cap on how many bullets and how long each one runs. Rows that clean
    /// to nothing are skipped rather than shown as blank bullets.
    /// </remarks>
    internal static IReadOnlyList<string> CleanNotes(IReadOnlyList<string>? notes)
    {
        if (notes is null)
        {
            return [];
        }
        var clean = new List<string>();
        foreach (var note in notes)
        {
            // Splitting on null splits on every whitespace character, so tabs and line breaks
            // inside a bullet become single spaces.
            var oneLine = string.Join(' ', (note ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            if (oneLine.Length == 0)
            {
                continue;
            }
            // Cut to 159 characters plus an ellipsis, for 160 in all. Trailing spaces are trimmed
            // first, so the result can be shorter.
            clean.Add(oneLine.Length <= MaxNoteLength ? oneLine : oneLine[..(MaxNoteLength - 1)].TrimEnd() + "…");
            // Counts kept bullets only, so skipped blank rows do not use up any of the five
            // places.
            if (clean.Count == MaxNotes)
            {
                break;
            }
        }
        return clean;
    }

    private sealed record FeedEntry(ReleaseVersion Version, IReadOnlyList<string> Notes);

    /// <remarks>The shape of the feed file.</remarks>
    private sealed class VersionFeed
    {
        [JsonPropertyName("version")] public string? Version { get; init; }

        [JsonPropertyName("notes")] public List<string>? Notes { get; init; }
    }
}
