/*
 * Plays the voice note of the bound ChatMessage: a click fetches the audio file through the
 * window's Photos cache for the current profile, then MediaPlayer plays it. A second click, a new
 * data context, hiding, unloading, the end of playback or a load failure all end in Stop. _load
 * marks a fetch in progress and _playing marks playback; together they choose the button's glyph
 * and accessible name in ShowStatus.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Syribex.Desktop;

/// <summary>
/// Voice message bubble: play and stop, the duration and the waveform. Only one
/// voice or video note plays at a time; when another starts, this one stops.
/// </summary>
public sealed class VoiceBubble : UserControl
{
    private readonly MediaPlayer _player = new();
    private readonly Button _button;
    private readonly StackPanel _bars = new()
    {
        Orientation = Orientation.Horizontal,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(8, 0, 8, 0)
    };
    private readonly TextBlock _status = new() { Foreground = Brushes.LightGray, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// The fetch in progress; handlers compare their own source to it by reference, so a fetch that
    /// was stopped or replaced neither updates the label nor starts playback.
    /// </summary>
    private CancellationTokenSource? _load;
    private bool _playing;

    public VoiceBubble()
    {
        _button = new Button { Width = 32, Height = 32 };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(_button);
        row.Children.Add(_bars);
        row.Children.Add(_status);
        Content = row;
        HorizontalAlignment = HorizontalAlignment.Left;

        _button.Click += Play_Click;
        _player.MediaEnded += (_, _) => Stop();
        _player.MediaFailed += (_, _) =>
        {
            // A failure after Stop is ignored; only one during playback offers a retry.
            if (_playing)
            {
                Stop();
                ShowStatus("Повторить");
            }
        };
        DataContextChanged += (_, _) =>
        {
            Stop();
            _bars.Children.Clear();
            // Up to 32 bars, each level clamped to 0..100 and scaled to 28 px with a 3 px floor:
            // 50 gives 14, 5 gives 3.
            if (DataContext is ChatMessage { Voice: { } voice })
                foreach (var level in voice.Waveform.Take(32))
                    _bars.Children.Add(new Rectangle
                    {
                        Width = 3,
                        Height = Math.Max(3, Math.Clamp(level, 0, 100) * 28 / 100.0),
                        Margin = new Thickness(1, 0, 1, 0),
                        Fill = Brushes.LightGray,
                        VerticalAlignment = VerticalAlignment.Center
                    });
        };
        IsVisibleChanged += (_, _) => { if (!IsVisible) Stop(); };
        Unloaded += (_, _) => Stop();
        ShowStatus(Duration());
    }

    internal void Stop()
    {
        _load?.Cancel();
        _load = null;
        _playing = false;
        // Close releases the media, and ShowStatus runs after the flags are cleared, so the button
        // shows play again.
        _player.Close();
        ShowStatus(Duration());
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        // While loading or playing, the button acts as stop.
        if (_playing || _load is not null)
        {
            Stop();
            return;
        }
        if (DataContext is not ChatMessage { HasVoice: true, AttachmentId: { } attachmentId } message
            || Window.GetWindow(this) is not MainWindow window
            || window.PhotoCacheScope is not { } scope)
            return;
        window.ActivateVoice(this);
        // The source is disposed when the method ends; _load is cleared in finally only if it is
        // still this one.
        using var load = new CancellationTokenSource();
        _load = load;
        ShowStatus("Загружаю…");
        try
        {
            var path = await window.Photos.VoiceAsync(
                scope, attachmentId, message.AttachmentMime == "audio/aac", new Progress<int>(percent =>
                {
                    if (ReferenceEquals(_load, load) && !load.IsCancellationRequested)
                        ShowStatus($"Загружаю · {percent}%");
                }), load.Token);
            // If the user stopped, clicked again or switched profile during the fetch, nothing
            // plays.
            if (!ReferenceEquals(_load, load) || window.PhotoCacheScope != scope) return;
            _playing = true;
            _player.Open(new Uri(path));
            _player.Play();
            ShowStatus(Duration());
        }
        catch (OperationCanceledException) when (load.IsCancellationRequested) { }
        catch (Exception)
        {
            if (ReferenceEquals(_load, load)) { Stop(); ShowStatus("Повторить"); }
        }
        finally
        {
            if (ReferenceEquals(_load, load)) _load = null;
        }
    }

    /// <summary>
    /// The duration as m:ss, so 65000 ms reads 1:05; without voice data, a plain label.
    /// </summary>
    private string Duration() => DataContext is ChatMessage { Voice: { } voice }
        ? TimeSpan.FromMilliseconds(voice.DurationMs).ToString(@"m\:ss") : "Голосовое";

    private void ShowStatus(string label)
    {
        _status.Text = label;
        // Busy is read from the flags at call time, so callers set them first.
        var busy = _playing || _load is not null;
        _button.Content = busy ? "■" : "▶";
        AutomationProperties.SetName(_button, busy
            ? "Остановить голосовое сообщение" : "Воспроизвести голосовое сообщение");
    }
}
