using System.IO;
using System.Media;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace Syribex.Desktop;

/// <summary>Incoming call prompt with a looping ringtone.</summary>
public partial class IncomingCallPrompt : Window
{
    private readonly DispatcherTimer _expiry;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting ShowAsync does not run inline inside a
    /// click or Closed handler while the window is closing.
    /// </summary>
    private readonly TaskCompletionSource<bool> _answer =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private SoundPlayer? _ringer;
    private Stream? _ringStream;
    internal bool Expired { get; private set; }
    internal bool AnswerWithVideo { get; private set; }
    internal IncomingCallPrompt(string name, bool video, TimeSpan remaining, bool ring)
    {
        InitializeComponent();
    WindowAppearance.UseDarkCaption(this);
        CallKind.Text = video ? "Входящий видеозвонок" : "Входящий аудиозвонок";
        CallName.Text = name;
        CallPermission.Text = video ? "Камера включится только при ответе с видео." : "При ответе включится микрофон.";
        VideoAnswer.Visibility = video ? Visibility.Visible : Visibility.Collapsed;
        _expiry = new DispatcherTimer { Interval = remaining };
        _expiry.Tick += (_, _) => EndRemote();
        Loaded += (_, _) =>
        {
            _expiry.Start();
            if (ring)
                StartRinging();
        };
        Closed += (_, _) => { _expiry.Stop(); StopRinging(); _answer.TrySetResult(false); };
    }
    internal Task<bool> ShowAsync() { Show(); Activate(); return _answer.Task; }
    private void Decline_Click(object sender, RoutedEventArgs e) => Close();

    private void StartRinging()
    {
        if (_ringer != null) return;
        try
        {
            var resource = Application.GetResourceStream(new Uri("pack://application:,,,/assets/incoming-call.wav"));
            if (resource == null) return;
            _ringStream = resource.Stream;
            _ringer = new SoundPlayer(_ringStream);
            _ringer.PlayLooping();
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("SYRIBEX ringtone failed: {0}", ex.GetType().Name);
            // Releases whatever was created before the failure, and the prompt stays open without
            // sound.
            StopRinging();
        }
    }

    private void StopRinging()
    {
        _ringer?.Stop(); _ringer?.Dispose(); _ringer = null;
        _ringStream?.Dispose(); _ringStream = null;
    }

    /// <summary>Closes the prompt when the call ends remotely or expires.</summary>
    internal void EndRemote()
    {
        // Set before Close so that, once the answer resolves to false, callers can tell an expiry
        // or remote end from a decline.
        Expired = true;
        StopRinging();
        Close();
    }
    private void AcceptVideo_Click(object sender, RoutedEventArgs e) { AnswerWithVideo = true; Accept_Click(sender, e); }
    /// <summary>
    /// The result must be set before Close. The Closed handler sets false, and TrySetResult keeps
    /// whichever value came first.
    /// </summary>
    private void Accept_Click(object sender, RoutedEventArgs e) { StopRinging(); _answer.TrySetResult(true); Close(); }
}
