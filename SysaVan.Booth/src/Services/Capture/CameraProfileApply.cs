using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Capture;

internal static class CameraProfileApply
{
    /// <summary>
    /// Puts <paramref name="profile"/>'s values on the camera in rank order, then by name; a
    /// value already there is left alone. A name the camera does not carry, or one it allows
    /// nothing for, is skipped with a log line. A refused value is skipped and the rest go
    /// on; any other error stops the rest until the next connect.
    /// </summary>
    public static async Task ApplyAsync(ICameraControl camera, CameraProfile profile, string model,
        ILogger log)
    {
        // An empty profile returns before any camera call and logs nothing.
        if (profile.Values.Count == 0)
        {
            return;
        }

        IReadOnlyList<SysaVan.CameraWorker.Ipc.CameraProperty> now;
        try
        {
            // A read failure ends the pass with nothing set; the next connect tries again.
            now = await camera.GetPropertiesAsync().ConfigureAwait(false);
        }
        catch (CameraCommandException ex)
        {
            log.LogWarning("Capture: couldn't read the camera's settings for its profile ({Code}: {Message}); nothing put back",
                ex.Code, ex.Message);
            return;
        }

        var set = 0;
        var same = 0;
        var skipped = 0;
        // Known names go first in the listed order, then the rest alphabetically by ordinal
        // comparison.
        foreach (var name in profile.Values.Keys.OrderBy(Rank).ThenBy(name => name, StringComparer.Ordinal))
        {
            var value = profile.Values[name];
            // Matched against the latest snapshot, which each successful set replaces.
            var current = now.FirstOrDefault(property => property.Name == name);
            if (current is null)
            {
                log.LogInformation(
                    "Capture: the camera has no {Name} now; its profile's '{Value}' waits for the next connect",
                    name, value);
                skipped++;
                continue;
            }
            // An equal value is counted and never sent again, so a repeat apply writes nothing.
            if (current.Value == value)
            {
                same++;
                continue;
            }
            // An empty allowed list means the camera takes no value for this name now, so none is
            // sent.
            if (current.Allowed.Count == 0)
            {
                log.LogInformation(
                    "Capture: the camera takes no {Name} from the booth now (nothing allowed); its profile's '{Value}' is left",
                    name, value);
                skipped++;
                continue;
            }

            try
            {
                // The set returns fresh properties; later names see what this change made
                // reachable or allowed.
                now = await camera.SetPropertyAsync(name, value).ConfigureAwait(false);
                set++;
            }
            catch (CameraCommandException ex) when (Refused(ex.Code))
            {
                log.LogWarning("Capture: the camera refused its profile's {Name} '{Value}' ({Code}: {Message}); skipped",
                    name, value, ex.Code, ex.Message);
                skipped++;
            }
            catch (CameraCommandException ex)
            {
                log.LogWarning(
                    "Capture: couldn't go on with the camera's profile ({Code}: {Message}); the rest wait for the next connect",
                    ex.Code, ex.Message);
                // A non-refusal error ends the pass without the summary line.
                return;
            }
        }
        log.LogInformation("Capture: the camera profile for {Model} is back on the camera: {Set} set, {Same} already so, {Skipped} skipped",
            model, set, same, skipped);
    }

    private static bool Refused(string code) => code is "invalidValue" or "unsupported" or "unknownProperty";

    private static int Rank(string name)
    {
        var rank = Array.IndexOf(_order, name);
        // Unlisted names all share the rank just past the list, so the name sort orders them.
        return rank >= 0 ? rank : _order.Length;
    }

    /// <summary>
    /// The order known names are set in; names not listed come after them.
    /// </summary>
    private static readonly string[] _order =
    [
        "aeMode", "aperture", "shutterSpeed", "iso", "whiteBalance", "colorTemperature",
        "exposureCompensation", "imageQuality"
    ];
}
