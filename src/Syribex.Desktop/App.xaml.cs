/*
 * Runs the executable either as a window process or, when started with only the background switch,
 * as a hidden process that shows message notifications. A named mutex per executable allows one
 * holder at a time. A window process signals a named stop event so a running background process
 * cancels and releases the mutex. A second window launch signals a named restore event, which
 * brings the existing window out of the tray. Toast clicks arrive in ToastActivated and are routed
 * to the window, to a startup that is waiting, or to a newly launched window process. On close,
 * the window may hand off to a new background process.
 */
using System.Diagnostics;
using System.Windows;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Syribex.Desktop;

public partial class App : Application
{
    private const string BackgroundSwitch = "--background-notifications";
    private const string PeerSwitch = "--open-peer";
    private DesktopInstance? _instance;
    private bool _background;
    private bool _continueInBackground;
    private bool _openingFromBackground;
    private bool _sessionEnding;
    private EventWaitHandle? _restoreWindow;
    private RegisteredWaitHandle? _restoreRegistration;
    private Guid? _pendingPeer;
    private TaskCompletionSource<Guid?>? _coldActivation;
    private bool _openUpdate;

    internal bool IsSessionEnding => _sessionEnding;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try {
        var executable = Environment.ProcessPath ?? throw new InvalidOperationException("Missing application path.");
        // Background mode needs the switch as the sole argument; any extra argument starts a
        // window process instead.
        _background = e.Args.SequenceEqual(new[] { BackgroundSwitch });
        // A process launched by a toast click learns what was clicked only through OnActivated, so
        // the completion source carries the peer from the handler back to this method.
        var coldStart = !_background && ToastNotificationManagerCompat.WasCurrentProcessToastActivated();
        if (coldStart) _coldActivation = new TaskCompletionSource<Guid?>();
        try { ToastNotificationManagerCompat.OnActivated += ToastActivated; }
        catch (Exception exception) { Trace.TraceWarning("SYRIBEX toast registration: {0}", exception.GetType().Name); }
        if (_background) {
            _instance = DesktopInstance.Acquire(executable, false);
            if (_instance is not null) await BackgroundNotifications.RunAsync(_instance.StopBackground);
            Shutdown();
            return;
        }
        if (coldStart && _coldActivation is { } activation) {
            // WaitAsync throws TimeoutException after 25 seconds, which the outer catch turns into
            // Shutdown(1).
            _pendingPeer = await activation.Task.WaitAsync(TimeSpan.FromSeconds(25));
            // A click that was an action button, or carried no usable peer, completes with null,
            // so the process exits without a window unless an update was requested.
            if (_pendingPeer is null && !_openUpdate) { Shutdown(); return; }
        }
        if (e.Args.Length == 2 && e.Args[0] == PeerSwitch && Guid.TryParse(e.Args[1], out var startupPeer)) _pendingPeer = startupPeer;
        if (e.Args.SequenceEqual(new[] { "--open-update" })) _openUpdate = true;
        _restoreWindow = DesktopInstance.CreateRestoreEvent(executable);
        // The zero timeout only probes the mutex, and create sets the stop event so a background
        // holder starts giving way.
        _instance = DesktopInstance.Acquire(executable, create: true, timeout: TimeSpan.Zero);
        if (_instance is null) {
            // The mutex is still held, so an existing window is asked to restore itself. A
            // background holder releases the mutex within the 10 second default wait; another
            // window keeps it, so this process shuts down.
            _restoreWindow.Set();
            _instance = DesktopInstance.Acquire(executable, create: true);
            if (_instance is null) { Shutdown(); return; }
        }
        var window = new MainWindow();
        MainWindow = window;
        // Clears a restore signal this process set itself above, so the registration below does
        // not restore the new window at once.
        _restoreWindow.Reset();
        // The callback runs on a pool thread and keeps waiting after each signal, so each later
        // launch marshals one restore onto the dispatcher.
        _restoreRegistration = ThreadPool.RegisterWaitForSingleObject(_restoreWindow, (_, _) => {
            if (!Dispatcher.HasShutdownStarted) Dispatcher.InvokeAsync(window.RestoreFromTray);
        }, null, Timeout.Infinite, false);
        window.Closed += (_, _) => {
            // Decided at close time; a closing Windows session never leaves a background process
            // behind.
            _continueInBackground = !_sessionEnding && window.ShouldContinueNotifications;
            Shutdown();
        };
        if (_pendingPeer is { } peer) window.ActivateNotification(peer);
        window.Show();
        if (_openUpdate) window.OpenUpdate();
        if (e.Args.SequenceEqual(new[] { "--update-installed" })) DesktopUpdateToast.Installed();
        }
        catch (Exception exception) {
            Trace.TraceWarning("SYRIBEX startup: {0}", exception.GetType().Name);
            Shutdown(1);
        }
    }

    private void ToastActivated(ToastNotificationActivatedEventArgsCompat activation)
    {
        // Every state change below goes through the dispatcher, so the fields are touched only on
        // the UI thread.
        var arguments = ToastArguments.Parse(activation.Argument);
        if (arguments.TryGetValue("openUpdate", out _)) {
            Dispatcher.InvokeAsync(() => {
                _openUpdate = true;
                // In the background process this launches a window process at most once, because
                // the flag stays true after a successful start.
                if (_background && !_openingFromBackground) _openingFromBackground = StartProcess("--open-update");
                if (MainWindow is MainWindow window) window.OpenUpdate();
                _coldActivation?.TrySetResult(null);
            });
            return;
        }
        // Completing with null releases a waiting cold start at once instead of leaving it to the
        // 25 second timeout.
        if (!arguments.TryGetValue("peer", out var argument) || !Guid.TryParse(argument, out var peer)) { _coldActivation?.TrySetResult(null); return; }
        Dispatcher.InvokeAsync(async () => {
            // Reply, read and mute buttons are handled without a window; the finally releases a
            // cold start, which then exits.
            if (arguments.TryGetValue("action", out var action)) {
                try { await DesktopNotificationActions.HandleAsync(arguments, activation, peer, action); }
                catch (Exception exception) {
                    Trace.TraceWarning("SYRIBEX notification action: {0}", exception.GetType().Name);
                    try { DesktopNotificationActions.ShowError(peer); }
                    catch (Exception) { }
                }
                finally { _coldActivation?.TrySetResult(null); }
                return;
            }
            if (_background) {
                // With no stored session token, nothing is opened.
                if (_openingFromBackground || string.IsNullOrWhiteSpace(SessionVault.Read().Token)) return;
                _openingFromBackground = StartProcess(PeerSwitch, peer.ToString());
            } else if (MainWindow is MainWindow window) window.ActivateNotification(peer);
            else if (_coldActivation is { } cold) cold.TrySetResult(peer);
            else _pendingPeer = peer;
        });
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        _sessionEnding = true;
        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _restoreRegistration?.Unregister(null);
        _restoreWindow?.Dispose();
        ToastNotificationManagerCompat.OnActivated -= ToastActivated;
        // The stop event is reset before the mutex is released, because a background process that
        // sees it signaled returns at once.
        if (_continueInBackground) _instance?.StopBackground.Reset();
        _instance?.Dispose();
        // Started after the mutex is released so the new process can acquire it within its 10
        // second wait.
        if (_continueInBackground) StartProcess(BackgroundSwitch);
        base.OnExit(e);
    }

    private static bool StartProcess(params string[] args)
    {
        try {
            // ArgumentList passes each argument as-is, so a peer id needs no quoting.
            var info = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true };
            foreach (var argument in args) info.ArgumentList.Add(argument);
            using var process = System.Diagnostics.Process.Start(info);
            // Disposing the Process object releases only the local handle; the child keeps
            // running.
            return process is not null;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException) {
            Trace.TraceWarning("SYRIBEX background launch: {0}", exception.GetType().Name);
            return false;
        }
    }
}

