/*
 * Lets the user list groups, create one, add members by username, read the recent messages of the
 * selected group and post to it. Loading the window fetches the groups, and the first successful
 * fetch starts a single background WebSocket loop. That loop reloads messages whenever a
 * group_event for the active group arrives, and closing the window cancels it. _activeGroupId
 * holds the selected group, and an empty string means none. Async loads check it again after
 * awaiting, so results for a group the user has left are dropped.
 */
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Syribex.Desktop;

public partial class GroupsWindow : Window
{
    private readonly DesktopClient _client;
    private readonly List<DesktopClient.GroupInfo> _groups = [];
    private readonly List<GroupMessageViewModel> _messages = [];
    private string _activeGroupId = "";
    /// <summary>
    /// Created on the first successful group fetch and never replaced, so only one realtime loop
    /// runs per window.
    /// </summary>
    private CancellationTokenSource? _realtimeCancellation;

    internal GroupsWindow(DesktopClient client)
    {
        InitializeComponent();
        _client = client;
        Loaded += async (_, _) => await RefreshGroupsAsync();
    }

    protected override void OnClosed(EventArgs e)
    {
        _realtimeCancellation?.Cancel();
        base.OnClosed(e);
    }

    private async Task StartRealtimeLoopAsync(CancellationToken ct)
    {
        // The reconnect delay doubles after each failure (1, 2, 4, 8, 16, then 30 seconds at
        // most). It returns to 1 second once a connection subscribes.
        var retry = TimeSpan.FromSeconds(1);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var socket = await _client.ConnectRealtimeAsync("*", ct);
                await socket.SendAsync(Encoding.UTF8.GetBytes("""{"type":"subscribe","peer_id":"*"}"""),
                    WebSocketMessageType.Text, true, ct);
                retry = TimeSpan.FromSeconds(1);
                while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
                {
                    using var document = await _client.ReceiveRealtimeEventAsync(socket, ct);
                    // A null event ends this connection, and the outer loop then reconnects at
                    // once without waiting.
                    if (document is null) break;
                    var root = document.RootElement;
                    if (root.TryGetProperty("type", out var type)
                        && type.GetString() == "group_event"
                        && root.TryGetProperty("group_id", out var groupIdProp)
                        && groupIdProp.GetString() == _activeGroupId)
                    {
                        // The reload runs on the UI thread because LoadMessagesAsync updates the
                        // list controls.
                        await Dispatcher.InvokeAsync(LoadMessagesAsync);
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch
            {
                // Any other failure waits out the current delay before reconnecting. This includes
                // a cancellation not caused by the window's token.
                try { await Task.Delay(retry, ct); }
                catch (OperationCanceledException) { break; }
                retry = TimeSpan.FromSeconds(Math.Min(30, retry.TotalSeconds * 2));
            }
        }
    }

    private async void RetryGroups_Click(object sender, RoutedEventArgs e)
        => await RefreshGroupsAsync();

    private async Task RefreshGroupsAsync()
    {
        RetryGroups.IsEnabled = false;
        try
        {
            IReadOnlyList<DesktopClient.GroupInfo> groups = await _client.GroupsAsync();
            // The window may have closed while the request was running, and in that case nothing
            // on it is touched.
            if (!IsLoaded) return;
            GroupLoadError.Visibility = RetryGroups.Visibility = Visibility.Collapsed;
            GroupActions.IsEnabled = true;
            if (_realtimeCancellation is null)
            {
                _realtimeCancellation = new CancellationTokenSource();
                _ = StartRealtimeLoopAsync(_realtimeCancellation.Token);
            }
            _groups.Clear();
            _groups.AddRange(groups);
            GroupsList.ItemsSource = _groups.Select(g => new GroupItemViewModel(g)).ToList();
            // Replacing ItemsSource with new view models drops the selection. The active group is
            // selected again if it still exists, which raises SelectionChanged and reloads its
            // messages.
            if (_activeGroupId != "" && _groups.Any(g => g.Id == _activeGroupId))
            {
                GroupsList.SelectedItem = GroupsList.Items.Cast<GroupItemViewModel>()
                    .First(v => v.Id == _activeGroupId);
            }
        }
        catch (HttpRequestException error) when (error.StatusCode == HttpStatusCode.NotFound)
        {
            // A 404 gets its own message, separate from other failures.
            ShowGroupLoadError("Группы пока недоступны на сервере. Попробуй позже.");
        }
        catch (Exception)
        {
            ShowGroupLoadError("Не удалось загрузить группы. Проверь подключение.");
        }
        finally
        {
            RetryGroups.IsEnabled = true;
        }
    }

    private void ShowGroupLoadError(string message)
    {
        if (!IsLoaded) return;
        GroupActions.IsEnabled = false;
        GroupLoadError.Text = message;
        GroupLoadError.Visibility = RetryGroups.Visibility = Visibility.Visible;
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        string name = NewGroupName.Text.Trim();
        // Names must be at least two characters after trimming. Shorter input only shows a
        // message.
        if (name.Length < 2) { ShowToast("Укажи название группы (мин. 2 символа)"); return; }
        NewGroupName.IsEnabled = false;
        try
        {
            await _client.CreateGroupAsync(name, "");
            NewGroupName.Clear();
            await RefreshGroupsAsync();
        }
        catch (Exception ex) { ShowToast(ex.Message); }
        finally { NewGroupName.IsEnabled = true; }
    }

    private async void AddMember_Click(object sender, RoutedEventArgs e)
    {
        if (_activeGroupId == "") { ShowToast("Сначала выбери группу"); return; }
        // A leading @ is stripped, so @name and name add the same user.
        string name = MemberName.Text.Trim().TrimStart('@');
        if (name.Length < 1) { ShowToast("Введи username участника"); return; }
        MemberName.IsEnabled = false;
        try
        {
            await _client.AddGroupMemberAsync(_activeGroupId, name);
            MemberName.Clear();
            await RefreshGroupsAsync();
        }
        catch (Exception ex) { ShowToast(ex.Message); }
        finally { MemberName.IsEnabled = true; }
    }

    private async void GroupsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (GroupsList.SelectedItem is not GroupItemViewModel item) return;
        _activeGroupId = item.Id;
        GroupTitle.Text = item.Title;
        await LoadMessagesAsync();
    }

