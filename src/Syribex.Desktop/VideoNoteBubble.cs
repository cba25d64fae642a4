/*
 * Renders a round 164-unit video note that plays a message's video attachment on click. A click
 * either stops what is loading or playing. Otherwise, when the DataContext is a ChatMessage with a
 * video note, it notifies the MainWindow, fetches a local file through the window's cache and
 * plays it. _load marks loading and _playing marks playback. Stop resets both and runs on end,
 * failure, context change, hiding and unloading. The status text is also the button face, and the
 * button's accessible name follows the state.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Syribex.Desktop;

/// <summary>
/// Round video note bubble. Only one note can own the player; when another
/// bubble starts playback this one stops.
/// </summary>
public sealed class VideoNoteBubble : UserControl
{
    private const double Edge = 164;
    private readonly MediaElement _video;
    private readonly TextBlock _status;
    private readonly Button _button;
    private CancellationTokenSource? _load;
    private bool _playing;

    public VideoNoteBubble()
    {
        // Manual means playback starts only from Play; Close on unload releases the media.
        _video = new MediaElement
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Close,
            Stretch = Stretch.UniformToFill,
            IsHitTestVisible = false
        };
        _status = new TextBlock
        {
            Foreground = Brushes.White,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(14),
            VerticalAlignment = VerticalAlignment.Center
        };

        // The ellipse clip keeps the video and its overlay one round object.
        var clip = new Grid
        {
            Width = Edge,
            Height = Edge,
            Background = Brushes.Black,
            Clip = new EllipseGeometry(new Point(Edge / 2, Edge / 2), Edge / 2, Edge / 2)
        };
        clip.Children.Add(_video);
        _button = new Button
        {
            Content = _status,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // Replaces the button chrome with a transparent Border. A transparent, rather than null,
        // background keeps the whole area clickable.
        var hitTarget = new FrameworkElementFactory(typeof(Border));
        hitTarget.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        hitTarget.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        _button.Template = new ControlTemplate(typeof(Button)) { VisualTree = hitTarget };
        clip.Children.Add(_button);
        Content = clip;
        HorizontalAlignment = HorizontalAlignment.Left;

        _button.Click += Play_Click;
        // Clears the label so it no longer covers the video, but only if Stop has not run
        // meanwhile.
        _video.MediaOpened += (_, _) => { if (_playing) ShowStatus(""); };
        _video.MediaEnded += (_, _) => Stop();
        // Failures arriving after Stop are ignored because _playing is already false.
        _video.MediaFailed += (_, _) =>
        {
            if (_playing)
            {
                Stop();
                ShowStatus("Повторить");
            }
        };
        // A new DataContext is a different message, so playback of the old one ends.
        DataContextChanged += (_, _) => Stop();
        IsVisibleChanged += (_, _) => { if (!IsVisible) Stop(); };
        Unloaded += (_, _) => Stop();
        ShowStatus("▶");
    }

    /// <summary>
    /// Cancelling and nulling _load makes a pending load see that it is stale in its
    /// ReferenceEquals checks.
    /// </summary>
    internal void Stop()
    {
        _load?.Cancel();
        _load = null;
        _playing = false;
        _video.Close();
        _video.Source = null;
        ShowStatus("▶");
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        // A click during loading or playback acts as stop.
        if (_playing || _load is not null)
        {
            Stop();
            return;
        }
        if (DataContext is not ChatMessage { HasVideoNote: true, AttachmentId: { } attachmentId }
            || Window.GetWindow(this) is not MainWindow window
            || window.PhotoCacheScope is not { } scope)
            return;
        window.ActivateVideoNote(this);
        using var load = new CancellationTokenSource();
        _load = load;
        ShowStatus("Загружаю видео…");
        try
        {
            var path = await window.Photos.VideoNoteAsync(
                scope, attachmentId, new Progress<int>(percent =>
                {
                    if (ReferenceEquals(_load, load) && !load.IsCancellationRequested)
                        ShowStatus($"Загружаю видео · {percent}%");
                }), load.Token);
            // Plays nothing if the note was stopped or restarted during the await, or if the
            // window's cache scope changed meanwhile.
            if (!ReferenceEquals(_load, load) || window.PhotoCacheScope != scope) return;
            _playing = true;
            _video.Source = new Uri(path);
            _video.Play();
        }
        catch (OperationCanceledException) when (load.IsCancellationRequested) { }
        catch (Exception)
        {
            // Only the current load may report failure, so a stale error cannot overwrite a newer
            // attempt's label.
            if (ReferenceEquals(_load, load)) { Stop(); ShowStatus("Повторить"); }
        }
        finally
        {
            // Leaves _load alone if another load has already replaced it.
            if (ReferenceEquals(_load, load)) _load = null;
        }
    }

    private void ShowStatus(string label)
    {
        _status.Text = label;
        // The name is computed from the state at call time, so callers update _playing and _load
        // before calling.
        AutomationProperties.SetName(_button, _playing || _load is not null
            ? "Остановить видеокружок" : "Воспроизвести видеокружок");
    }
}
