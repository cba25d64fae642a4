/*
 * Runs a two-stage update flow in one window. The first run checks the official feed and remembers
 * the release if it is newer than the running assembly. The next run downloads and verifies the
 * installer into a per-user folder. After a finished download, the action button passes the
 * installer path to InstallRequested subscribers. The Loaded event and the button both enter
 * through RunAsync, and failures become status text chosen by exception type.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace Syribex.Desktop;

/// <summary>
/// The Windows update screen: installed build, available release, progress,
/// and verification errors.
/// </summary>
public partial class UpdateWindow : Window
{
    /// <summary>Installer downloaded and verified by the updater.</summary>
    internal string? Installer { get; private set; }

    /// <summary>
    /// Raised with the installer path when the button is used after a finished download; this
    /// window does not start the installer.
    /// </summary>
    internal event Action<string>? InstallRequested;

    private static readonly Assembly Assembly = typeof(UpdateWindow).Assembly;
    private static readonly DesktopBuildVersion InstalledVersion = new(
        new Version(Assembly.GetName().Version!.ToString(3)),
        Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);

    /// <summary>
    /// Null until a check finds a newer release; once it is set, RunAsync downloads instead of
    /// checking.
    /// </summary>
    private DesktopRelease? _release;
    private CancellationTokenSource? _operation;
    /// <summary>
    /// True after a successful download; from then on RunAsync only raises InstallRequested.
    /// </summary>
    private bool _finished;

    public UpdateWindow()
    {
        InitializeComponent();
        WindowAppearance.UseDarkCaption(this);
        Installed.Text = $"Установлена версия {InstalledVersion.Display}";
        Loaded += async (_, _) => await RunAsync();
        // Only Closing cancels; Hide_Click hides the window and leaves a running download going.
        Closing += (_, _) => _operation?.Cancel();
    }

    private async void Action_Click(object sender, RoutedEventArgs e) => await RunAsync();

    // One job runs at a time; both obtain their cancellation source
    // through a single check-and-assign, so a queued handler cannot
    // start before the running one releases its source.
    private async Task RunAsync()
    {
        if (_operation != null) return;
        if (_finished && Installer is { } installer)
        {
            InstallRequested?.Invoke(installer);
            return;
        }

        using var cancellation = new CancellationTokenSource();
        _operation = cancellation;

        Action.IsEnabled = false;
        Progress.Visibility = Visibility.Visible;
        // Indeterminate for a check and determinate for a download; finally reads this flag to
        // tell which stage just ended.
        Progress.IsIndeterminate = _release is null;
        Progress.Value = 0;

        try
        {
            if (_release is not { } release)
            {
                Status.Text = "Проверяю обновления…";
                var available = await DesktopUpdates.Official.CheckAsync(cancellation.Token);
                if (cancellation.IsCancellationRequested || _finished) return;
                var remote = new DesktopBuildVersion(available.Version, null);
                if (remote.IsNewerThan(InstalledVersion))
                {
                    _release = available;
                    // Example: Size 48_500_000 bytes is shown as 48.5 МБ, in decimal megabytes.
                    Status.Text = $"Доступна версия {available.Version} · {available.Size / 1_000_000.0:F1} МБ. " +
                        "Салом перезапустится, аккаунт и переписка сохранятся.";
                    Action.Content = "Скачать";
                }
                else
                {
                    // Equal versions mean up to date; otherwise the feed is older than this build.
                    Status.Text = available.Version == InstalledVersion.Number
                        ? "У тебя уже последняя версия ✓"
                        : $"На сайте сейчас версия {available.Version}. Установленная сборка новее.";
                    Action.Content = "Проверить ещё раз";
                }
                // A check never starts the download; the user must click again.
                return;
            }

            Status.Text = "Скачиваю обновление…";
            // Starting at -5 lets the first report of 0 through; after that, a toast refresh needs
            // progress to grow by at least 5 points, e.g. 0, 5, 11, 16.
            var lastReported = -5;
            DesktopUpdateToast.Progress(release.Version, 0);
            var progress = new Progress<int>(value =>
            {
                // Queued progress callbacks from an older run are dropped because _operation no
                // longer points to their source.
                if (cancellation.IsCancellationRequested || _finished
                    || !ReferenceEquals(_operation, cancellation)) return;
                Progress.Value = value;
                Status.Text = value < 100
                    ? $"Скачиваю обновление · {value}%"
                    : "Проверяю файл…";
                // Toasts are optional; never refresh one every progress tick.
                if (value >= lastReported + 5)
                {
                    lastReported = value;
                    DesktopUpdateToast.Progress(release.Version, value);
                }
            });
            // Resolves to SYRIBEX\Updates under the user's local application data folder.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SYRIBEX", "Updates");
            Installer = await DesktopUpdates.Official.DownloadAsync(release, folder, progress, cancellation.Token);
            if (cancellation.IsCancellationRequested) return;
            _finished = true;
            Status.Text = "Обновление скачано и проверено.";
            Action.Content = "Установить";
            DesktopUpdateToast.Ready(release.Version);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (InvalidDataException ex)
        {
            // The updater's own message is shown as is.
            Status.Text = ex.Message;
        }
        catch (IOException)
        {
            Status.Text = "Не удалось сохранить установщик. Проверь свободное место и " +
                "повтори попытку.";
        }
        catch (UnauthorizedAccessException)
        {
            Status.Text = "Windows не разрешила сохранить установщик.";
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // Here an OperationCanceledException did not come from our token, such as an
            // HttpClient timeout, so it counts as a network failure.
            Status.Text = "Не удалось связаться с сервером обновлений. " +
                "Проверь интернет и повтори попытку.";
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            Status.Text = "Сервер вернул неверные сведения об обновлении Windows.";
        }
        finally
        {
            // Cleared inside the method, before the using disposes the source, so a new run can
            // start as soon as this one returns.
            _operation = null;
            Progress.Visibility = Visibility.Collapsed;
            Action.IsEnabled = true;
            // Only an unfinished download, with a known release and a determinate bar, offers to
            // continue and shows the interrupted toast. The indeterminate flag stops a successful
            // check from counting as an interruption.
            if (_release is not null && !Progress.IsIndeterminate && !_finished) Action.Content = "Продолжить скачивание";
            if (_release is { } interrupted && !Progress.IsIndeterminate && !_finished)
                DesktopUpdateToast.Interrupted(interrupted.Version);
        }
    }

    private void Hide_Click(object sender, RoutedEventArgs e) => Hide();
}
