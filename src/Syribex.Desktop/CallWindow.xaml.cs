/*
 * Hosts one voice or video call in a window whose media runs in an embedded WebView2 page served
 * from a local CallWeb folder, while this class relays signaling between that page and the
 * DesktopClient server calls. On load the window maps a virtual host to the folder, navigates to
 * the page, fetches ICE server settings and calls the page's start function, then waits for a
 * ready message before replaying server events that arrived early. Server events enter through
 * ReceiveEventAsync and reach the page as script calls; page messages come back through
 * OnWebMessage and go to the server. Two dispatcher timers keep the server lease alive and end the
 * call if media does not connect in time. The shared _ended flag stops every path once the call is
 * over.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace Syribex.Desktop;

public partial class CallWindow : Window
{
    /// <summary>
    /// The most recently constructed window; it is cleared on close only if it still points at this
    /// instance, so an older window closing never unsets a newer one.
    /// </summary>
    internal static CallWindow? Active { get; private set; }
    private readonly DesktopClient _client;
    private readonly string _callId;
    private readonly bool _isCaller;
    private readonly bool _video;
    private readonly bool _sendVideo;
    private readonly string _peerName;
    /// <summary>
    /// Set by whichever path ends the call first; async continuations re-check it after each await
    /// because the window may have closed meanwhile.
    /// </summary>
    private bool _ended;
    /// <summary>
    /// Becomes true only after the page reported ready and the early-event queue was drained; until
    /// then server events are queued instead of sent to the page.
    /// </summary>
    private bool _webReady;
    private bool _callAccepted;
    private bool _mediaConnected;
    /// <summary>
    /// RenewLeaseAsync stops this timer on each tick and restarts it only after the heartbeat
    /// finishes, so heartbeats never overlap.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _leaseTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Runs only while an accepted call has no connected media; if it fires, the call is failed.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _connectionTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly List<JsonElement> _pendingEvents = [];
    /// <summary>
    /// Completed by the page's ready message, faulted by its error message and cancelled on close;
    /// asynchronous continuations keep initialization from resuming inline inside the message
    /// handler.
    /// </summary>
    private readonly TaskCompletionSource<bool> _mediaReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal CallWindow(DesktopClient client, string callId, string peerName, bool isCaller, bool video, bool sendVideo)
    {
        InitializeComponent();
        WindowAppearance.UseDarkCaption(this);
        _video = video;
        _sendVideo = sendVideo;
        _peerName = peerName;
        _client = client;
        _callId = callId;
        _isCaller = isCaller;
        Title = (isCaller ? "Звоним: " : "Звонок: ") + peerName;
        Active = this;
        _leaseTimer.Tick += async (_, _) => await RenewLeaseAsync();
        _connectionTimer.Tick += async (_, _) => await FailConnectionAsync();
        Loaded += InitializeCallAsync;
        // Closing by any path tells the server the call ended unless another path already did,
        // then cancels any pending wait for the page and disposes the browser.
        Closed += (_, _) =>
        {
            if (Active == this) Active = null;
            _leaseTimer.Stop();
            _connectionTimer.Stop();
            if (!_ended) _ = EndCallAsync();
            _ended = true;
            _mediaReady.TrySetCanceled();
            CallBrowser.Dispose();
        };
    }
    /// <summary>
    /// Drops events once ended or for another call id. Terminal states close the window after a 1.2
    /// second status even before the page is ready. Other events wait in a queue of at most 128,
    /// with later ones dropped; Clone keeps a copy that stays valid after the source document is
    /// disposed.
    /// </summary>
    internal async Task ReceiveEventAsync(JsonElement payload)
    {
        if (_ended || !payload.TryGetProperty("call_id", out var id) || id.GetString() != _callId) return;
        var type = payload.TryGetProperty("type", out var value) ? value.GetString() : "";
        if (type == "call_state" && payload.TryGetProperty("state", out var callState)
            && callState.GetString() is "declined" or "cancelled" or "ended" or "missed")
        {
            _ended = true;
            _connectionTimer.Stop();
            _leaseTimer.Stop();
            // For example "missed" shows the no-answer text, while "cancelled" and "ended" share
            // the generic ended text.
            var status = callState.GetString() == "declined" ? "Звонок отклонён"
                : callState.GetString() == "missed" ? "Нет ответа" : "Звонок завершён";
            ShowStatus(status);
            await Task.Delay(1200);
            // The user may have closed the window during the delay.
            if (IsLoaded) Close();
            return;
        }
        if (!_webReady)
        {
            if (_pendingEvents.Count < 128) _pendingEvents.Add(payload.Clone());
            return;
        }
        try { await ProcessEventAsync(payload, type); }
        catch (Exception exception)
        {
            // Only the exception type name is traced, and nothing once the call has ended.
            if (!_ended) Trace.TraceWarning("SYRIBEX call event: {0}", exception.GetType().Name);
        }
    }
    private async Task ProcessEventAsync(JsonElement payload, string? type)
    {
        if (type == "call_signal" && payload.TryGetProperty("kind", out var kind)
            && payload.TryGetProperty("payload", out var signalPayload))
        {
            // The envelope is serialized a second time below so the page receives it as one quoted
            // string argument.
            var envelope = JsonSerializer.Serialize(new { kind = kind.GetString(), payload = signalPayload });
            await CallBrowser.ExecuteScriptAsync("window.syribexReceive(" + JsonSerializer.Serialize(envelope) + ")");
        }
        else if (type == "call_state" && payload.TryGetProperty("state", out var state)
                 && state.GetString() == "accepted" && _isCaller && !_callAccepted)
        {
            _callAccepted = true;
            _connectionTimer.Start();
            _leaseTimer.Start();
            await CallBrowser.ExecuteScriptAsync("window.syribexCreateOffer()");
        }
    }
    /// <summary>
    /// Loaded handler; every failure is caught below and ends the call, so nothing escapes this
    /// async void method.
    /// </summary>
    private async void InitializeCallAsync(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "CallWeb");
            if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Не найдены файлы звонка.");
            await CallBrowser.EnsureCoreWebView2Async();
            // The window may have closed while the web view was being created.
            if (_ended) return;
            CallBrowser.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "syribex-call.local", folder, CoreWebView2HostResourceAccessKind.Allow);
            CallBrowser.CoreWebView2.PermissionRequested += (_, args) =>
            {
                // Microphone is always allowed, camera only when this side sends video, and only
                // for pages under the virtual host; every other request is denied.
                var expectedMedia = args.PermissionKind == CoreWebView2PermissionKind.Microphone
                    || (_sendVideo && args.PermissionKind == CoreWebView2PermissionKind.Camera);
                args.State = expectedMedia && args.Uri.StartsWith("https://syribex-call.local/", StringComparison.Ordinal)
                    ? CoreWebView2PermissionState.Allow
                    : CoreWebView2PermissionState.Deny;
            };
            CallBrowser.CoreWebView2.WebMessageReceived += OnWebMessage;
            var navigation = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Removes itself so only the first navigation result completes the wait; a 15 second
            // timeout throws and a failed navigation returns false.
            void OnNavigated(object? _, CoreWebView2NavigationCompletedEventArgs args)
            {
                CallBrowser.NavigationCompleted -= OnNavigated;
                navigation.TrySetResult(args.IsSuccess);
            }
            CallBrowser.NavigationCompleted += OnNavigated;
            CallBrowser.Source = new Uri("https://syribex-call.local/call.html");
            if (!await navigation.Task.WaitAsync(TimeSpan.FromSeconds(15))) throw new InvalidOperationException("Не удалось открыть интерфейс звонка.");
            using var config = await _client.CallConfigAsync();
            if (_ended) return;
            var ice = config.RootElement.GetProperty("ice_servers").GetRawText();
            // The page's start function takes, in order, the raw ICE server JSON as a string,
            // caller flag, video flag, peer name and send-video flag.
            var script = $"window.syribexStart({JsonSerializer.Serialize(ice)},{(_isCaller ? "true" : "false")},{(_video ? "true" : "false")},"
                         + $"{JsonSerializer.Serialize(_peerName)},{(_sendVideo ? "true" : "false")})";
            await CallBrowser.ExecuteScriptAsync(script);
            // A timeout after 25 seconds or an error message from the page throws here and is
            // handled by the catch below.
            await _mediaReady.Task.WaitAsync(TimeSpan.FromSeconds(25));
            // Events that arrive during these awaits are still queued, because _webReady is false,
            // and this loop picks them up in order.
            while (!_ended && _pendingEvents.Count > 0)
            {
                var earlyEvent = _pendingEvents[0];
                _pendingEvents.RemoveAt(0);
                await ProcessEventAsync(earlyEvent,
                    earlyEvent.TryGetProperty("type", out var eventType) ? eventType.GetString() : null);
            }
            if (_ended) return;
            _webReady = true;
            CallStatus.Visibility = Visibility.Collapsed;
            // The callee accepts only once its media is ready; any resulting state other than
            // "accepted", such as a call cancelled meanwhile, closes the window.
            if (!_isCaller)
            {
                using var update = await _client.UpdateCallAsync(_callId, "accept_leased");
                if (_ended) return;
                if (update.RootElement.GetProperty("state").GetString() != "accepted")
                {
                    Close();
                    return;
                }
                _callAccepted = true;
                _leaseTimer.Start();
                if (!_mediaConnected) _connectionTimer.Start();
            }
        }
        catch (Exception exception)
        {
            // The second check covers the user closing the window while the end request was in
            // flight.
            if (_ended) return;
            ShowStatus("Не удалось запустить звонок: " + exception.Message);
            await EndCallAsync();
            if (_ended) return;
            _ended = true;
            Close();
        }
    }
    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (_ended) return;
        try
        {
            // A missing property throws and is only traced by the catch at the end.
            using var message = JsonDocument.Parse(e.WebMessageAsJson);
            var root = message.RootElement;
            var messageType = root.GetProperty("type").GetString();
            if (messageType == "ready")
                _mediaReady.TrySetResult(true);
            else if (messageType == "signal")
                await _client.SignalCallAsync(_callId, root.GetProperty("kind").GetString()!, root.GetProperty("payload"));
            else if (messageType == "state")
            {
                var value = root.GetProperty("value").GetString();
                Trace.TraceInformation("SyribexCall call={0} media={1}", _callId, value);
                // After acceptance, any state other than "connected" starts the connection timeout
                // again.
                _mediaConnected = value == "connected";
                if (_mediaConnected)
                    _connectionTimer.Stop();
                else if (_callAccepted)
                    _connectionTimer.Start();
                // A "failed" state after acceptance fails the call at once instead of waiting for
                // the timer.
                if (value == "failed" && _callAccepted)
                    await FailConnectionAsync();
                else if (value == "connected")
                    CallStatus.Visibility = Visibility.Collapsed;
            }
            else if (messageType == "quality")
            {
                var quality = root.GetProperty("value");
                // Returns integer text or "unknown", so 40 logs "40" while 12.5 or a string logs
                // "unknown".
                static string number(JsonElement value)
                    => value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var integer)
                        ? integer.ToString() : "unknown";
                var codecValue = quality.GetProperty("codec").GetString();
                // Values outside these fixed sets log as "unknown", so page text is never written
                // to the trace verbatim.
                var codec = codecValue == "video/VP8" ? "VP8"
                    : codecValue == "video/VP9" ? "VP9"
                    : codecValue == "video/H264" ? "H264"
                    : codecValue == "video/AV1" ? "AV1" : "unknown";
                var routeValue = quality.GetProperty("route").GetString();
                // The candidate types host, srflx and prflx all count as a direct route.
                var route = routeValue == "relay" ? "relay"
                    : routeValue is "host" or "srflx" or "prflx" ? "direct" : "unknown";
                var limitationValue = quality.GetProperty("limitation").GetString();
                var limitation = limitationValue == "bandwidth" ? "bandwidth"
                    : limitationValue == "cpu" ? "cpu"
                    : limitationValue == "none" ? "none"
                    : limitationValue == "other" ? "other" : "unknown";
                // Reads a three-element array under key, so [1280,720,30] becomes "1280x720@30";
                // fewer elements throw.
                static string resolution(string key, ref JsonElement value)
                {
                    var item = value.GetProperty(key);
                    return $"{number(item[0])}x{number(item[1])}@{number(item[2])}";
                }
                Trace.TraceInformation(
                    "SyribexCall quality codec={0} route={1} rtt_ms={2} available_kbps={3} limited={4} capture={5} send={6} receive={7} lost={8} freezes={9}",
                    codec, route, number(quality.GetProperty("rtt")),
                    number(quality.GetProperty("availableKbps")), limitation,
                    resolution("capture", ref quality), resolution("send", ref quality),
                    resolution("receive", ref quality),
                    number(quality.GetProperty("lost")), number(quality.GetProperty("freezes")));
            }
            else if (messageType == "hangup")
            {
                // Marking ended first keeps the Closed handler from sending a second end request;
                // server errors are ignored.
                _ended = true;
                try { await _client.UpdateCallAsync(_callId, "end"); } catch { }
                await Dispatcher.InvokeAsync(Close);
            }
            else if (messageType == "error")
            {
                var code = root.GetProperty("value").GetString() ?? "WebRTC error";
                // Faulting the ready task stops initialization from waiting out its 25 second
                // timeout.
                _mediaReady.TrySetException(new InvalidOperationException(code));
                // The three named errors get the device-access hint; every other code gets the
                // generic start-failure text.
                ShowStatus(code is "NotAllowedError" or "NotReadableError" or "NotFoundError"
                    ? "Проверь доступ Салома к микрофону и наличие устройства." : "Ошибка запуска звонка.");
            }
        }
        catch (Exception exception)
        {
            if (!_ended) Trace.TraceWarning("SyribexCall signaling: {0}", exception.GetType().Name);
        }
    }
    private void ShowStatus(string status)
    {
        CallStatus.Text = status;
        CallStatus.Visibility = Visibility.Visible;
    }
    private async Task FailConnectionAsync()
    {
        _connectionTimer.Stop();
        // Connected media or an already ended call makes a timer tick a no-op.
        if (_ended || _mediaConnected) return;
        _ended = true;
        ShowStatus("Не удалось соединиться. Проверь интернет и попробуй снова.");
        // The end request is not awaited, so the status stays visible for three seconds even if
        // the server is slow.
        _ = EndCallAsync();
        await Task.Delay(TimeSpan.FromSeconds(3));
        if (IsLoaded) Close();
    }
    private async Task EndCallAsync()
    {
        // An accepted call is ended; before acceptance the caller cancels and the callee declines.
        // Server errors are ignored.
        try { await _client.UpdateCallAsync(_callId, _callAccepted ? "end" : _isCaller ? "cancel" : "decline"); } catch { }
    }
    private async Task RenewLeaseAsync()
    {
        _leaseTimer.Stop();
        if (_ended || !_callAccepted) return;
        try
        {
            using var update = await _client.UpdateCallAsync(_callId, "heartbeat");
            // Any state other than "accepted" closes the window; _ended is set first so the Closed
            // handler sends no end request.
            if (update.RootElement.GetProperty("state").GetString() != "accepted")
            {
                _ended = true;
                Close();
            }
        }
        catch (Exception) { }
        finally { if (!_ended && _callAccepted) _leaseTimer.Start(); }
    }
    internal static async Task<CallWindow?> StartOutgoingAsync(DesktopClient client, string peerId,
                                                              string peerName, Window? owner, bool video)
    {
        // The server call is created before any window exists, so a failure here throws to the
        // caller without a window.
        using var result = await client.CreateCallAsync(peerId, video);
        var callId = result.RootElement.GetProperty("call_id").GetString()!;
        // The caller always sends video when the call is a video call.
        var window = new CallWindow(client, callId, peerName, true, video, video) { Owner = owner };
        window.Show();
        return window;
    }
    internal static void AnswerIncoming(DesktopClient client, string callId, string peerName,
                                        Window? owner, bool video, bool sendVideo)
    {
        // Video is sent only when the call is a video call and sendVideo asks for it.
        var window = new CallWindow(client, callId, peerName, false, video, video && sendVideo);
        if (owner is not null) window.Owner = owner;
        window.Show();
    }
}
