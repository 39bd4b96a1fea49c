using CommunityToolkit.Mvvm.ComponentModel;

using SysaVan.Booth.Services.Capture;

namespace SysaVan.Booth.ViewModels.Capture;

// The shoot step as one observable value: what is captured, and what is still being made from
// what was, together with the live view and the kept photos and videos.
public sealed partial class GuestSmartState : ObservableObject, IDisposable {
    // Every guest string comes through this copy, never a literal.
    public CaptureGuestCopy Copy { get; init; } = CaptureGuestCopy.English;

    public GuestSmartState(TimeProvider clock, GuestLiveView liveView, GuestPhotos photos, GuestVideos videos) {
        Clock = clock;
        LiveView = liveView;
        Photos = photos;
        Videos = videos;
    }

    public TimeProvider Clock { get; }

    public GuestLiveView LiveView { get; }

    // Both trimmed to what the shooting keeps, so nothing accumulates.
    public GuestPhotos Photos { get; }
    public GuestVideos Videos { get; }

    /// <summary>
    /// Photos is not disposed here.
    /// </summary>
    public void Dispose() {
        LiveView.Dispose();
        Videos.Dispose();
    }

    [ObservableProperty]
    private GuestShooting _shooting = GuestShooting.None;

    partial void OnShootingChanged(GuestShooting value) {
        // The look is pushed to the live view before trimming so it matches the new shooting.
        LiveView.FrameLook = value.Look;

        // Every kept frame of the session - photos and made outputs alike.
        IEnumerable<string> made = value.Engine.Outputs.Select(output => output.Path);

        // Photos keep both the raw shots and made outputs, so a preview path is never trimmed
        // while shown.
        Photos.KeepOnly(value.Engine.Photos.Values.Concat(made));
        // Videos are trimmed to outputs only, since raw shots are never clips.
        Videos.KeepOnly(made);
    }
}
