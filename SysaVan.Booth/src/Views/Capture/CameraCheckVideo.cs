using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using SysaVan.Booth.ViewModels.Capture;

namespace SysaVan.Booth.Views.Capture
{
    // The test video plays in its own MediaElement, stacked over the picture.
    public sealed class CameraCheckVideo : Border
    {
        public static readonly DependencyProperty PathProperty =
            DependencyProperty.Register(
                nameof(Path), typeof(string), typeof(CameraCheckVideo),
                new PropertyMetadata(null, OnPathChanged));

        private readonly MediaElement _player;

        public CameraCheckVideo()
        {
            // clicks go through to the picture underneath
            IsHitTestVisible = false;

            // Manual states let Show and Play decide when playback starts and stops.
            _player = new MediaElement
            {
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Manual,
                IsMuted = false,
                Volume = 1,
                Stretch = Stretch.Uniform,
                Visibility = Visibility.Collapsed,
            };

            // A source set before the player has loaded starts playing once it loads.
            _player.Loaded += (_, _) => Play();

            // Leaving the screen stops the video; Loaded starts it again on return.
            _player.Unloaded += (_, _) => _player.Stop();

            // The player is hidden and the failure is handed to the view model, when there is one,
            // so the screen does not show an empty player.
            _player.MediaFailed += (_, e) =>
            {
                // video renderers go through codecs the user's machine has or has
                // not, so a file that was there and picked is not assumed playable
                _player.Visibility = Visibility.Collapsed;

                (DataContext as CameraCheckViewModel)?.TestVideoNotPlayed(e.ErrorException);
            };

            Child = _player;
        }

        public string? Path
        {
            get => (string?)GetValue(PathProperty);
            set => SetValue(PathProperty, value);
        }

        internal string? Playing => _player.Source?.LocalPath;

        internal bool PlaysSound => !_player.IsMuted && _player.Volume > 0;

        private static void OnPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CameraCheckVideo)d).Show(e.NewValue as string);
        }

        private void Show(string? path)
        {
            // The old source is stopped and closed before the new one is set, so two files never
            // play over each other.
            _player.Stop();
            _player.Close();
            _player.Source = null;
            _player.Visibility = Visibility.Collapsed;

            if (path is null)
            {
                return;
            }

            // The path must be absolute; a relative path makes the Uri constructor throw.
            _player.Source = new Uri(path, UriKind.Absolute);
            _player.Visibility = Visibility.Visible;
            Play();
        }

        // Plays only once a source is set and the player has loaded.
        private void Play()
        {
            if (_player.Source is not null && _player.IsLoaded)
            {
                _player.Play();
            }
        }
    }
}