    private async Task LoadMessagesAsync()
    {
        try
        {
            // The group id is captured before the request, so a reply that arrives after the user
            // switched groups is discarded.
            string groupId = _activeGroupId;
            IReadOnlyList<DesktopClient.GroupMessageInfo> msgs =
                await _client.GroupMessagesAsync(groupId, 0, 100);
            if (groupId != _activeGroupId) return;
            _messages.Clear();
            _messages.AddRange(msgs.Select(m => new GroupMessageViewModel(m)));
            // A List<T> raises no change notifications, so Items.Refresh is what makes the view
            // show the new contents.
            MessagesList.ItemsSource = _messages;
            MessagesList.Items.Refresh();
            if (_messages.Count > 0)
                MessagesList.ScrollIntoView(_messages[_messages.Count - 1]);
        }
        catch (Exception ex) { ShowToast(ex.Message); }
    }

    private async void Send_Click(object sender, RoutedEventArgs e) => await SendAsync();

    private async void ChatInput_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter sends from the input box. Other keys do nothing here.
        if (e.Key == Key.Enter) await SendAsync();
    }

    private async Task SendAsync()
    {
        if (_activeGroupId == "") { ShowToast("Сначала выбери группу"); return; }
        string text = ChatInput.Text.Trim();
        if (text.Length < 1) return;
        ChatInput.IsEnabled = false;
        try
        {
            string groupId = _activeGroupId;
            // Each send gets a fresh GUID string. The message the server returns is appended only
            // if the same group is still active.
            var msg = await _client.SendGroupMessageAsync(groupId, text, Guid.NewGuid().ToString());
            if (groupId == _activeGroupId) _messages.Add(new GroupMessageViewModel(msg));
            MessagesList.ItemsSource = _messages;
            MessagesList.Items.Refresh();
            ChatInput.Clear();
            if (_messages.Count > 0)
                MessagesList.ScrollIntoView(_messages[_messages.Count - 1]);
        }
        catch (Exception ex) { ShowToast(ex.Message); }
        finally { ChatInput.IsEnabled = true; }
    }

    /// <summary>
    /// Messages appear in a modal box owned by this window, not in a Windows toast.
    /// </summary>
    private void ShowToast(string message)
    {
        MessageBox.Show(this, message, "Салом · Группы",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
