using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// The movie presets the camera opens on, unless its profile already holds a value.
/// </summary>
public static class CameraMovieValues
{
    public const string IsoAuto = "Auto";

    public const string VideoShutter = "1/60";
    public const string BoomerangShutter = "1/125";
    public const string SlowmoShutter = "1/250";

    /// <summary>
    /// The values for a movie <paramref name="purpose"/>: the movie set, then the profile's
    /// own movie values over it. Any purpose other than slowmo and boomerang runs the video
    /// shutter.
    /// </summary>
    public static IReadOnlyDictionary<string, string> For(CameraProfile profile, string purpose)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Ordinal keys, so "ISO" and "iso" would be two entries and a profile key must match
        // exactly.
        Dictionary<string, string> values = new(StringComparer.Ordinal)
        {
            ["iso"] = IsoAuto,
            ["shutterSpeed"] = purpose switch
            {
                "slowmo" => SlowmoShutter,
                "boomerang" => BoomerangShutter,
                _ => VideoShutter
            }
        };
        // Profile values go on last and win: a profile shutterSpeed of "1/100" replaces "1/250"
        // even for slowmo.
        if (profile.MovieValues is not null)
        {
            foreach (KeyValuePair<string, string> value in profile.MovieValues)
            {
                // The indexer adds or overwrites, so profile keys outside iso and shutter speed
                // are passed on too.
                values[value.Key] = value.Value;
            }
        }
        return values;
    }
}
