/*
 * Immutable row for a past event: it stores the given strings and builds the end-date caption
 * once, at construction.
 */
using System.Globalization;

namespace SysaVan.Booth.ViewModels;

public sealed class PastEventRowViewModel
{
    public PastEventRowViewModel(
        string eventId,
        string name,
        string watchFolder,
        string printConfigIds,
        DateTimeOffset? ended,
        DateTimeOffset now)
    {
        EventId = eventId;
        Name = name;
        WatchFolder = watchFolder;
        PrintConfigIds = printConfigIds;
        // The year is left out when the event ended in now's year; with now in 2024, an end of 5
        // March 2023 reads "Ended Mar 5, 2023" in English culture, and null gives "Ended".
        EndedLine = ended is { } end
            ? $"Ended {end.ToString(end.Year == now.Year ? "MMM d" : "MMM d, yyyy", CultureInfo.CurrentCulture)}"
            : "Ended";
    }

    public string EventId { get; }
    public string Name { get; }
    public string WatchFolder { get; }
    public string PrintConfigIds { get; }
    public string EndedLine { get; }

    public override string ToString() => Name;
}
