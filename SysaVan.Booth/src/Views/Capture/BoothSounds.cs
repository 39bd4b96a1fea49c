using System.Windows.Media;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.ViewModels.Capture;

namespace SysaVan.Booth.Views.Capture;

/// <summary>
/// The guest screen's player: the stock cues from Assets/Sounds beside the exe, and a design's
/// own tunes by file. WPF's MediaPlayer, so it is made and played on the UI thread (GuestSounds
/// calls it through the UI invoker). A cue that can't be opened plays nothing.
/// </summary>
public sealed class BoothSounds : IBoothSounds
{
    private static readonly string _folder = Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds");

    private readonly ILogger<BoothSounds> _log;
    private readonly Dictionary<BoothSound, MediaPlayer> _cues = [];
    private MediaPlayer? _tune;

    public BoothSounds(ILogger<BoothSounds> log) => _log = log;

    public void Prepare()
    {
        foreach (var (sound, file) in new[] { (BoothSound.Step, "step.wav"), (BoothSound.CountdownChime, "countdown-chime.wav"), (BoothSound.Shutter, "shutter.wav") })
        {
            if (_cues.ContainsKey(sound)) continue;
            var player = new MediaPlayer();
            player.MediaFailed += (_, e) => _log.LogWarning(e.ErrorException, "Capture: the guest sound {Sound} couldn't play", sound);
            player.Open(new Uri(Path.Combine(_folder, file), UriKind.Absolute));
            _cues[sound] = player;
        }
    }

    public void Play(BoothSound sound)
    {
        Prepare();
        var player = _cues[sound];
        player.Stop();
        player.Position = TimeSpan.Zero;
        player.Play();
    }

    public void PlayFile(string path)
    {
        _tune?.Close();
        _tune = new MediaPlayer();
        _tune.MediaFailed += (_, e) => _log.LogWarning(e.ErrorException, "Capture: the design's sound {File} couldn't play", path);
        _tune.Open(new Uri(path, UriKind.Absolute));
        _tune.Play();
    }

    public void Hush()
    {
        foreach (var player in _cues.Values) player.Stop();
        _tune?.Stop();
    }
}