// One window process per executable; a background notification process gives way to it.
internal sealed class DesktopInstance : IDisposable
{
    private readonly Mutex _mutex;

    internal EventWaitHandle StopBackground { get; }

    private DesktopInstance(Mutex mutex, EventWaitHandle stopBackground)
    {
        _mutex = mutex;
        StopBackground = stopBackground;
    }

    /// <summary>
    /// Upper-casing the path makes paths that differ only in case share objects, and separate
    /// install paths get separate ones. The name keeps the first 32 hex characters, 16 bytes of the
    /// hash, in the session-local namespace.
    /// </summary>
    private static string Name(string executable, string kind) => $"Local\\SYRIBEX-{kind}-" + Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(executable.ToUpperInvariant())))[..32];

    internal static EventWaitHandle CreateRestoreEvent(string executable)
        => new(false, EventResetMode.AutoReset, Name(executable, "restore"));

    internal static DesktopInstance? Acquire(string executable, bool create, TimeSpan? timeout = null)
    {
        // Manual reset keeps the stop signal up for any number of waiters until OnExit resets it.
        var stop = new EventWaitHandle(false, EventResetMode.ManualReset, Name(executable, "background-stop"));
        if (create) stop.Set();
        var mutex = new Mutex(false, Name(executable, "instance"));
        bool owned;
        try { owned = mutex.WaitOne(timeout ?? TimeSpan.FromSeconds(10)); }
        catch (AbandonedMutexException) { owned = true; }
        if (owned) return new(mutex, stop);
        // On failure both handles are closed so the caller gets nothing to dispose.
        mutex.Dispose();
        stop.Dispose();
        return null;
    }

    public void Dispose()
    {
        // A mutex belongs to the thread that acquired it, so this must run on the thread that
        // called Acquire.
        _mutex.ReleaseMutex();
        _mutex.Dispose();
        StopBackground.Dispose();
    }
}
