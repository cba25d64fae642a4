/*
 * Runs the main chat window: sign-in, the conversation list, one open chat's history, sending,
 * calls, notifications and the tray icon. After sign-in, ShowWorkspaceAsync loads the chat list
 * and starts three background loops (realtime socket, typing announcements, outbox retry), all
 * tied to one cancellation source that sign-out and close cancel. Selecting a chat shows history
 * cached in the local store, then SyncSelectedChatAsync fetches what follows the stored cursors.
 * Outgoing text, photos and voice clips are written to the store's outbox first and shown as
 * pending rows with Id 0. DrainOutboxAsync later sends them and swaps each pending row for the
 * confirmed message with the same ClientId. PhotoCacheScope serves as the account key, and the
 * code re-reads it after awaits so that a late reply is not applied to another account.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Key = System.Windows.Input.Key;
using System.Windows.Threading;
using Microsoft.VisualBasic;
using NAudio.Wave;
using System.Threading;
using FormsIcon = System.Drawing.Icon;
using FormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using FormsToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace Syribex.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// One file upload that the file button can resend. It keeps the peer, file path, caption,
    /// client id and reply, so a retry sends the same Id and caption that the user first chose.
    /// </summary>
    private sealed record PendingUpload(ChatItem Peer, string Path, string Text, Guid Id, ChatMessage? Reply);

    private readonly DesktopClient _client = new();
    private readonly LocalChatStore _store = new();
    /// <summary>
    /// Photo cache shared with the message bubbles. The constructor creates it with a folder under
    /// local application data and the client's photo download method.
    /// </summary>
    internal PhotoCache Photos { get; }
    /// <summary>
    /// The code treats null as "no signed-in account". Callers capture it before an await and
    /// compare it afterwards, so a reply that arrives after a sign-out or account switch is
    /// dropped.
    /// </summary>
    internal string? PhotoCacheScope => _client.PhotoCacheScope;

    /// <summary>
    /// Only one media bubble plays at a time. Starting a video note stops the playing voice bubble
    /// and any other video note, then records this one as active.
    /// </summary>
    internal void ActivateVideoNote(VideoNoteBubble videoNote)
    {
        _activeVoice?.Stop();
        if (!ReferenceEquals(_activeVideoNote, videoNote)) _activeVideoNote?.Stop();
        _activeVideoNote = videoNote;
    }
    /// <summary>
    /// Mirror of ActivateVideoNote: it stops any video note and any other voice bubble before
    /// recording this voice bubble as active.
    /// </summary>
    internal void ActivateVoice(VoiceBubble voice)
    {
        _activeVideoNote?.Stop();
        if (!ReferenceEquals(_activeVoice, voice)) _activeVoice?.Stop();
        _activeVoice = voice;
    }

    /// <summary>
    /// The bubbles now playing. Calls, incoming call answers and window close stop them through
    /// these references.
    /// </summary>
    private VoiceBubble? _activeVoice;
    private VideoNoteBubble? _activeVideoNote;
    /// <summary>
    /// Bound to ChatsList in the constructor. LoadConversationsAsync, search and realtime events
    /// replace or insert rows here.
    /// </summary>
    private readonly ObservableCollection<ChatItem> _chats = [];
    private readonly FormsNotifyIcon _trayIcon;
    private ChatItem? _activeChat;
    /// <summary>
    /// Rows of the open chat, bound to MessagesList. Confirmed messages come first in ascending Id
    /// order, followed by pending outgoing rows with Id 0.
    /// </summary>
    private readonly ObservableCollection<ChatMessage> _messages = [];
    /// <summary>
    /// Ids that were hidden or deleted in the open chat. They stop late sync or realtime copies
    /// from coming back, and the set is emptied when another chat is selected.
    /// </summary>
    private readonly HashSet<long> _removedMessages = [];
    /// <summary>
    /// Photo album draft for the composer, capped at 12 images. While it is not empty, sending
    /// queues the photos with the typed text as caption.
    /// </summary>
    private readonly List<System.Windows.Media.Imaging.BitmapSource> _clipboardPhotos = [];
    /// <summary>
    /// True while SearchBox shows the grey hint text instead of a real query, so search actions
    /// ignore that text.
    /// </summary>
    private bool _searchPlaceholder = true;
    /// <summary>
    /// Single-flight guard for SyncSelectedChatAsync. A call that arrives while a sync runs sets
    /// _syncAgain, and the finally block then runs exactly one more sync.
    /// </summary>
    private bool _syncInProgress;
    private bool _syncAgain;
    /// <summary>
    /// Raised on chat switch, delete, clear and sign-out. A sync compares it with the value it
    /// captured before its request and discards results from an older view.
    /// </summary>
    private long _historyRevision;
    /// <summary>
    /// Watermark from a chat clear: messages whose Id is at or below it stay hidden and are never
    /// saved again for this chat.
    /// </summary>
    private long _clearedThrough;
    /// <summary>
    /// Server cursors of the open chat, read from the store on chat switch and saved after each
    /// successful sync. Each sync asks only for messages and events after them.
    /// </summary>
    private long _eventCursor;
    private long _messageCursor;
    private ChatMessage? _replyTo;
    private ChatMessage? _editingMessage;
    /// <summary>
    /// Stops a second edit request for the same message while the first is still awaited.
    /// </summary>
    private bool _savingEdit;
    private bool _savingClipboardPhoto;
    /// <summary>
    /// Keeps delete and clear from overlapping while one of them is in flight.
    /// </summary>
    private bool _historyAction;
    /// <summary>
    /// Last presence value for the open peer. The typing indicator uses it to put back the
    /// online/offline text when typing stops.
    /// </summary>
    private bool _peerOnline;
    /// <summary>
    /// Call id of the invite now being prompted. While it is set, further invites are ignored.
    /// </summary>
    private string? _pendingCallInvite;
    private IncomingCallPrompt? _incomingPrompt;
    private readonly DesktopPreferences _preferences = DesktopPreferences.Load();
    /// <summary>
    /// Call ids already handled, so repeated invite events do not ring twice. _inviteOrder keeps
    /// insertion order so the oldest id can be evicted once there are more than 128.
    /// </summary>
    private readonly HashSet<string> _seenInvites = [];
    private readonly Queue<string> _inviteOrder = [];
    /// <summary>
    /// Set by an explicit exit, from the tray menu or the installer. OnClosing then really closes
    /// the window instead of hiding it to the tray.
    /// </summary>
    private bool _exitRequested;
    /// <summary>
    /// Peer of the last tray balloon, opened when that balloon is clicked. Each new balloon
    /// overwrites it.
    /// </summary>
    private string? _notificationPeer;
    /// <summary>
    /// Peer from a notification that arrived before the workspace was shown. ShowWorkspaceAsync
    /// opens it after sign-in.
    /// </summary>
    private Guid? _pendingNotificationPeer;
    private readonly RecentNotificationIds _notifiedMessages = new();
    /// <summary>
    /// Client ids of outbox items that failed for good. Drains skip them until the retry menu item
    /// removes the id. The set lives in memory only.
    /// </summary>
    private readonly HashSet<Guid> _failedOutgoing = [];
    /// <summary>
    /// Shared by the realtime, typing and outbox loops. Cancelling it stops all three, and the
    /// photo queue also checks it to detect a sign-out.
    /// </summary>
    private CancellationTokenSource? _realtimeCancellation;
    /// <summary>
    /// Peer to announce as "typing", with the tick of the last composer edit. SendTypingAsync reads
    /// both on its timer.
    /// </summary>
    private string? _typingPeer;
    private long _lastTypingEdit;
    /// <summary>
    /// Updates the recording label every 100 ms while the mic button is held.
    /// </summary>
    private readonly DispatcherTimer _voiceTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Ticks every 15 s and writes ChatListClock, so bindings that depend on that property are
    /// re-evaluated while the window is visible.
    /// </summary>
    private readonly DispatcherTimer _chatListClock = new() { Interval = TimeSpan.FromSeconds(15) };
    public DateTimeOffset ChatListClock => (DateTimeOffset)GetValue(ChatListClockProperty);
    /// <summary>
    /// Read-only dependency property: only the private key can set it, which this window does on
    /// clock ticks and when the window becomes visible.
    /// </summary>
    private static readonly DependencyPropertyKey ChatListClockPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(ChatListClock),
            typeof(DateTimeOffset),
            typeof(MainWindow),
            new PropertyMetadata(DateTimeOffset.MinValue));
    public static readonly DependencyProperty ChatListClockProperty =
        ChatListClockPropertyKey.DependencyProperty;
    /// <summary>
    /// Cancellation source of the running file upload or download, or null when idle. While it is
    /// set, the file button cancels instead of starting a new transfer.
    /// </summary>
    private CancellationTokenSource? _transfer;
    /// <summary>
    /// Single-flight guard for DrainOutboxAsync, with a flag that requests one more pass.
    /// </summary>
    private bool _drainingOutbox;
    private bool _drainOutboxAgain;
    /// <summary>
    /// Recording state captured at mouse-down: recorder, account scope, target chat, reply and
    /// press position. The voice clip therefore goes to the chat where recording began, even if the
    /// selection changes meanwhile.
    /// </summary>
    private DesktopVoiceRecorder? _recorder;
    private string? _recordingScope;
    private ChatItem? _recordingPeer;
    private ChatMessage? _recordingReply;
    private Point _micOrigin;
    /// <summary>
    /// True while a finished recording is being encoded and queued. It blocks a new press until
    /// that ends.
    /// </summary>
    private bool _finishingVoice;
    private PendingUpload? _pendingUpload;
    private UpdateWindow? _updateWindow;

    public MainWindow()
    {
        // The photo cache lives in a folder under local application data and downloads through the
        // client.
        Photos = new(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYRIBEX", "PhotoCache"),
            _client.DownloadPhotoAsync);
        InitializeComponent();
        SidebarToggle.IsChecked = _preferences.SidebarExpanded;
        UpdateSidebarToggleLabel();
        // Photo paste is intercepted in two ways, the text box pasting event and the Paste command
        // binding, so that Ctrl+V or the context menu can attach a photo instead of pasting text.
        DataObject.AddPastingHandler(MessageBox, MessageBox_Pasting);
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste,
            PasteClipboardPhoto, CanPasteClipboardPhoto));
        WindowAppearance.UseDarkCaption(this);
        // The tray icon is visible from the start, and its context menu holds the window and
        // notification settings.
        _trayIcon = new FormsNotifyIcon { Icon = LoadTrayIcon(), Text = "Салом", Visible = true,
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip() };
        // Tray menu and double-click handlers run the restore through the window's dispatcher.
        _trayIcon.ContextMenuStrip.Items.Add("Открыть Салом", null, (_, _) => Dispatcher.Invoke(RestoreFromTray));
        _trayIcon.DoubleClick += (_, _) => Dispatcher.Invoke(RestoreFromTray);
        var ringtone = new System.Windows.Forms.ToolStripMenuItem("Звук входящего звонка")
        {
            CheckOnClick = true,
            Checked = _preferences.IncomingRingtone
        };
        // The preference is saved at once. If saving fails only a toast appears, and the menu
        // check stays as the user set it.
        ringtone.CheckedChanged += (_, _) =>
        {
            _preferences.IncomingRingtone = ringtone.Checked;
            if (!_preferences.TrySave()) ShowToast("Не удалось сохранить настройку");
        };
        _trayIcon.ContextMenuStrip.Items.Add(ringtone);
        var privatePreview = new System.Windows.Forms.ToolStripMenuItem("Скрывать текст в уведомлениях")
        {
            CheckOnClick = true,
            Checked = _preferences.PrivateNotificationPreview
        };
        privatePreview.CheckedChanged += (_, _) =>
        {
            _preferences.PrivateNotificationPreview = privatePreview.Checked;
            if (!_preferences.TrySave()) ShowToast("Не удалось сохранить настройку");
        };
        _trayIcon.ContextMenuStrip.Items.Add(privatePreview);
        _trayIcon.ContextMenuStrip.Items.Add("Настройки уведомлений Windows", null,
            (_, _) => Process.Start(new ProcessStartInfo("ms-settings:notifications")
            { UseShellExecute = true }));
        // Sets _exitRequested before Close so that OnClosing does not turn this close into a
        // hide-to-tray.
        _trayIcon.ContextMenuStrip.Items.Add("Выйти из SYRIBEX", null,
            (_, _) => Dispatcher.Invoke(() => { _exitRequested = true; Close(); }));
        // Clicking a balloon opens the chat of the most recent balloon, which is kept in
        // _notificationPeer.
        _trayIcon.BalloonTipClicked += (_, _) => _ = Dispatcher.InvokeAsync(async () =>
        {
            if (_notificationPeer is { } peer) await OpenNotificationChatAsync(peer);
        });
        ChatsList.ItemsSource = _chats;
        _chatListClock.Tick += (_, _) =>
            SetValue(ChatListClockPropertyKey, DateTimeOffset.UtcNow);
        // The clock runs only while the window is visible. Becoming visible writes the current
        // time at once, so relative times are fresh without waiting 15 s.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                SetValue(ChatListClockPropertyKey, DateTimeOffset.UtcNow);
                _chatListClock.Start();
            }
            else _chatListClock.Stop();
        };
        MessagesList.ItemsSource = _messages;
        // The open peer counts as "typing" only while the window is visible, the composer has
        // keyboard focus and its text is not blank. Every edit stamps the time that
        // SendTypingAsync compares against its 3.5 s window.
        MessageBox.TextChanged += (_, _) =>
        {
            _typingPeer = IsVisible && MessageBox.IsKeyboardFocused &&
                !string.IsNullOrWhiteSpace(MessageBox.Text) ? _activeChat?.Id : null;
            _lastTypingEdit = Environment.TickCount64;
        };
        Loaded += Window_Loaded;
        // Each time the window is activated, a quiet sync of the open chat runs, reporting no
        // errors.
        Activated += (_, _) =>
        {
            if (_client.HasSession) _ = SyncSelectedChatAsync(false);
        };
        // Losing activation cancels a voice recording in progress rather than sending it.
        Deactivated += async (_, _) => await FinishRecordingAsync(true);
        _voiceTimer.Tick += (_, _) =>
        {
            var recorder = _recorder;
            if (recorder is null) return;
            // At the recorder's maximum length the label shows the capped time, and the timer
            // stops updating it.
            if (recorder.Elapsed.TotalMilliseconds >= DesktopVoiceRecorder.MaximumMs)
            {
                VoiceRecordingStatus.Text = "●  05:00   ·   Отпусти для отправки";
                _voiceTimer.Stop();
                return;
            }
            VoiceRecordingStatus.Text = $"●  {recorder.Elapsed:mm\\:ss}   ·   ← Отмена";
        };
    }

    /// <summary>
    /// Loads the tray icon from the application's embedded resources and throws if the resource is
    /// not included.
    /// </summary>
    private static FormsIcon LoadTrayIcon()
    {
        using var stream = Application.GetResourceStream(
            new Uri("pack://application:,,,/assets/syribex.ico", UriKind.Absolute))?.Stream
            ?? throw new InvalidOperationException("Иконка Салом не включена в приложение.");
        return new FormsIcon(stream);
    }

    /// <summary>
    /// Runs only when a saved session exists. If validation fails while the session is still
    /// present, the workspace opens in offline mode with cached data. If the session was dropped,
    /// the login pane shows the expiry message instead.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (!_client.HasSession) return;
        LoginStatus.Text = "Проверяю сохранённый вход…";
        try
        {
            await _client.ValidateSessionAsync();
            await ShowWorkspaceAsync();
        }
        catch (Exception) when (_client.HasSession)
        {
            await ShowWorkspaceAsync();
            SetConnection("●  офлайн", online: false);
        }
        catch (Exception)
        { LoginStatus.Text = "Сессия истекла. Войди через Google или email."; }
    }

    /// <summary>
    /// Asks for a username and a display name, with the username as the default display name. A
    /// blank answer to either cancels. The button is disabled while the sign-in call runs.
    /// </summary>
    private async void GoogleSignIn_Click(object sender, RoutedEventArgs e)
    {
        var username = Interaction.InputBox("Username Салом (4–24 латинские буквы, цифры или _):",
            "Вход в Салом", "").Trim();
        if (username.Length == 0) return;
        var display = Interaction.InputBox("Как показывать твоё имя в Салом?", "Профиль Салом",
            username).Trim();
        if (display.Length == 0) return;

        GoogleButton.IsEnabled = false;
        LoginStatus.Text = "Открылся безопасный вход Google…";
        // A leading @ typed by the user is stripped before the username is sent.
        try { await _client.SignInAsync(display, username.TrimStart('@')); await ShowWorkspaceAsync(); }
        catch (Exception ex) { LoginStatus.Text = ex.Message; }
        finally { GoogleButton.IsEnabled = true; }
    }

    /// <summary>
    /// Email sign-in has up to three steps: request a code, verify it, and, when the server reports
    /// needs_username, register with the returned ticket. A blank code cancels. AcceptEmail
    /// receives the response that finished the flow.
    /// </summary>
    private async void EmailSignIn_Click(object sender, RoutedEventArgs e)
    {
        var email = Interaction.InputBox("Email для входа:", "Салом · Email", "").Trim();
        if (email.Length == 0) return;

        try
        {
            // The code request's response is not read; it only has to succeed before the user is
            // asked for the code.
            using var _ = await _client.EmailAsync("code", new { email });
            var code = Interaction.InputBox("6 цифр из письма. Код действует 5 минут.",
                "Подтверждение Email", "").Trim();
            if (code.Length == 0) return;

            using var verified = await _client.EmailAsync("verify", new { email, code });
            if (verified.RootElement.TryGetProperty("needs_username", out var needsUsername)
                && needsUsername.GetBoolean())
            {
                var username = Interaction.InputBox("Выбери username:", "Новый аккаунт", "");
                var display  = Interaction.InputBox("Твоё имя:", "Новый аккаунт", username);
                // Registration sends the ticket from the verify response together with the chosen
                // username and display name.
                using var done = await _client.EmailAsync("register", new
                {
                    email,
                    ticket = verified.RootElement.GetProperty("ticket").GetString(),
                    username,
                    display_name = display
                });
                _client.AcceptEmail(done);
            }
            else _client.AcceptEmail(verified);
            await ShowWorkspaceAsync();
        }
        catch (Exception ex) { LoginStatus.Text = ex.Message; }
    }

    /// <summary>
    /// Switches from the login pane to the workspace, loads the chat list, then restarts the
    /// background loops with a fresh cancellation source. The previous source is cancelled first,
    /// so a second sign-in never leaves two realtime loops running.
    /// </summary>
    private async Task ShowWorkspaceAsync()
    {
        LoginPane.Visibility = Visibility.Collapsed;
        Workspace.Visibility = Visibility.Visible;
        LoginStatus.Text = "";
        ConnectionState.Text = "●  подключаюсь…";
        ConnectionState.Foreground = System.Windows.Media.Brushes.Orange;
        await LoadConversationsAsync();
        _realtimeCancellation?.Cancel(); _realtimeCancellation?.Dispose();
        _realtimeCancellation = new CancellationTokenSource();
        _ = RealtimeLoopAsync(_realtimeCancellation.Token);
        _ = SendTypingAsync(_realtimeCancellation.Token);
        _ = RetryOutboxAsync(_realtimeCancellation.Token);
        // A notification clicked before sign-in is opened now that the chat list exists.
        if (_pendingNotificationPeer is { } pendingPeer)
        {
            _pendingNotificationPeer = null;
            await OpenNotificationChatAsync(pendingPeer.ToString());
        }
    }

    /// <summary>
    /// Sends queued items once at start, then every 8 s until cancelled. PeriodicTimer does not
    /// pile up ticks, so a slow drain is followed by at most one immediate extra pass.
    /// </summary>
    private async Task RetryOutboxAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(8));
        try
        {
            await DrainOutboxAsync();
            while (await timer.WaitForNextTickAsync(token))
                await DrainOutboxAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        { }
    }

    /// <summary>
    /// Replaces the sidebar with the server's list and keeps the open chat selected. Failures only
    /// show a toast, so the previous list stays.
    /// </summary>
    private async Task LoadConversationsAsync()
    {
        var scope = PhotoCacheScope;
        if (scope is null) return;
        try
        {
            var conversations = await _client.ConversationsAsync();
            // A response that arrives after a session change must not repopulate the sidebar.
            if (PhotoCacheScope != scope) return;
            // The selection is captured before Clear, because clearing the collection resets
            // ChatsList's selection.
            var selected = _activeChat;
            _chats.Clear();
            foreach (var chat in conversations) _chats.Add(chat);
            if (selected is not null)
            {
                // Keep the open chat listed even when the server list does not contain it.
                var current = _chats.FirstOrDefault(c => c.Id == selected.Id);
                if (current is null)
                {
                    // The re-added copy has an empty preview and zero unread, since the server did
                    // not report this chat.
                    current = selected with { Preview = "", UnreadCount = 0 };
                    _chats.Insert(0, current);
                }
                // The new row has the same Id as the open chat, so ChatsList_SelectionChanged
                // takes its "reselect" branch and only swaps the row data, without reloading
                // history.
                ChatsList.SelectedItem = current;
            }
            // With nothing selected, the first chat in the list opens.
            if (ChatsList.SelectedItem is null && _chats.Count > 0) ChatsList.SelectedIndex = 0;
        }
        catch (Exception ex) { ShowToast("Не удалось загрузить список чатов: " + ex.Message); }
    }

    private void SidebarToggle_Click(object sender, RoutedEventArgs e)
    {
        // Persists the sidebar state. The toggle's own check state is the source of truth.
        _preferences.SidebarExpanded = SidebarToggle.IsChecked == true;
        UpdateSidebarToggleLabel();
        if (!_preferences.TrySave()) ShowToast("Не удалось сохранить вид боковой панели");
    }

    private void UpdateSidebarToggleLabel()
    {
        var label = SidebarToggle.IsChecked == true
            ? "Свернуть боковую панель" : "Развернуть боковую панель";
        SidebarToggle.ToolTip = label;
        // The expanded sidebar column is 300 wide and the collapsed one 56.
        ChatsColumn.Width = new GridLength(SidebarToggle.IsChecked == true ? 300 : 56);
        System.Windows.Automation.AutomationProperties.SetName(SidebarToggle, label);
    }

    /// <summary>
    /// While the box shows the hint text or is blank, the button focuses the box instead of
    /// searching.
    /// </summary>
    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        if (_searchPlaceholder || string.IsNullOrWhiteSpace(SearchBox.Text)) SearchBox.Focus();
        else await SearchPeopleAsync();
    }

    private async void Search_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Enter or Key.Return)
        {
            e.Handled = true;
            await SearchPeopleAsync();
        }
    }

    /// <summary>
    /// People search runs first. Only when it finds nobody does a message search run, and that one
    /// uses the trimmed text without stripping the @. SearchButton.IsEnabled works as the reentry
    /// guard, for clicks and Enter alike.
    /// </summary>
    private async Task SearchPeopleAsync()
    {
        var query = SearchBox.Text.Trim().TrimStart('@');
        if (!SearchButton.IsEnabled) return;
        if (_searchPlaceholder || query.Length < 1) { SearchBox.Focus(); return; }
        SearchButton.IsEnabled = false;
        try
        {
            var found = await _client.SearchAsync(query);
            if (found.Count == 0)
            {
                var hits = await _client.SearchMessagesAsync(SearchBox.Text.Trim());
                if (hits.Count == 0) ShowToast("Ничего не найдено");
                else
                {
                    // Each hit's peer that is not listed yet is inserted at the top, and the chat
                    // of the first hit is selected.
                    foreach (var hit in hits)
                        if (_chats.All(c => c.Id != hit.PeerId))
                            _chats.Insert(0, new ChatItem(hit.PeerId,
                                string.IsNullOrWhiteSpace(hit.PeerName) ? "Собеседник" : hit.PeerName, "",
                                hit.Text, 0, 0));
                    ChatsList.SelectedItem = _chats.FirstOrDefault(chat => chat.Id == hits[0].PeerId);
                }
                return;
            }
            // Found people are inserted at index 0 one after another, so their order is reversed.
            // For new people P1 and P2 the list becomes P2, P1, and the first match in list order
            // selects P2.
            foreach (var person in found) if (_chats.All(c => c.Id != person.Id)) _chats.Insert(0, person);
            ChatsList.SelectedItem = _chats.FirstOrDefault(chat => found.Any(person => person.Id == chat.Id));
        }
        catch (Exception ex) { ShowToast(ex.Message); }
        finally { SearchButton.IsEnabled = true; }
    }


    /// <summary>
    /// Removes the hint text on first focus and switches to the normal text colour.
    /// </summary>
    private void Search_GotFocus(object sender, RoutedEventArgs e)
    {
        if (!_searchPlaceholder) return;
        SearchBox.Clear(); SearchBox.Foreground = System.Windows.Media.Brushes.White;
        _searchPlaceholder = false;
    }
    /// <summary>
    /// A box left blank gets the grey hint text back and is marked as a placeholder again.
    /// </summary>
    private void Search_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(SearchBox.Text)) return;
        SearchBox.Text = "Поиск по @username";
        SearchBox.Foreground = System.Windows.Media.Brushes.Gray;
        _searchPlaceholder = true;
    }

    /// <summary>
    /// Channel and group management open as modal dialogs that share this window's client. They do
    /// nothing without a session.
    /// </summary>
    private void Channels_Click(object sender, RoutedEventArgs e)
    {
        if (!_client.HasSession) return;
        new ChannelsWindow(_client) { Owner = this }.ShowDialog();
    }

    private void Groups_Click(object sender, RoutedEventArgs e)
    {
        if (!_client.HasSession) return;
        new GroupsWindow(_client) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Opening another chat resets everything tied to the previous chat, shows the cached history
    /// and queued outbox items, then syncs from the stored cursors with error reporting on.
    /// </summary>
    private async void ChatsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ChatsList.SelectedItem is not ChatItem chat || PhotoCacheScope is not { } scope) return;
        // Reselecting the open chat only refreshes its row data.
        if (_activeChat?.Id == chat.Id)
        {
            _activeChat = chat;
            return;
        }
        // Raising the revision makes any sync still in flight for the previous chat discard its
        // result.
        _historyRevision++;
        (_messageCursor, _eventCursor, _clearedThrough) = _store.ReadCursor(scope, chat.Id);
        _removedMessages.Clear();
        SetClipboardPhoto(null);
        // Composer text is cleared only when it held an edit; a normal draft is kept across chats.
        if (_editingMessage is not null) MessageBox.Clear();
        _editingMessage = null;
        SetReply(null);
        _peerOnline = false;
        _typingPeer = null;
        _activeChat = chat;
        PeerName.Text = chat.Name;
        PeerUsername.Text = string.IsNullOrWhiteSpace(chat.Username) ? "" : "@" + chat.Username;
        _messages.Clear();
        // Cached messages are shown first. Items still in the outbox for this chat follow as
        // pending rows with the "queued" label.
        foreach (var message in _store.Load(scope, chat.Id)) _messages.Add(message);
        foreach (var pending in _store.Outbox(scope, chat.Id))
            ShowOutgoing(pending, "В очереди");
        ScrollToLatest();
        await SyncSelectedChatAsync(true);
    }

    /// <summary>
    /// Keeps one realtime socket open while the session lasts. Each connect is limited to 15 s, and
    /// each receive to 55 s, which is long enough to cover the 20 s pings. Any failure or close
    /// leads to a reconnect after a backoff of 1, 2, 4, 8, 16, 30, 30… seconds, reset to 1 s after
    /// each successful connect.
    /// </summary>
    private async Task RealtimeLoopAsync(CancellationToken cancellationToken)
    {
        var delay = TimeSpan.FromSeconds(1);
        while (!cancellationToken.IsCancellationRequested && _client.HasSession)
        {
            try
            {
                using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                connectTimeout.CancelAfter(TimeSpan.FromSeconds(15));
                // The "*" argument is passed to the client's connect call as given.
                using var socket = await _client.ConnectRealtimeAsync("*", connectTimeout.Token);
                SetConnection("●  онлайн", online: true);
                // After each (re)connect, the chat list is reloaded and the open chat synced, so
                // anything missed while disconnected is fetched over HTTP.
                _ = RecoverRealtimeAsync();
                using var pingCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                var ping = SendRealtimePingsAsync(socket, pingCancellation.Token);
                delay = TimeSpan.FromSeconds(1);
                try
                {
                    while (!cancellationToken.IsCancellationRequested && socket.State == WebSocketState.Open)
                    {
                        // The receive timeout is linked to the ping token, so ending the ping loop
                        // also ends the wait. A timeout is not caused by the loop's own token and
                        // therefore lands in the reconnect catch.
                        using var receiveTimeout = CancellationTokenSource.CreateLinkedTokenSource(pingCancellation.Token);
                        receiveTimeout.CancelAfter(TimeSpan.FromSeconds(55));
                        using var payload = await _client.ReceiveRealtimeEventAsync(socket, receiveTimeout.Token);
                        // A closed socket falls through to the reconnect path below.
                        if (payload is null) break;
                        HandleRealtimeEvent(payload.RootElement);
                    }
                }
                finally
                {
                    // The ping task is cancelled and awaited before the socket is disposed by its
                    // using. Cancellation is swallowed, while other ping errors propagate and
                    // trigger a reconnect.
                    pingCancellation.Cancel();
                    try { await ping; }
                    catch (OperationCanceledException) { }
                }
                // A normal end of the receive loop is turned into an exception so that it goes
                // through the same reconnect-and-backoff path as a failure.
                throw new WebSocketException("Realtime connection closed.");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            { return; }
            catch
            {
                await Dispatcher.InvokeAsync(() => SetConnection("●  переподключение…", online: false));
                // While disconnected, the open chat is still synced over HTTP before waiting to
                // reconnect.
                await SyncSelectedChatAsync(false);
                try { await Task.Delay(delay, cancellationToken); }
                catch (OperationCanceledException) { return; }
                delay = TimeSpan.FromSeconds(Math.Min(30, delay.TotalSeconds * 2));
            }
        }
    }

    private async Task RecoverRealtimeAsync()
    {
        await LoadConversationsAsync();
        await SyncSelectedChatAsync(false);
    }

    /// <summary>
    /// Announces typing to the open peer at most every 350 ms tick. A peer counts as typing for 3.5
    /// s after the last edit, and the "typing" state is re-sent every 2 s while it lasts. When the
    /// peer changes or typing stops, the previous peer gets a single "not typing" message. Example:
    /// an edit at 0 ms sends true at about 350 ms, again at about 2.4 s, and false at about 3.5 s
    /// after the last edit.
    /// </summary>
    private async Task SendTypingAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(350));
        string? announced = null;
        var lastSent = 0L;
        var retryAfter = 0L;
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                var now = Environment.TickCount64;
                if (now < retryAfter) continue;
                var peer = IsVisible && now - _lastTypingEdit < 3_500 ? _typingPeer : null;
                // Nothing is sent when the announced peer has not changed and either nobody is
                // typing or the last announcement is under 2 s old.
                if (announced == peer && (peer is null || now - lastSent < 2_000)) continue;
                try
                {
                    using var request = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    request.CancelAfter(TimeSpan.FromSeconds(2));
                    // The previous peer is cleared before the stop request, so a failed stop is
                    // not repeated on the next tick.
                    if (announced is not null && announced != peer)
                    {
                        var stop = announced;
                        announced = null;
                        await _client.SetTypingAsync(stop, false, request.Token);
                    }
                    // The conditions are checked again after the stop request's await, because
                    // typing may have changed or timed out meanwhile.
                    if (peer is not null
                        && peer == _typingPeer
                        && IsVisible && Environment.TickCount64 - _lastTypingEdit < 3_500)
                    {
                        await _client.SetTypingAsync(peer, true, request.Token);
                        announced = peer;
                        lastSent = now;
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                    or InvalidOperationException or System.Text.Json.JsonException)
                {
                    // Presence has no delivery guarantee. Do not retry each edit while
                    // the peer/server/network is unavailable and do not show a toast.
                    retryAfter = Environment.TickCount64 + 2_000;
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        { }
    }

    /// <summary>
    /// Every 20 s, sends a ping text frame over the socket and then an HTTP heartbeat. A send
    /// failure ends this task and so drives a reconnect, while heartbeat failures are ignored.
    /// </summary>
    private async Task SendRealtimePingsAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && socket.State == WebSocketState.Open)
        {
            await Task.Delay(TimeSpan.FromSeconds(20), cancellationToken);
            if (socket.State != WebSocketState.Open) return;
            var payload = Encoding.UTF8.GetBytes("{\"type\":\"ping\"}");
            await socket.SendAsync(payload, WebSocketMessageType.Text, true, cancellationToken);
            // Refresh server-side availability too, but do not let a transient HTTP
            // heartbeat failure tear down an otherwise healthy realtime connection.
            try { await _client.HeartbeatAsync(cancellationToken); }
            catch { }
        }
    }

    /// <summary>
    /// Handles one realtime event by its "type" field. Presence and typing change only the open
    /// chat's header. Messages update the sidebar, the open chat and notifications. Call events go
    /// to the call prompt and the active call window. Unknown types are ignored.
    /// </summary>
    private void HandleRealtimeEvent(JsonElement payload)
    {
        if (!payload.TryGetProperty("type", out var kind)) return;
        var type = kind.GetString();
        var peerId = payload.TryGetProperty("peer_id", out var peer) ? peer.GetString() : null;
        var active = _activeChat;
        if (type == "presence" && active is not null && active.Id == peerId
            && payload.TryGetProperty("online", out var online))
        {
            _peerOnline = online.GetBoolean();
            // The header line is built as "@username · " followed by the online or offline text,
            // and the prefix is omitted when there is no username.
            PeerUsername.Text = (string.IsNullOrWhiteSpace(active.Username) ? "" : "@" + active.Username + "  ·  ")
                + (_peerOnline ? "в сети" : "не в сети");
        }
        else if (type == "typing" && active is not null && active.Id == peerId
            && payload.TryGetProperty("typing", out var typing))
        {
            PeerUsername.Text = typing.GetBoolean()
                ? "печатает…"
                : (string.IsNullOrWhiteSpace(active.Username) ? "" : "@" + active.Username + "  ·  ")
                    + (_peerOnline ? "в сети" : "не в сети");
        }
        else if (type == "message" && payload.TryGetProperty("message", out var messageJson))
        {
            var message = _client.ParseRealtimeMessage(messageJson);
            // For the user's own messages, including those sent from another device, the
            // conversation is the recipient; for incoming messages it is the sender.
            var conversationId = message.IsMine
                ? messageJson.GetProperty("recipient_id").GetString()
                : messageJson.GetProperty("sender_id").GetString();
            var chat = _chats.FirstOrDefault(item => item.Id == conversationId);
            // The sidebar preview uses the text, or the attachment name, or a generic attachment
            // label.
            var preview = (!string.IsNullOrWhiteSpace(message.Text) ? message.Text
                : message.AttachmentName ?? "Вложение");
            // For a chat not yet listed, an incoming message is notified with a generic title, and
            // the list is reloaded so the chat appears.
            if (chat is null)
            {
                if (!message.IsMine && conversationId is not null)
                    NotifyIncoming(message.Id, conversationId, "Новое сообщение", preview);
                _ = LoadConversationsAsync();
                return;
            }
            var index = _chats.IndexOf(chat);
            if (index >= 0)
            {
                // The preview changes only when the message is not older than the row's last
                // message, compared in Unix seconds. With LastMessageAt 1700 and a message from
                // 1690, the row stays as it is.
                var ordering = new DateTimeOffset(message.Created).ToUnixTimeSeconds();
                if (ordering >= chat.LastMessageAt)
                    _chats[index] = chat with { Preview = preview, LastMessageAt = ordering };
            }
            // The message is saved to the store only when AddVisibleMessage actually inserted it,
            // so duplicates from sync and the socket are written once.
            if (_activeChat?.Id == conversationId
                && AddVisibleMessage(message) && PhotoCacheScope is { } account)
            {
                _store.Save(account, chat.Id, [message]);
                ScrollToLatest();
            }
            if (message.IsMine && message.ClientId is { } clientId && conversationId is not null)
                TraceOutgoing(clientId, "websocket", 0);
            // The notification policy decides, based on who sent the message, whether its chat is
            // open, and the window's visibility, activation and minimized state.
            if (DesktopNotificationPolicy.ShouldNotify(message.IsMine,
                    _activeChat?.Id == conversationId, IsVisible, IsActive,
                    WindowState == WindowState.Minimized))
                NotifyIncoming(message.Id, chat.Id, chat.Name, preview);
            // The list is reloaded even after the local update, so unread counts come from the
            // server.
            _ = LoadConversationsAsync();
        }
        else if (type == "sync")
        {
            _ = LoadConversationsAsync();
            // A sync event reloads the list, and pulls history too when it concerns the open chat.
            if (active?.Id == peerId) _ = SyncSelectedChatAsync(false);
        }
        else if (type == "call_invite") _ = HandleIncomingCallAsync(payload.Clone());
        else if (type is "call_signal" or "call_state")
        {
            // When the invite being prompted is accepted, declined, cancelled, ended or missed
            // elsewhere, the prompt is closed remotely.
            if (type == "call_state" && _incomingPrompt is not null && _pendingCallInvite is not null
                && payload.TryGetProperty("call_id", out var promptCall)
                && promptCall.GetString() == _pendingCallInvite
                && payload.TryGetProperty("state", out var promptState))
                switch (promptState.GetString())
                {
                    case "accepted" or "declined" or "cancelled" or "ended" or "missed":
                        _incomingPrompt.EndRemote(); break;
                }
            // Call signals and states always go on to the active call window, if there is one, as
            // a cloned element.
            CallWindow.Active?.ReceiveEventAsync(payload.Clone());
        }
    }

    /// <summary>
    /// Shows one incoming call prompt at a time. An invite is ignored if it has no id, if another
    /// invite is ringing or a call is open, or if its id was seen before. The dedup set keeps 128
    /// ids; the 129th invite evicts the oldest.
    /// </summary>
    private async Task HandleIncomingCallAsync(JsonElement payload)
    {
        var callId = payload.TryGetProperty("call_id", out var id) ? id.GetString() : null;
        var callerId = payload.TryGetProperty("peer_id", out var peerId) ? peerId.GetString() : null;
        var callerName = payload.TryGetProperty("caller_name", out var name)
            ? name.GetString() ?? "Салом" : "Салом";
        if (string.IsNullOrWhiteSpace(callId) || _pendingCallInvite is not null
            || CallWindow.Active is not null || !_seenInvites.Add(callId)) return;
        _inviteOrder.Enqueue(callId);
        if (_inviteOrder.Count > 128) _seenInvites.Remove(_inviteOrder.Dequeue());
        var video = payload.TryGetProperty("mode", out var mode) && mode.GetString() == "video";
        _pendingCallInvite = callId;
        try
        {
            // This check is inside the try, so the finally block still clears _pendingCallInvite
            // on this early return.
            if (!_client.HasSession || CallWindow.Active is not null) return;
            // Ring for at most 45 s, and never past the invite's own expiry.
            var ringing = 45d;
            // Ringing lasts 45 s, or until expires_at (Unix seconds) if that comes sooner. With 30
            // s left the prompt rings 30 s; an invite already past its expiry is dropped without
            // ringing.
            if (payload.TryGetProperty("expires_at", out var expires)
                && expires.TryGetDouble(out var deadline))
                ringing = Math.Min(
                    ringing,
                    deadline - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d);
            if (ringing <= 0) return;
            var prompt = new IncomingCallPrompt(callerName, video, TimeSpan.FromSeconds(ringing),
                _preferences.IncomingRingtone);
            _incomingPrompt = prompt;
            var accepted = await prompt.ShowAsync();
            _incomingPrompt = null;
            if (!accepted)
            {
                // A decline is sent only when the user refused before the prompt timed out and the
                // caller id is known.
                if (!prompt.Expired && !string.IsNullOrWhiteSpace(callerId))
                    await _client.UpdateCallAsync(callId, "decline");
                return;
            }
            // Voice and video note playback stop before the call window opens. The window gets
            // this window as owner only when this window is visible.
            _activeVoice?.Stop();
            _activeVideoNote?.Stop();
            CallWindow.AnswerIncoming(_client, callId, callerName,
                IsVisible ? this : null, video, prompt.AnswerWithVideo);
        }
        catch (Exception ex) { ShowToast("Не удалось открыть звонок: " + ex.Message); }
        finally
        {
            _incomingPrompt = null;
            if (_pendingCallInvite == callId) _pendingCallInvite = null;
        }
    }

    /// <summary>
    /// The same handler serves both call buttons: a click on VideoCallButton starts a video call.
    /// Both buttons stay disabled until the start attempt ends.
    /// </summary>
    private async void Call_Click(object sender, RoutedEventArgs e)
    {
        if (_activeChat is null) { ShowToast("Сначала выбери чат"); return; }
        if (CallWindow.Active is not null || !CallButton.IsEnabled) return;
        CallButton.IsEnabled = VideoCallButton.IsEnabled = false;
        try
        {
            await CallWindow.StartOutgoingAsync(_client, _activeChat.Id, _activeChat.Name,
                this, ReferenceEquals(sender, VideoCallButton));
        }
        catch (Exception ex) { ShowToast("Не удалось начать звонок: " + ex.Message); }
        finally { CallButton.IsEnabled = VideoCallButton.IsEnabled = true; }
    }

    /// <summary>
    /// Notifies about a message once per id. With the window in front, an in-app toast is shown.
    /// Otherwise a system toast is tried first; if it does not show, a tray balloon follows, unless
    /// the sender is muted for this owner or the tray icon is hidden. Bodies over 110 characters
    /// are cut to 110 plus an ellipsis.
    /// </summary>
    private void NotifyIncoming(long messageId, string peerId, string title, string body)
    {
        if (!_notifiedMessages.Add(messageId)) return;
        // Private preview replaces both the title and the text with generic ones before any of the
        // display paths below.
        if (_preferences.PrivateNotificationPreview) { title = "Салом"; body = "Новое сообщение"; }
        if (IsVisible && IsActive && WindowState != WindowState.Minimized)
        {
            ShowToast(title + ": " + (body.Length > 110 ? body[..110] + "…" : body));
        }
        else
        {
            var balloon = body.Length > 110 ? body[..110] + "…" : body;
            if (DesktopMessageToast.TryShow(messageId, peerId, title, balloon,
                    _client.NotificationOwner))
                return;
            if (_client.NotificationOwner is { } ownerText && Guid.TryParse(ownerText, out var owner)
                && Guid.TryParse(peerId, out var sender)
                && DesktopNotificationActions.Muted(owner, sender)) return;
            // After a close-to-tray the icon is hidden, so no balloon is shown.
            if (!_trayIcon.Visible) return;
            _notificationPeer = peerId;
            _trayIcon.ShowBalloonTip(4500, "Салом · " + title, balloon,
                FormsToolTipIcon.Info);
        }
    }

    /// <summary>
    /// Shows the window if it is hidden, makes the tray icon visible again, maximizes and activates
    /// the window.
    /// </summary>
    internal void RestoreFromTray()
    {
        if (!IsVisible) Show();
        _trayIcon.Visible = true;
        WindowState = WindowState.Maximized;
        Activate();
    }

    internal void ActivateNotification(Guid peer)
    {
        // Before the workspace is shown, remember the peer and open it once signed in.
        if (Workspace.Visibility != Visibility.Visible || !IsLoaded) _pendingNotificationPeer = peer;
        else _ = OpenNotificationChatAsync(peer.ToString());
    }

    /// <summary>
    /// Brings the window back and reloads the list first, so a chat that has only just appeared can
    /// be selected.
    /// </summary>
    private async Task OpenNotificationChatAsync(string peerId)
    {
        if (!_client.HasSession) return;
        RestoreFromTray();
        await LoadConversationsAsync();
        if (_chats.FirstOrDefault(chat => chat.Id == peerId) is { } chat)
            ChatsList.SelectedItem = chat;
    }

    private void SetConnection(string label, bool online)
    {
        ConnectionState.Text = label;
        ConnectionState.Foreground = online
            ? System.Windows.Media.Brushes.LightGreen
            : System.Windows.Media.Brushes.Orange;
    }

    /// <summary>
    /// Pulls the open chat's new messages, removals and edits since the stored cursors. It runs
    /// only while the window is active and the workspace is shown. Concurrent calls merge into one
    /// follow-up run. A result from an older revision or another account is discarded and triggers
    /// a fresh run.
    /// </summary>
    private async Task SyncSelectedChatAsync(bool reportErrors)
    {
        var scope = PhotoCacheScope;
        if (_activeChat is null || scope is null || !IsActive
            || Workspace.Visibility != Visibility.Visible) return;
        if (_syncInProgress) { _syncAgain = true; return; }
        _syncInProgress = true;
        try
        {
            var chat = _activeChat;
            var revision = _historyRevision;
            var history = await _client.MessagesAsync(chat.Id, _messageCursor, _eventCursor);
            // A response for another chat or account must stay out of the current store and window.
            if (revision != _historyRevision || PhotoCacheScope != scope)
            { _syncAgain = true; return; }
            // Hide and delete events, along with the server's clear watermark, remove rows from
            // the store and the view before new messages are added.
            var removals = history.Events
                .Where(change => change.Kind is "hide" or "delete")
                .Select(change => change.MessageId).ToArray();
            ApplyRemoval(scope, chat.Id, history.ClearedThrough, removals);
            // New messages at or below the clear watermark, or already removed, are neither saved
            // nor shown.
            var fresh = history.Messages
                .Where(message => message.Id > _clearedThrough && !_removedMessages.Contains(message.Id))
                .ToList();
            if (fresh.Count > 0) _store.Save(scope, chat.Id, fresh);
            var appended = fresh.Count(AddVisibleMessage);
            // Edits replace only rows that are already shown; an edit to a message not loaded here
            // is skipped.
            foreach (var change in history.Events)
            {
                if (change.Edited is not { } edited || _removedMessages.Contains(edited.Id))
                    continue;
                if (edited.Id <= _clearedThrough) continue;
                var existing = _messages.FirstOrDefault(message => message.Id == edited.Id);
                if (existing is not null)
                {
                    _store.Save(scope, chat.Id, [edited]);
                    _messages[_messages.IndexOf(existing)] = edited;
                }
            }
            // The next message cursor is the largest of the old cursor, the clear watermark and
            // the last returned message id. With cursor 40 and messages 41 to 45 it becomes 45;
            // with a clear up to 50 and no messages it becomes 50.
            var messageCursor = Math.Max(_messageCursor, Math.Max(
                history.ClearedThrough, history.Messages.LastOrDefault()?.Id ?? 0));
            // The cursors are stored before the fields change, so a restart resumes from the same
            // point.
            _store.SaveCursor(scope, chat.Id, messageCursor, history.EventCursor,
                _clearedThrough);
            _eventCursor = history.EventCursor;
            _messageCursor = messageCursor;
            if (appended > 0) ScrollToLatest();
            // The list is reloaded when there was unread or changed history, so unread counts and
            // previews follow the server.
            if (chat.UnreadCount > 0 || fresh.Count > 0 || removals.Length > 0) await LoadConversationsAsync();
            ConnectionState.Text = "●  синхронизировано";
            ConnectionState.Foreground = System.Windows.Media.Brushes.LightGreen;
        }
        catch (Exception ex)
        {
            ConnectionState.Text = "●  офлайн";
            ConnectionState.Foreground = System.Windows.Media.Brushes.Orange;
            if (reportErrors) ShowToast("Показываю сохранённую историю. " + ex.Message);
        }
        finally
        {
            _syncInProgress = false;
            // A request that came in during this run gets one follow-up run without error toasts.
            if (_syncAgain) { _syncAgain = false; _ = SyncSelectedChatAsync(false); }
        }
    }

    private async void Send_Click(object sender, RoutedEventArgs e) => await SendMessageAsync();

    /// <summary>
    /// Ctrl+V goes to the photo paste. Enter is always consumed, and ComposerInputPolicy decides
    /// from the Shift state whether it sends or inserts a new line.
    /// </summary>
    private async void MessageBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
        { e.Handled = TryPasteClipboardPhoto(Clipboard.GetDataObject); return; }
        if (e.Key is not Key.Enter) return;
        e.Handled = true;
        if (ComposerInputPolicy.ShouldSend(true,
            Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)))
        {
            // A held Enter key must not send the same message repeatedly.
            if (!e.IsRepeat) await SendMessageAsync();
        }
        else
        {
            // Insert the line break at the caret and place the caret after it.
            var caret = MessageBox.SelectionStart + Environment.NewLine.Length;
            // The line break replaces the selection, and the caret is set to the old selection
            // start plus the line break's length.
            MessageBox.SelectedText = Environment.NewLine;
            MessageBox.Select(caret, 0);
        }
    }

    /// <summary>
    /// A photo draft takes precedence and is sent with the text as caption. In edit mode the
    /// message is edited right away through the client. Otherwise the text is queued in the outbox
    /// and a drain starts. Blank text without photos does nothing.
    /// </summary>
    private async Task SendMessageAsync()
    {
        if (_activeChat is not { } chat || PhotoCacheScope is not { } scope)
        { ShowToast("Сначала выбери чат"); return; }
        // Once queued/sent, stop announcing typing for this peer.
        _typingPeer = null;
        var text = MessageBox.Text.Trim();
        if (_clipboardPhotos.Count > 0)
        {
            await QueueClipboardPhotosAsync(chat, scope, _clipboardPhotos.ToArray(), text);
            return;
        }
        if (text.Length == 0) return;
        if (_editingMessage is { } editing)
        {
            if (_savingEdit) return;
            _savingEdit = true;
            try
            {
                var saved = await _client.EditMessageAsync(editing.Id, text);
                // The edited message is saved even if the user has moved on. Only the view update
                // depends on still editing the same message in the same chat.
                _store.Save(scope, chat.Id, [saved]);
                if (!ReferenceEquals(_editingMessage, editing) || _activeChat?.Id != chat.Id) return;
                if (_messages.FirstOrDefault(message => message.Id == editing.Id) is { } row)
                    _messages[_messages.IndexOf(row)] = saved;
                CancelComposerAction();
            }
            catch (Exception ex) { ShowToast(ex.Message); }
            finally { _savingEdit = false; }
            return;
        }
        try
        {
            // Every queued message gets a new client id. Sync and realtime later match the
            // confirmed message to its pending row by that id.
            QueueOutgoing(new(Guid.NewGuid(), chat, text, _replyTo?.Id,
                DateTime.Now, null, null));
            MessageBox.Clear();
            SetReply(null);
            await DrainOutboxAsync();
        }
        catch
        { ShowToast("Не удалось сохранить сообщение в очереди. Попробуй ещё раз."); }
    }

    // Standard WPF command binding plus an exact PreviewKeyDown fallback. A photo paste is
    // confined to the composer; a photo-free paste remains ordinary text input.
    private void CanPasteClipboardPhoto(object sender, CanExecuteRoutedEventArgs e)
    {
        // The command is claimed only for the composer and only when the clipboard holds an image,
        // PNG data or a file list. Otherwise, or when the clipboard is busy, the event stays
        // unhandled and the text box's own paste decides.
        if (e.OriginalSource != MessageBox) return;
        try
        {
            if (!Clipboard.ContainsImage() && !Clipboard.ContainsData("PNG")
                && !Clipboard.ContainsFileDropList()) return;
            e.CanExecute = true;
            e.Handled = true;
        }
        catch (ExternalException) { }
    }

    private void PasteClipboardPhoto(object sender, ExecutedRoutedEventArgs e)
    {
        if (e.OriginalSource == MessageBox && TryPasteClipboardPhoto(Clipboard.GetDataObject))
            e.Handled = true;
    }

    /// <summary>
    /// When the pasted data held a photo, the normal text paste is cancelled.
    /// </summary>
    private void MessageBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (TryPasteClipboardPhoto(() => e.DataObject)) e.CancelCommand();
    }

    /// <summary>
    /// Returns true whenever the data held a photo, even if it was refused or could not be read, so
    /// the caller suppresses the text paste. It returns false only when there is no photo. A photo
    /// is refused without an open chat or during an edit.
    /// </summary>
    private bool TryPasteClipboardPhoto(Func<IDataObject?> getData)
    {
        try
        {
            var data = getData();
            if (data is null || ClipboardPhoto.Read(data) is not { } photo) return false;
            if (_activeChat is null || PhotoCacheScope is null) ShowToast("Сначала выбери чат.");
            else if (_editingMessage is not null)
                ShowToast("Заверши редактирование, чтобы прикрепить фото.");
            else SetClipboardPhoto(photo);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowToast(ex is InvalidDataException ? ex.Message : "Не удалось открыть скопированное фото.");
            return true;
        }
        catch (Exception ex) when (ex is ExternalException or FormatException
            or NotSupportedException or ArgumentException)
        {
            ShowToast("Не удалось прочитать фото из буфера. Скопируй его ещё раз.");
            return true;
        }
    }

    /// <summary>
    /// Null clears the album. Otherwise one photo is added, unless the album is being saved for
    /// sending or already holds 12.
    /// </summary>
    private void SetClipboardPhoto(System.Windows.Media.Imaging.BitmapSource? photo)
    {
        if (photo is null)
        {
            _clipboardPhotos.Clear();
        }
        else
        {
            if (_savingClipboardPhoto) return;
            if (_clipboardPhotos.Count == 12)
            {
                ShowToast("В альбом можно добавить до 12 фото.");
                return;
            }
            _clipboardPhotos.Add(photo);
        }
        RefreshClipboardPhotos();
    }

    private void RefreshClipboardPhotos()
    {
        // A new array is assigned each time because the list itself raises no change
        // notifications.
        ClipboardPhotoList.ItemsSource = _clipboardPhotos.ToArray();
        ClipboardPhotoCount.Text = $"Фото: {_clipboardPhotos.Count} из 12";
        ClipboardPhotoBanner.Visibility = _clipboardPhotos.Count == 0
            ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Removes one thumbnail, identified by the button's DataContext. Removal is blocked while the
    /// album is being saved.
    /// </summary>
    private void RemoveOneClipboardPhoto_Click(object sender, RoutedEventArgs e)
    {
        // Keep the unsent photos unchanged while they are being saved for sending.
        if (!_savingClipboardPhoto && sender is System.Windows.Controls.Button
            { DataContext: System.Windows.Media.Imaging.BitmapSource photo })
        {
            _clipboardPhotos.Remove(photo);
            RefreshClipboardPhotos();
        }
        MessageBox.Focus();
    }

    private void RemoveClipboardPhoto_Click(object sender, RoutedEventArgs e)
    {
        SetClipboardPhoto(null); MessageBox.Focus();
    }

    /// <summary>
    /// Writes each draft photo to a file in the photo outbox folder on a worker thread, then queues
    /// one outbox item for the whole album. Files written here are deleted in the finally block
    /// unless the item was queued.
    /// </summary>
    private async Task QueueClipboardPhotosAsync(ChatItem chat, string scope,
        System.Windows.Media.Imaging.BitmapSource[] photos, string caption)
    {
        if (_savingClipboardPhoto) return;
        _savingClipboardPhoto = true;
        var reply = _replyTo;
        var id = Guid.NewGuid();
        var folder = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "SYRIBEX", "PhotoOutbox");
        var paths = new List<string>(photos.Length);
        try
        {
            await Task.Run(() =>
            {
                foreach (var photo in photos)
                    paths.Add(ClipboardPhoto.Save(photo, folder, Guid.NewGuid()));
            });
            // If sign-out or an account switch won the race, discard rather than
            // enqueueing the photos under another account.
            if (PhotoCacheScope != scope || (_realtimeCancellation?.IsCancellationRequested ?? true))
                return;
            // One photo goes in PhotoPath, several go in PhotoPaths, and the other field stays
            // null. Three photos, for example, give PhotoPath null and a PhotoPaths list of three.
            QueueOutgoing(new(id, chat, caption, reply?.Id, DateTime.Now, null,
                null, paths.Count == 1 ? paths[0] : null,
                paths.Count > 1 ? [.. paths] : null));
            // The queued item now owns the files, so the list is emptied and the finally block
            // keeps them.
            paths.Clear();
            // The draft, caption and reply are cleared only if the user is still in the same chat
            // with the same album, caption and reply that were just queued.
            if (_activeChat?.Id == chat.Id
                && _clipboardPhotos.SequenceEqual(photos))
            {
                SetClipboardPhoto(null);
                if (MessageBox.Text.Trim() == caption) MessageBox.Clear();
                if (ReferenceEquals(_replyTo, reply)) SetReply(null);
            }
            _ = DrainOutboxAsync();
        }
        catch (Exception ex)
        {
            ShowToast(ex is InvalidDataException ? ex.Message : "Не удалось сохранить фото для отправки. Попробуй снова.");
        }
        finally
        {
            foreach (var path in paths) TryDeleteFile(path);
            _savingClipboardPhoto = false;
        }
    }

    /// <summary>
    /// Persists the item in the outbox before showing it, so it survives a restart. Each stage is
    /// traced with its elapsed time. Without an account it throws, and callers catch this.
    /// </summary>
    private void QueueOutgoing(DesktopOutgoing item)
    {
        var scope = PhotoCacheScope ?? throw new InvalidOperationException();
        var timing = Stopwatch.StartNew();
        TraceOutgoing(item.Id, "created", 0);
        _store.Enqueue(scope, item);
        TraceOutgoing(item.Id, "queued", timing.ElapsedMilliseconds);
        ShowOutgoing(item, "Отправляется");
        if (_activeChat?.Id == item.Peer.Id) ScrollToLatest();
        TraceOutgoing(item.Id, "visible", timing.ElapsedMilliseconds);
    }

    /// <summary>
    /// Adds or updates the pending row (Id 0) for an outbox item in the open chat, with a status
    /// label. Nothing happens if the confirmed message with this client id is already shown. A
    /// voice item shows a voice label, and photos without caption a photo label.
    /// </summary>
    private void ShowOutgoing(DesktopOutgoing item, string status)
    {
        if (_activeChat?.Id != item.Peer.Id) return;
        if (_messages.Any(message => message.Id > 0 && message.IsMine
            && message.ClientId == item.Id)) return;
        var visible = _messages.FirstOrDefault(message => message.Id == 0
            && message.ClientId == item.Id);
        var preview = item.Voice is not null ? "Голосовое сообщение"
            : (item.PhotoPath is not null || item.PhotoPaths is not null)
                && item.Text.Length == 0 ? "Фото" : item.Text;
        ChatMessage shown = new(0, preview, true, item.Created, null, null, null, null, false,
            null, item.Id,
            null, false, null, null, null)
        { PendingStatus = status };
        // An existing pending row is replaced in place, which is how upload progress updates the
        // label.
        if (visible is null) _messages.Add(shown);
        else _messages[_messages.IndexOf(visible)] = shown;
    }

    /// <summary>
    /// Sends each outbox item of the account, for all chats, in store order. Items marked failed
    /// are skipped. On success the confirmed message is stored, the item leaves the outbox, its
    /// local files are deleted, and the confirmed message replaces the pending row.
    /// </summary>
    private async Task DrainOutboxAsync()
    {
        // One drain at a time: a call that comes during it makes it run once more.
        if (_drainingOutbox) { _drainOutboxAgain = true; return; }
        _drainingOutbox = true;
        _drainOutboxAgain = false;
        try
        {
            foreach (var pending in _store.Outbox(PhotoCacheScope!))
            {
                if (_failedOutgoing.Contains(pending.Id)) continue;
                try
                {
                    ChatMessage sent;
                    var timing = Stopwatch.StartNew();
                    TraceOutgoing(pending.Id, "start", 0);
                    if (pending.Voice is not null)
                        sent = await _client.SendVoiceAsync(pending.Peer, pending.AudioPath!,
                            pending.Voice.DurationMs, pending.Id, null, pending.ReplyId);
                    else if (pending.PhotoPath is not null || pending.PhotoPaths is not null)
                    {
                        // Photo uploads show progress in percent on the pending row while they
                        // send.
                        ShowOutgoing(pending, "Отправляется");
                        sent = await _client.SendAttachmentAsync(pending.Peer,
                            pending.PhotoPaths ?? [pending.PhotoPath!],
                            pending.Text,
                            pending.Id,
                            new Progress<int>(value => ShowOutgoing(pending, $"Отправляется · {value}%")),
                            CancellationToken.None, pending.ReplyId);
                    }
                    else sent = await _client.SendAsync(pending.Peer, pending.Text, pending.ReplyId,
                        pending.Id);
                    // The HTTP response is authoritative delivery.
                    TraceOutgoing(pending.Id, "http_response", timing.ElapsedMilliseconds);
                    if (PhotoCacheScope is { } account)
                    {
                        _store.Save(account, pending.Peer.Id, [sent]);
                        _store.RemoveOutgoing(account, pending.Id);
                    }
                    var file = pending.PhotoPath ?? pending.AudioPath;
                    if (file is not null) TryDeleteFile(file);
                    else if (pending.PhotoPaths is not null)
                        foreach (var f in pending.PhotoPaths) TryDeleteFile(f);
                    if (_activeChat?.Id == pending.Peer.Id) AddVisibleMessage(sent);
                    TraceOutgoing(pending.Id, "visible", timing.ElapsedMilliseconds);
                }
                catch (Exception ex) when (PhotoCacheScope is { } account)
                {
                    // InvalidOperationException, IOException and HTTP 4xx count as permanent
                    // failures: the item is marked failed and is skipped until retried by hand.
                    // Network errors, timeouts and 5xx leave it queued for the next 8 s pass. A
                    // 413 therefore shows "not sent", while a 503 shows "will retry".
                    var failed = ex is InvalidOperationException or IOException
                        || (ex is HttpRequestException http && http.StatusCode is { } failedStatus
                            && (int)failedStatus is >= 400 and < 500);
                    if (failed) _store.MarkOutgoingFailed(account, pending.Peer.Id, pending.Id);
                    if (failed) _failedOutgoing.Add(pending.Id);
                    await LoadConversationsAsync();
                    if (_activeChat?.Id == pending.Peer.Id)
                        ShowOutgoing(pending, ex is OperationCanceledException
                            ? "В очереди" : failed
                                ? pending.Voice?.DurationMs is < 1_000 ? "Слишком короткое" : "Не отправлено"
                                : ex is HttpRequestException
                                    ? "Нет связи. Отправка повторится."
                                    : "Отправка повторится.");
                }
            }
        }
        finally { _drainingOutbox = false; }
        // The follow-up pass starts only after the flag is reset, so it is not turned away by the
        // guard.
        if (_drainOutboxAgain) await DrainOutboxAsync();
    }

    /// <summary>
    /// The retry menu item removes the item from the in-memory failed set and drains again.
    /// </summary>
    private async void RetryOutgoing_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.MenuItem { DataContext: ChatMessage { ClientId: { } id } })
        { _failedOutgoing.Remove(id); await DrainOutboxAsync(); }
    }

    /// <summary>
    /// Rebuilt each time it opens, so newly connected devices appear. Entry -1 means the system
    /// default, and the rest are WaveIn device indexes.
    /// </summary>
    private void MicrophoneMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.ContextMenu menu) return;
        menu.Items.Clear();
        try
        {
            AddMicrophoneOption(menu, -1, "Микрофон Windows по умолчанию");
            for (var i = 0; i < WaveInEvent.DeviceCount; i++)
                AddMicrophoneOption(menu, i, WaveInEvent.GetCapabilities(i).ProductName);
        }
        catch (Exception) { ShowToast("Не удалось получить список микрофонов."); }
    }

    private void AddMicrophoneOption(System.Windows.Controls.ContextMenu menu, int id, string name)
    {
        var item = new System.Windows.Controls.MenuItem
        {
            Header = name,
            IsCheckable = true,
            IsChecked = _preferences.Microphone == id
        };
        item.Click += (_, _) =>
        {
            // Only the preference changes; the next recording uses it.
            _preferences.Microphone = id;
            if (!_preferences.TrySave()) ShowToast("Не удалось сохранить настройку");
        };
        menu.Items.Add(item);
    }

    /// <summary>
    /// Press and hold records a voice message. The mouse is captured so that moves and the release
    /// still reach the button outside its bounds. Target chat, reply and account are captured now.
    /// </summary>
    private void Mic_Down(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_recorder is not null || _finishingVoice) return;
        if (_activeChat is not { } currentPeer
            || PhotoCacheScope is not { } currentScope)
        {
            ShowToast("Сначала выбери чат"); return;
        }
        if (!MicButton.CaptureMouse()) return;
        try
        {
            _micOrigin = e.GetPosition(this);
            _recordingPeer = currentPeer;
            _recordingReply = _replyTo;
            _recordingScope = currentScope;
            // The recorder uses the temp folder and the chosen microphone. If it cannot be
            // created, mouse capture is released and a toast is shown.
            _recorder = new(Path.GetTempPath(), _preferences.Microphone);
            VoiceRecordingStatus.Text = "●  00:00   ·   ← Отмена";
            VoiceRecordingStatus.Visibility = Visibility.Visible;
            _voiceTimer.Start();
        }
        catch (Exception)
        {
            MicButton.ReleaseMouseCapture();
            ShowToast("Микрофон недоступен. Проверь устройство и разрешение в настройках Windows.");
        }
    }

    /// <summary>
    /// Sliding 64 units to the left while held cancels. With the origin at x=500, a pointer at
    /// x=430 (70 to the left) cancels.
    /// </summary>
    private async void Mic_Move(object sender, MouseEventArgs e)
    {
        if (_recorder is null) return;
        if (_micOrigin.X - e.GetPosition(this).X >= 64) await FinishRecordingAsync(true);
    }

    private async void Mic_Up(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // On release the clip is sent, unless the pointer ended 64 or more units to the left of
        // the origin.
        await FinishRecordingAsync(_micOrigin.X - e.GetPosition(this).X >= 64);
    }

    private async void Mic_CaptureLost(object sender, MouseEventArgs e)
        => await FinishRecordingAsync(true);

    private async Task FinishRecordingAsync(bool cancel)
    {
        // Cancels or finishes the recording, then queues the clip for the chat where recording
        // began.
        if (_recorder is not { } recorder || _recordingPeer is not { } peer) return;
        // _recorder is cleared first, so a reentrant call, such as the capture-lost event raised
        // by releasing capture just below, returns at once.
        _recorder = null; _finishingVoice = true;
        _voiceTimer.Stop(); MicButton.ReleaseMouseCapture();
        VoiceRecordingStatus.Visibility = Visibility.Collapsed;
        var reply = _recordingReply;
        var recordingScope = _recordingScope;
        string? path = null;
        try
        {
            var id = Guid.NewGuid();
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYRIBEX", "VoiceOutbox");
            // The outbox folder is only created for a clip that will be kept.
            if (!cancel) Directory.CreateDirectory(folder);
            path = Path.Combine(folder, $"voice_{id:N}.m4a");
            var clip = await recorder.FinishAsync(path, cancel);
            // A cancelled recording, or one finished after an account change, is dropped, and the
            // finally block deletes its file.
            if (cancel || PhotoCacheScope != recordingScope) return;
            // A null clip means the recorder rejected it, and the user is asked to record at least
            // one second.
            if (clip is null) { ShowToast("Запиши хотя бы одну секунду."); return; }
            QueueOutgoing(new(id, peer, "", reply?.Id, DateTime.Now, path, clip));
            // The outbox item now owns the file, so it is not deleted in the finally block.
            path = null;
            if (_activeChat?.Id == peer.Id && ReferenceEquals(_replyTo, reply)) SetReply(null);
            _ = DrainOutboxAsync();
        }
        catch (Exception)
        {
            ShowToast("Не удалось записать голосовое. Проверь микрофон и его разрешения.");
        }
        finally
        {
            if (path is not null) TryDeleteFile(path);
            _finishingVoice = false;
        }
    }

    /// <summary>
    /// Best-effort delete: failures from locked or protected files are ignored.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// While a transfer runs, the file button cancels it. If an upload for this chat is pending,
    /// Yes resends it, No opens the picker and Cancel aborts. Photos picked together are added to
    /// the album draft; any other choice must be a single file, which is uploaded at once.
    /// </summary>
    private async void File_Click(object sender, RoutedEventArgs e)
    {
        if (_transfer is not null) { _transfer.Cancel(); return; }
        if (_activeChat is not { } chat || PhotoCacheScope is not { } uploadScope)
        { ShowToast("Сначала выбери чат"); return; }
        var upload = _pendingUpload;
        if (upload?.Peer.Id == chat.Id)
        {
            var answer = System.Windows.MessageBox.Show(this, "Повторить отправку? «Нет» откроет выбор файла.",
                "Передача файла", MessageBoxButton.YesNoCancel);
            if (answer == MessageBoxResult.Cancel) return;
            if (answer == MessageBoxResult.No) upload = null;
        }
        else upload = null;
        if (upload is null)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Выбрать фото или файл",
                CheckFileExists = true,
                Multiselect = true
            };
            if (dialog.ShowDialog(this) != true) return;
            var files = dialog.FileNames;
            // A selection made only of photos goes to the album. The combined total must stay
            // within 12, and nothing is added during an edit or an album save.
            if (files.All(file => PhotoDecoder.IsPhoto(null, file)))
            {
                if (_editingMessage is not null || _savingClipboardPhoto) return;
                if (files.Length + _clipboardPhotos.Count > 12)
                {
                    ShowToast("В альбом можно добавить до 12 фото.");
                    return;
                }
                try
                {
                    // The photos are decoded on a worker thread, with 2048 passed to the decoder
                    // as the size limit. They are added only if the same chat and account are
                    // still current.
                    var photos = await Task.Run(() => files
                        .Select(file => PhotoDecoder.Decode(file, 2048)).ToArray());
                    if (_activeChat?.Id == chat.Id && PhotoCacheScope == uploadScope)
                        foreach (var photo in photos) SetClipboardPhoto(photo);
                }
                catch { ShowToast("Не удалось открыть выбранные фотографии."); }
                return;
            }
            if (files.Length != 1) { ShowToast("Выбери до 12 фото или один файл."); return; }
            // The caption and reply are taken now, so a later retry sends the same ones.
            upload = new(chat, dialog.FileName, MessageBox.Text.Trim(), Guid.NewGuid(), _replyTo);
        }
        // The upload stays pending until it succeeds, so a failed or cancelled upload can be
        // resent from the same button.
        _pendingUpload = upload;
        await TransferAsync(async (progress, token) =>
        {
            var message = await _client.SendAttachmentAsync(upload.Peer, upload.Path, upload.Text,
                upload.Id, progress, token, upload.Reply?.Id);
            _pendingUpload = null;
            if (PhotoCacheScope == uploadScope)
            {
                if (_activeChat?.Id == upload.Peer.Id)
                {
                    // The message is saved only when it was newly shown in the open chat; the
                    // caption and reply are cleared only if they still match.
                    if (AddVisibleMessage(message))
                        _store.Save(uploadScope, upload.Peer.Id, [message]);
                    ScrollToLatest();
                    if (MessageBox.Text.Trim() == upload.Text) MessageBox.Clear();
                    if (ReferenceEquals(_replyTo, upload.Reply)) SetReply(null);
                }
            }
            ShowToast("Файл отправлен");
        });
    }

    private void ScrollToLatest()
    {
        if (_messages.Count > 0) MessagesList.ScrollIntoView(_messages[^1]);
    }

    // Remove a confirmed pending bubble by ClientId, then insert the durable row in ID order.
    private bool AddVisibleMessage(ChatMessage message)
    {
        if (message.IsMine && message.ClientId is { } clientId)
            if (_messages.FirstOrDefault(candidate => candidate.Id == 0
                && candidate.ClientId == clientId) is { } pending)
                _messages.Remove(pending);
        if (message.Id <= _clearedThrough || _removedMessages.Contains(message.Id)) return false;
        // Pending rows (Id 0) are assumed to sit after all confirmed rows, so the search starts
        // from the count of rows before the first pending one.
        var insertion = _messages.TakeWhile(candidate => candidate.Id != 0).Count();
        while (insertion > 0 && _messages[insertion - 1].Id > message.Id) insertion--;
        if (insertion > 0 && _messages[insertion - 1].Id == message.Id) return false;
        _messages.Insert(insertion, message);
        return true;
    }

    /// <summary>
    /// Deletes cleared and removed messages from the store and the view. The watermark only moves
    /// up. A reply whose target disappears is cancelled. Nothing happens when the watermark does
    /// not move and no ids are given.
    /// </summary>
    private void ApplyRemoval(string scope, string peerId, long clearedThrough, long[] removed)
    {
        if (clearedThrough <= _clearedThrough && removed.Length == 0) return;
        _store.RemoveHistory(scope, peerId, clearedThrough, removed);
        _clearedThrough = Math.Max(clearedThrough, _clearedThrough);
        _removedMessages.UnionWith(removed);
        // The loop runs backwards so that RemoveAt does not shift rows still to be checked.
        // Pending rows (Id 0) are kept.
        for (var i = _messages.Count - 1; i >= 0; i--)
            if (_messages[i].Id > 0 && (_messages[i].Id <= _clearedThrough
                || _removedMessages.Contains(_messages[i].Id))) _messages.RemoveAt(i);
        if (_replyTo is { } reply && (reply.Id <= _clearedThrough || _removedMessages.Contains(reply.Id)))
            SetReply(null);
    }

    private void SetReply(ChatMessage? message)
    {
        _replyTo = message;
        ReplyBanner.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
        // The label names "You" for the user's own message, otherwise the open chat's name.
        ReplyLabel.Text = message is null ? "" : "Ответ · " + (message.IsMine ? "Вы" : _activeChat?.Name);
        ReplyText.Text = message?.Preview ?? "";
    }

    private void CancelReply_Click(object sender, RoutedEventArgs e) => CancelComposerAction();

    /// <summary>
    /// Leaves edit or reply mode. The composer is emptied only when it held an edit, so a normal
    /// draft survives.
    /// </summary>
    private void CancelComposerAction()
    {
        if (_editingMessage is not null) MessageBox.Clear();
        _editingMessage = null;
        SetReply(null);
    }

    /// <summary>
    /// Editing reuses the reply banner with an edit label. The photo draft is dropped, since photos
    /// cannot be attached during an edit. The row must still be shown and marked editable.
    /// </summary>
    private void EditMessage_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem
            { DataContext: ChatMessage { CanEdit: true } message } || !_messages.Contains(message)) return;
        SetReply(null);
        SetClipboardPhoto(null);
        _editingMessage = message;
        ReplyBanner.Visibility = Visibility.Visible;
        ReplyLabel.Text = "Редактирование"; ReplyText.Text = message.Text;
        MessageBox.Text = message.Text; MessageBox.CaretIndex = MessageBox.Text.Length;
        MessageBox.Focus();
    }

    /// <summary>
    /// Scrolls to the quoted message only if it is in the loaded history.
    /// </summary>
    private void JumpToQuote_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem
            { DataContext: ChatMessage { ReplyId: { } id } }) return;
        if (_messages.FirstOrDefault(message => message.Id == id) is { } original)
            MessagesList.ScrollIntoView(original);
        else ShowToast("Исходное сообщение недоступно в загруженной истории.");
    }

    private void Reply_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.MenuItem { DataContext: ChatMessage message }
            && _messages.Contains(message))
        { CancelComposerAction(); SetReply(message); MessageBox.Focus(); }
    }

    private async void Reaction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem item
            || item.DataContext is not ChatMessage message
            || message.Id <= 0 || !_messages.Contains(message)) return;
        try
        {
            // Picking the reaction the user already has removes it, by sending null; any other tag
            // replaces it. A sync then loads the new state.
            await _client.SetReactionAsync(message.Id,
                (item.Tag as string) == message.MyReaction ? null : (item.Tag as string));
            await SyncSelectedChatAsync(false);
        }
        catch (Exception)
        { ShowToast("Не удалось изменить реакцию. Попробуй ещё раз."); }
    }

    /// <summary>
    /// When the menu was opened over a text box with a selection, only the selection is copied.
    /// Otherwise the text is copied, or the attachment name, or the preview.
    /// </summary>
    private void CopyMessage_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem { DataContext: ChatMessage message }) return;
        var item = sender as System.Windows.Controls.MenuItem;
        string selected = System.Windows.Controls.ItemsControl.ItemsControlFromItemContainer(item)
            is System.Windows.Controls.ContextMenu { PlacementTarget: System.Windows.Controls.TextBox box } ? box.SelectedText : "";
        string? text = selected.Length > 0 ? selected : (message.HasText ? message.Text
            : message.AttachmentName ?? message.Preview);
        try { Clipboard.SetText(text); }
        catch (ExternalException) { ShowToast("Буфер обмена занят. Попробуй ещё раз."); }
    }

    private async void CopyPhoto_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem
            { DataContext: ChatMessage { HasPhoto: true, AttachmentId: { } id } }
            || PhotoCacheScope is not { } scope) return;
        // The full-size photo is loaded through the cache, with a 2-minute timeout, before it is
        // put on the clipboard.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        try
        {
            var image = await Photos.LoadAsync(scope, id, PhotoCache.ViewerEdge, new Progress<int>(), timeout.Token);
            if (PhotoCacheScope != scope) return;
            Clipboard.SetImage(image);
            ShowToast("Изображение скопировано");
        }
        catch (ExternalException) { ShowToast("Буфер обмена занят. Попробуй ещё раз."); }
        catch (Exception) { ShowToast("Не удалось скопировать изображение. Попробуй ещё раз."); }
    }

    private void CopyAttachmentName_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem
            { DataContext: ChatMessage { AttachmentName: { Length: > 0 } name } }) return;
        try { Clipboard.SetText(name); }
        catch (ExternalException) { ShowToast("Буфер обмена занят. Попробуй ещё раз."); }
    }

    private void SaveMessagePhoto_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.MenuItem
            { DataContext: ChatMessage { HasPhoto: true } message }) SaveAttachment(message);
    }

    /// <summary>
    /// The menu item's Tag chooses "everyone" or self only, and "everyone" is only allowed for the
    /// user's own messages. The confirmation defaults to No. In the open chat, the revision is
    /// raised so that an in-flight sync cannot bring the row back.
    /// </summary>
    private async void DeleteMessage_Click(object sender, RoutedEventArgs e)
    {
        if (_historyAction || _activeChat is not { } chat || PhotoCacheScope is not { } account
            || sender is not System.Windows.Controls.MenuItem { DataContext: ChatMessage message, Tag: string scope }
            || !_messages.Contains(message)) return;
        var everyone = scope == "everyone";
        if (everyone && !message.IsMine) return;
        var label = everyone ? "Удалить сообщение у обоих участников?" : "Удалить сообщение только у себя?";
        if (System.Windows.MessageBox.Show(this, label, "Удаление сообщения", MessageBoxButton.YesNo,
                MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

        _historyAction = true;
        try
        {
            await _client.DeleteMessageAsync(message.Id, everyone);
            // A late response for a previous account must not touch the current account's history.
            if (PhotoCacheScope != account) return;
            if (_activeChat?.Id == chat.Id)
            {
                _historyRevision++;
                ApplyRemoval(account, chat.Id, 0, [message.Id]);
            }
            else _store.RemoveHistory(account, chat.Id, 0, [message.Id]);
            await LoadConversationsAsync();
        }
        catch (Exception ex) { ShowToast(ex.Message); }
        finally { _historyAction = false; }
    }

    private void ChatMenu_Click(object sender, RoutedEventArgs e)
    {
        if (_activeChat is null || sender is not Button { ContextMenu: { } menu } button) return;
        menu.PlacementTarget = button; menu.IsOpen = true;
    }

    /// <summary>
    /// Clears the chat only for this user. The server returns the watermark id, which is then
    /// applied through the same removal path as deletes.
    /// </summary>
    private async void ClearChat_Click(object sender, RoutedEventArgs e)
    {
        if (_historyAction || _activeChat is not { } chat || PhotoCacheScope is not { } account) return;
        if (System.Windows.MessageBox.Show(this, $"Очистить историю чата с {chat.Name} только у себя?",
                "Очистка диалога", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes) return;
        _historyAction = true;
        try
        {
            var cleared = await _client.ClearChatAsync(chat.Id);
            if (PhotoCacheScope != account) return;
            if (_activeChat?.Id == chat.Id)
            {
                _historyRevision++;
                ApplyRemoval(account, chat.Id, cleared, []);
            }
            else _store.RemoveHistory(account, chat.Id, cleared, []);
            await LoadConversationsAsync();
        }
        catch (Exception ex) { ShowToast(ex.Message); }
        finally { _historyAction = false; }
    }

    private void DownloadAttachment_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ChatMessage message }) SaveAttachment(message);
    }

    /// <summary>
    /// Saves an attachment through the photo cache as one transfer. Only one transfer runs at a
    /// time. The default file name is the attachment name without folders. Voice clips (defaulting
    /// to audio/mp4) and video notes pass a media type to the save call.
    /// </summary>
    internal async void SaveAttachment(ChatMessage message)
    {
        if (_transfer is not null) { ShowToast("Дождись окончания передачи или нажми «Отмена»"); return; }
        if (string.IsNullOrEmpty(message.AttachmentId) || PhotoCacheScope is not { } scope) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = Path.GetFileName(message.AttachmentName ?? "syribex-file")
        };
        if (dialog.ShowDialog(this) != true) return;
        await TransferAsync(async (progress, token) =>
        {
            await Photos.SaveAsync(scope, message.AttachmentId!, dialog.FileName, progress, token,
                message.HasVoice ? message.AttachmentMime ?? "audio/mp4"
                    : message.HasVideoNote ? "video/mp4" : null);
            ShowToast("Файл сохранён");
        });
    }

    /// <summary>
    /// Runs one upload or download with a cancel button that shows its progress. The error toast
    /// tells a user cancellation apart from an other cancellation, such as a timeout. Afterwards
    /// the button shows the retry label if an upload for the open chat is still pending, otherwise
    /// the file label.
    /// </summary>
    private async Task TransferAsync(Func<IProgress<int>, CancellationToken, Task> transfer)
    {
        using var cancellation = new CancellationTokenSource();
        _transfer = cancellation;
        FileButton.Content = "Отмена";
        var progress = new Progress<int>(percent =>
        {
            // Progress reports are ignored once this transfer has been cancelled or replaced.
            if (ReferenceEquals(_transfer, cancellation) && !cancellation.IsCancellationRequested)
                FileButton.Content = $"Отмена · {percent}%";
        });
        try { await transfer(progress, cancellation.Token); }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        { ShowToast("Передача отменена"); }
        catch (OperationCanceledException) { ShowToast("Передача прервалась по тайм-ауту. Попробуй снова."); }
        catch (Exception ex) { ShowToast(ex.Message); }
        finally
        { _transfer = null; FileButton.Content = _pendingUpload is not null && _pendingUpload.Peer.Id == _activeChat?.Id ? "Повторить" : "Файл"; }
    }

    private void AccountMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { ContextMenu: { } menu } button) return;
        menu.PlacementTarget = button; menu.IsOpen = true;
    }

    private void Update_Click(object sender, RoutedEventArgs e) => OpenUpdate();

    /// <summary>
    /// Keeps one update window, created on demand and forgotten when it closes.
    /// </summary>
    internal void OpenUpdate()
    {
        RestoreFromTray();
        if (_updateWindow is null)
        {
            _updateWindow = new UpdateWindow { Owner = this };
            _updateWindow.Closed += (_, _) => _updateWindow = null;
            _updateWindow.InstallRequested += InstallUpdate;
        }
        _updateWindow.Show();
        _updateWindow.Activate();
    }

    /// <summary>
    /// Starts the installer with --update and then closes the app for real. If the process cannot
    /// be started, the app stays open. The check against calls, transfers and recordings comes
    /// first.
    /// </summary>
    private void InstallUpdate(string installer)
    {
        // The installer must not replace the app during a call, a transfer or a recording.
        if (CallWindow.Active is not null || _transfer is not null || _recorder is not null)
        {
            ShowToast("Заверши звонок, запись или передачу файла перед обновлением.");
            return;
        }
        try
        {
            using (var process = Process.Start(new ProcessStartInfo(installer, "--update") { UseShellExecute = true }))
            {
                if (process is null) throw new InvalidOperationException();
                _exitRequested = true;
                Close();
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException or IOException)
        { ShowToast("Не удалось открыть установщик. Попробуй обновить ещё раз."); }
    }

    /// <summary>
    /// After confirmation, stops the background loops and any transfer, raises the revision to void
    /// in-flight syncs, clears the drafts and the open chat, then signs the client out and returns
    /// to the login pane.
    /// </summary>
    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        if (System.Windows.MessageBox.Show(this, "Выйти из аккаунта на этом компьютере?", "Аккаунт",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        _realtimeCancellation?.Cancel();
        _transfer?.Cancel();
        _pendingUpload = null;
        _historyRevision++;
        CancelComposerAction();
        SetClipboardPhoto(null);
        _client.SignOut();
        _notificationPeer = null;
        _pendingNotificationPeer = null;
        _activeChat = null;
        _chats.Clear();
        _messages.Clear();
        _realtimeCancellation?.Dispose();
        _realtimeCancellation = null;
        Workspace.Visibility = Visibility.Collapsed;
        LoginPane.Visibility = Visibility.Visible;
        ConnectionState.Text = "●  отключено";
        LoginStatus.Text = "Ты вышел из аккаунта на этом компьютере.";
    }

    /// <summary>
    /// While signed in, the close button hides the window and the tray icon instead of exiting and
    /// stops typing announcements. A real close happens only on an explicit exit, without a
    /// session, or when Windows ends the session.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (!e.Cancel && !_exitRequested && _client.HasSession && Application.Current is App { IsSessionEnding: false })
        {
            e.Cancel = true; _typingPeer = null; _trayIcon.Visible = false; Hide();
        }
    }

    /// <summary>
    /// True until an explicit exit and while a session exists, so notifications go on after a
    /// hide-to-tray.
    /// </summary>
    internal bool ShouldContinueNotifications => !_exitRequested && _client.HasSession;

    /// <summary>
    /// Final cleanup: stops playback, prompts, transfers and the loops, then disposes the tray icon
    /// so that it leaves the notification area.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _chatListClock.Stop();
        _updateWindow?.Close();
        _incomingPrompt?.EndRemote();
        _activeVoice?.Stop();
        _activeVideoNote?.Stop();
        _transfer?.Cancel(); _realtimeCancellation?.Cancel(); _realtimeCancellation?.Dispose();
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// Shows the message for 3.5 s, then hides the toast.
    /// </summary>
    private async void ShowToast(string message)
    {
        Toast.Text = message;
        Toast.Visibility = Visibility.Visible;
        await Task.Delay(3500);
        Toast.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Writes one trace line per outgoing stage with the client id and milliseconds since queueing
    /// or sending, so the timing of a message can be followed from creation through HTTP response
    /// to display.
    /// </summary>
    private static void TraceOutgoing(
        Guid id, string stage, long elapsed)
        => Trace.TraceInformation(
            $"SyribexMessage id={id} stage={stage} elapsed_ms={elapsed}");
}
