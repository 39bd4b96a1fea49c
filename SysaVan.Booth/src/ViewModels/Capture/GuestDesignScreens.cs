using System.IO;

using Microsoft.Extensions.Logging;

using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Studio;

using WpfImaging = System.Windows.Media.Imaging;

namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>
/// The guest display's design screens, drawn once and reused every time.
///
/// Drawing one from the studio's own settings again each time the guest display settled on the same
/// step read every picture afresh.  Keeping them, like the capture view's chrome, draws each once.
/// </summary>
public sealed class GuestDesignScreens
{
    /// <summary>
    /// Keyed by the display as well as the screen, so two guest displays of different sizes each
    /// get a screen drawn for their own.
    /// </summary>
    private readonly Dictionary<(StudioScreenKey Screen, GuestDisplayInfo? Display), GuestDesignScreen> _screens = [];
    private StudioPreset? _preset;
    private (GuestDisplayInfo? Display, GuestStaffSpot Spot)? _staffSpot;

    // Every picture there is to show, decoded once.
    // Deliberately OrdinalIgnoreCase: a studio's pictures are few, and matching the file system's
    // case-insensitivity avoids showing the same picture twice under two names.
    private Dictionary<string, Decoded> _pictures = new(StringComparer.OrdinalIgnoreCase);

    // The pictures the last studio used are kept one more change, in case the guest display is
    // turned off and on again, but not for ever: a studio's assets age in there otherwise.
    private Dictionary<string, Decoded> _before = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The screen for step <paramref name="kind" />, drawn once and reused thereafter.</summary>
    /// <remarks>The steps, not the studio's own names for them: the capture view asks for those.</remarks>
    public GuestDesignScreen For(StudioPreset preset, string kind, GuestDisplayInfo? display, ILogger log) =>
        For(preset, StudioScreenKey.Step(kind), display, log);

    /// <param name="screen">What to show.  A step's own screen, or <see cref="StudioScreenKey.Welcome" /> and the rest.</param>
    public GuestDesignScreen For(StudioPreset preset, StudioScreenKey screen, GuestDisplayInfo? display, ILogger log)
    {
        Use(preset);
        // A miss draws the screen and keeps it until the preset changes; a second ask for the same
        // step and display is a lookup.
        if (!_screens.TryGetValue((screen, display), out GuestDesignScreen? drawn))
        {
            drawn = GuestDesignScreen.For(preset, screen, display, log, Read);
            _screens.Add((screen, display), drawn);
        }
        return drawn;
    }

    /// <inheritdoc cref="GuestStaffSpot.For" />
    public GuestStaffSpot StaffSpot(StudioPreset preset, GuestDisplayInfo? display, ILogger log)
    {
        Use(preset);
        // Only one staff spot is kept: asking for another display draws it afresh and replaces the
        // one held.
        if (_staffSpot is not { } staffSpot || staffSpot.Display != display)
        {
            _staffSpot = (display, GuestStaffSpot.For(preset, display, log, Read));
        }
        return _staffSpot.Value.Spot;
    }

    private void Use(StudioPreset preset)
    {
        // Compared by reference, not by value: a preset object handed in anew counts as a change
        // even if its settings match.
        if (ReferenceEquals(preset, _preset))
        {
            return;
        }
        _preset = preset;
        // Screens drawn from the old preset are dropped, but its pictures move to `_before`, so
        // one unchanged picture needn't be decoded again.
        _screens.Clear();
        _staffSpot = null;
        // Whatever `_before` held from two changes ago goes here, so pictures survive exactly one
        // change of preset.
        _before = _pictures;
        _pictures = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The studio's own picture, decoded once: an unchanged one from the last studio is kept rather
    /// than read again, and so is one already decoded for this studio.  Only one the studio has
    /// since changed is read from disk afresh.
    /// </summary>
    private WpfImaging.BitmapSource Read(string path)
    {
        FileInfo file = new(path);
        if (!file.Exists)
        {
            // Not there: left to the decoder, and nothing is kept.
            return GuestDesignScreen.Decode(path);
        }
        (var length, DateTime changed) = (file.Length, file.LastWriteTimeUtc);
        // Looked up in this studio's pictures first, then the last studio's; either only counts if
        // its size and write time still match the file.
        if ((_pictures.TryGetValue(path, out Decoded? decoded) || _before.TryGetValue(path, out decoded))
            && decoded.Stamp == (length, changed))
        {
            // Copied into `_pictures` so it outlives the next change of preset too.
            _pictures[path] = decoded;
            return decoded.Picture;
        }
        WpfImaging.BitmapSource picture = GuestDesignScreen.Decode(path);
        _pictures[path] = new((length, changed), picture);
        return picture;
    }

    /// <summary>
    /// Length and last write time together stand for the file's contents: a file rewritten with
    /// either changed is decoded again.
    /// </summary>
    private sealed record Decoded((long Length, DateTime Changed) Stamp, WpfImaging.BitmapSource Picture);
}
