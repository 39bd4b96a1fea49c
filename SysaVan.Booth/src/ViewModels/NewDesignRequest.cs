/*
 * Immutable records that bundle an event's identifiers, watch folder, picked media files and an
 * optional asynchronous print callback into one request.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// Print may be null; when set, it takes a list of strings and asynchronously yields a single
/// string.
/// </summary>
public sealed record NewDesignRequest(
    string EventId,
    string WatchFolder,
    string? EventName,
    bool IsPastEvent,
    IReadOnlyList<NewDesignPick> Picks,
    string? PrintLine,
    Func<IReadOnlyList<string>, Task<string>>? Print);

public sealed record NewDesignPick(string LocalMediaKey, string FilePath);
