/*
 * Builds, in code, a WPF window for browsing channels, their posts and the comments on one post,
 * all against DesktopClient endpoints. `_post` and `_channel` pick one of three views that
 * RenderAsync rebuilds: a post's comments, a channel's posts, or a channel list filtered by search
 * text, category and own-channel flag. Buttons made by Action run through RunAsync, which takes
 * one action at a time and shows any exception in the status line. Pages of 30 rows are appended
 * by offset. A modal editor from ShowEditor creates channels and writes posts or comments, and
 * when posting in a channel it can also upload a file.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace Syribex.Desktop;

internal sealed class ChannelsWindow : Window
{
    /// <summary>
    /// The order here is also the order of CategoryPicker's items, so a picker's SelectedIndex
    /// indexes straight back into this array; the empty Id is "all" and sends no category filter.
    /// </summary>
    private static readonly (string Id, string Title)[] Categories =
    [
        ("", "Все"),
        ("news", "Новости"),
        ("music", "Музыка"),
        ("movies", "Кино"),
        ("games", "Игры"),
        ("other", "Другое"),
    ];
    private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(242, 242, 242));
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(218, 218, 218));
    private static readonly Brush Card = new SolidColorBrush(Color.FromRgb(42, 42, 42));
    /// <summary>
    /// Each Id is sent as the `kind` query parameter when listing a channel's posts.
    /// </summary>
    private static readonly (string Id, string Title)[] PostFilters =
    [
        ("all", "Публикации"),
        ("media", "Медиа"),
        ("files", "Файлы"),
        ("links", "Ссылки"),
    ];
    private readonly DesktopClient _client;
    /// <summary>
    /// File cache under local application data that fetches through the client's channel file
    /// download; it serves post thumbnails and "save as" downloads.
    /// </summary>
    private readonly PhotoCache _files;
    private readonly StackPanel _body = new();
    private readonly ScrollViewer _scroll;
    private readonly TextBlock _status = new() { Foreground = Accent, TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel _tools = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel _heading = new();
    /// <summary>
    /// Navigation state: a non-null `_post` wins over `_channel` in RenderAsync, and both null
    /// means the channel list.
    /// </summary>
    private string? _channel;
    private string? _post;
    private bool _mine;
    private string _postFilter = "all";
    /// <summary>
    /// Paging offset for the current list; reset to 0 on a full render and raised by 30 per "show
    /// more".
    /// </summary>
    private int _offset;
    /// <summary>
    /// Search text and category persist across renders so the list view refills its search box and
    /// picker.
    /// </summary>
    private string _query = "";
    private string _category = "";
    /// <summary>
    /// Re-entry guard set only by RunAsync.
    /// </summary>
    private bool _busy;
    internal ChannelsWindow(DesktopClient client)
    {
        _client = client;
        _files = new(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SYRIBEX", "ChannelFiles"), client.DownloadChannelFileAsync);
        Title = "Салом · Каналы";
        Icon = BitmapFrame.Create(new Uri("pack://application:,,,/assets/syribex.ico"));
        Width = 665; Height = 720; MinWidth = 435; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(20, 20, 20));
        Foreground = Ink;
        var root = new DockPanel { Margin = new Thickness(20) };
        var top = new StackPanel();
        top.Children.Add(_tools);
        top.Children.Add(_heading);
        top.Children.Add(_status);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        _scroll = new() { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(_scroll);
        Content = root;
        // The first render goes through RunAsync so a failed load shows up in the status line
        // instead of being lost.
        Loaded += async (_, _) => await RunAsync(() => RenderAsync());
    }
    /// <summary>
    /// Runs one UI action at a time: a click while another is running is dropped, not queued.
    /// Nested RenderAsync calls made inside an action run under the same guard. The three panels
    /// are disabled meanwhile, any exception becomes the status text, and the finally block
    /// restores both the flag and the panels.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        _body.IsEnabled = _heading.IsEnabled = _tools.IsEnabled = false;
        _status.Text = "";
        try { await action(); }
        catch (Exception e) { _status.Text = e.Message; }
        finally
        {
            _busy = false;
            _body.IsEnabled = _heading.IsEnabled = _tools.IsEnabled = true;
        }
    }
    /// <summary>
    /// Creates a styled button whose click runs the action through RunAsync.
    /// </summary>
    private Button Action(string caption, Func<Task> action)
    {
        var button = new Button { Content = caption, Padding = new Thickness(11, 6, 11, 6), Margin = new Thickness(0, 4, 6, 4), Foreground = Ink, Background = Card };
        button.Click += async (_, _) => await RunAsync(action);
        return button;
    }
    private static TextBlock Text(string value, double size = 14) => new()
    {
        Text = value,
        FontSize = size,
        Foreground = Ink,
        TextWrapping = TextWrapping.Wrap,
    };
    /// <summary>
    /// Appends a rounded card to the body and returns its inner stack for the caller to fill.
    /// </summary>
    private StackPanel AddCard()
    {
        var stack = new StackPanel();
        _body.Children.Add(new Border
        {
            Child = stack,
            CornerRadius = new(13),
            Background = Card,
            Padding = new(13),
            Margin = new(0, 0, 5, 8),
        });
        return stack;
    }
    /// <summary>
    /// Both helpers throw if the field is missing; Value turns a JSON null into an empty string.
    /// </summary>
    private static int Count(JsonElement row, string field) => row.GetProperty(field).GetInt32();
    private static string Value(JsonElement row, string field) => row.GetProperty(field).GetString() ?? "";
    /// <summary>
    /// With next false, it clears everything, resets the offset and rebuilds tools, heading and
    /// first page; with next true, it only appends the following page of rows to the body. The
    /// branches below just choose the URL, the array name in the response and the empty-list text.
    /// </summary>
    private async Task RenderAsync(bool next = false)
    {
        if (!next)
        {
            _offset = 0;
            _body.Children.Clear();
            _tools.Children.Clear();
            _heading.Children.Clear();
            _scroll.ScrollToTop();
        }
        string path, array, empty;
        // Copied to a local so the buttons created below keep this post id even after `_post`
        // changes.
        var post = _post;
        if (post is not null)
        {
            path = $"channel-posts/{post}/comments?offset={_offset}";
            array = "comments";
            empty = "Комментариев пока нет";
            if (!next)
            {
                _tools.Children.Add(Action("Назад", async () => { _post = null; await RenderAsync(); }));
                _tools.Children.Add(Action("Прокомментировать", () => WriteAsync(
                    $"channel-posts/{post}/comments",
                    "Комментарий")));
                _heading.Children.Add(Text("Комментарии", 26));
            }
        }
        else
        {
            var channel = _channel;
            if (channel is not null)
            {
                // The URL carries the offset and the selected post kind.
                path = $"channels/{channel}/posts?offset={_offset}&kind={_postFilter}"; array = "posts"; empty = "Публикаций пока нет";
                if (!next)
                {
                    _tools.Children.Add(Action("Назад", async () => { _channel = null; await RenderAsync(); }));
                    _tools.Children.Add(Action("Обновить", () => RenderAsync()));
                    // Channel details are fetched only on a full render, since a "show more" page
                    // reuses the existing heading.
                    using var item = await _client.ChannelAsync($"channels/{channel}");
                    var data = item.RootElement;
                    _heading.Children.Add(Text(Value(data, "title"), 27));
                    _heading.Children.Add(Text($"Подписчики · {Count(data, "subscribers")}"));
                    _heading.Children.Add(Text(Value(data, "description"), 14));
                    var filters = new WrapPanel();
                    foreach (var (id, title) in PostFilters)
                        filters.Children.Add(Action(title, async () =>
                        {
                            _postFilter = id;
                            await RenderAsync();
                        }));
                    _heading.Children.Add(filters);
                    // The owner gets a "new post" button; anyone else gets a subscribe toggle
                    // instead.
                    if (_client.ProfileId == Value(data, "owner_id"))
                        _tools.Children.Add(Action("Новая публикация", () => WriteAsync(
                            $"channels/{channel}/posts",
                            "Новая публикация")));
                    else
                    {
                        // The server reports subscription as an integer, and only 1 counts as
                        // subscribed.
                        var subscribed = Count(data, "subscribed") == 1;
                        _tools.Children.Add(Action(subscribed ? "Отписаться" : "Подписаться", async () =>
                        {
                            // Sends the opposite of the state read at render time, then re-renders
                            // so the label and subscriber count come from the server.
                            using var change = await _client.ChannelAsync(
                                $"channels/{channel}/subscription?enabled={!subscribed}",
                                HttpMethod.Put, new { });
                            await RenderAsync();
                        }));
                    }
                }
            }
            else
            {
                array = "channels"; empty = "Каналы не найдены";
                // A bool interpolates as "True" or "False"; the search text is URL-escaped.
                path = $"channels?offset={_offset}&mine={_mine}&q={Uri.EscapeDataString(_query)}";
                // The "all" category has an empty Id, so no category parameter is added for it.
                if (_category.Length > 0) path += "&category=" + _category;
                if (!next)
                {
                    var search = new TextBox
                    {
                        Text = _query,
                        MaxLength = 60,
                        ToolTip = "Поиск по названию",
                        MinWidth = 110,
                        Margin = new(0, 8, 6, 8),
                    };
                    AutomationProperties.SetName(search, "Поиск по названию");
                    var category = CategoryPicker(_category);
                    _tools.Children.Add(Action("Каталог", async () => { _mine = false; await RenderAsync(); }));
                    _tools.Children.Add(Action("Мои каналы", async () => { _mine = true; await RenderAsync(); }));
                    _tools.Children.Add(Action("+ Создать канал", CreateAsync));
                    _heading.Children.Add(Text(_mine ? "Мои каналы" : "Каналы", 27));
                    var filters = new DockPanel { LastChildFill = true };
                    // Search text and picker index are read when the button is clicked, not when
                    // it is built.
                    var find = Action("Найти", async () =>
                    {
                        _query = search.Text.Trim();
                        _category = Categories[category.SelectedIndex].Id;
                        await RenderAsync();
                    });
                    // Find and the picker are docked right before the search box is added last, so
                    // LastChildFill lets the box take the remaining width.
                    DockPanel.SetDock(find, Dock.Right); DockPanel.SetDock(category, Dock.Right);
                    filters.Children.Add(find); filters.Children.Add(category); filters.Children.Add(search);
                    _heading.Children.Add(filters);
                }
            }
        }
        // The empty-list text is shown only for the first page, so an empty later page adds
        // nothing.
        using var json = await _client.ChannelAsync(path);
        var root = json.RootElement; var rows = root.GetProperty(array);
        if (!next && rows.GetArrayLength() == 0)
            _body.Children.Add(Text(empty));
        foreach (var row in rows.EnumerateArray())
        {
            var id = Value(row, "id");
            var card = AddCard();
            if (array == "channels")
            {
                // Opening a channel always resets its post filter to "all".
                card.Children.Add(Action(Value(row, "title"), () => { _postFilter = "all"; _channel = id; return RenderAsync(); }));
                // The row's category id is mapped to its display title through Categories.
                card.Children.Add(Text($"{Categories.First(cat => cat.Id == Value(row, "category")).Title} · {Count(row, "subscribers")} подписчиков"));
            }
            else
            {
                if (array == "comments")
                    card.Children.Add(Text(Value(row, "author"), 16));
                card.Children.Add(Text(Value(row, "body")));
                if (array == "posts")
                {
                    // Only a string `file_name` marks an attachment; any other kind means the post
                    // has none.
                    if (row.GetProperty("file_name").ValueKind == JsonValueKind.String)
                    {
                        var name = Value(row, "file_name");
                        // A thumbnail is shown only for photo attachments and only when the client
                        // has a cache scope; it loads when the image enters the tree, and a failed
                        // load collapses it.
                        if (PhotoDecoder.IsPhoto(Value(row, "file_mime"), name)
                            && _client.PhotoCacheScope is { } scope)
                        {
                            var image = new Image
                            {
                                MaxHeight = 220,
                                HorizontalAlignment = HorizontalAlignment.Left,
                            };
                            card.Children.Add(image);
                            image.Loaded += async (_, _) =>
                            {
                                try { image.Source = await _files.LoadAsync(scope, id, PhotoCache.ThumbnailEdge, new Progress<int>(), default); }
                                catch { image.Visibility = Visibility.Collapsed; }
                            };
                        }
                        // The scope is read again at click time, and the download silently does
                        // nothing if it is null then.
                        card.Children.Add(Action("Скачать · " + name, async () =>
                        {
                            var scope = _client.PhotoCacheScope;
                            if (scope is null) return;
                            var dialog = new SaveFileDialog { FileName = Path.GetFileName(name) };
                            if (dialog.ShowDialog(this) == true)
                                await _files.SaveAsync(scope, id, dialog.FileName, new Progress<int>(), default);
                        }));
                    }
                    // A null reaction shows the placeholder label "Реакция".
                    var selected = row.GetProperty("my_reaction").GetString();
                    // Choices come from the page response, capped at 40; without that field, three
                    // default emoji are offered.
                    var choices = json.RootElement.TryGetProperty("reaction_choices", out var list)
                        ? list.EnumerateArray().Take(40).Select(x => x.GetString()!).ToArray()
                        : ["👍", "❤️", "🔥"];
                    var actions = new StackPanel { Orientation = Orientation.Horizontal };
                    // The action is a no-op; the extra Click handler below opens the picker menu.
                    var reactions = Action($"{selected ?? "Реакция"} · {Count(row, "reactions")}", () => Task.CompletedTask);
                    reactions.Click += (_, _) =>
                    {
                        var menu = new ContextMenu { PlacementTarget = reactions, Placement = PlacementMode.Top };
                        // Eight columns, so 40 choices fill five rows.
                        var grid = new UniformGrid { Columns = 8 };
                        foreach (var emoji in choices)
                        {
                            var option = Action(emoji, async () =>
                            {
                                menu.IsOpen = false;
                                // Picking the emoji already chosen sends null to clear it. The
                                // captured `selected` is then updated from the reply so the next
                                // pick toggles correctly, e.g. 👍 then 👍 again sends "👍" and then
                                // null.
                                using var result = await _client.ChannelAsync($"channel-posts/{id}/reaction", HttpMethod.Put, new { emoji = selected == emoji ? null : emoji });
                                selected = result.RootElement.GetProperty("emoji").GetString();
                                // Without a count in the reply the whole view is re-rendered;
                                // otherwise only this button's label changes and fades in.
                                if (!result.RootElement.TryGetProperty("reactions", out var count))
                                    await RenderAsync();
                                else
                                {
                                    reactions.Content = $"{selected ?? "Реакция"} · {count.GetInt32()}";
                                    reactions.BeginAnimation(OpacityProperty, new DoubleAnimation(0.45, 1, TimeSpan.FromMilliseconds(240)));
                                }
                            });
                            option.MinWidth = 39; option.Margin = new(2);
                            grid.Children.Add(option);
                        }
                        // StaysOpenOnClick keeps the menu up while a choice is clicked; each
                        // choice closes it itself.
                        menu.Items.Add(new MenuItem { Header = grid, StaysOpenOnClick = true, Focusable = false });
                        menu.IsOpen = true;
                    };
                    actions.Children.Add(reactions);
                    actions.Children.Add(Action($"Комментарии · {Count(row, "comments")}", () =>
                    {
                        _post = id;
                        return RenderAsync();
                    }));
                    card.Children.Add(actions);
                }
            }
        }
        // Any further page gets a "show more" button at the end of the body.
        if (root.GetProperty("has_more").GetBoolean())
        {
            // Declared first so the lambda can remove its own button.
            Button? more = null;
            more = Action("Показать ещё", async () =>
            {
                // The offset is raised before fetching and rolled back on failure, e.g. 0 → 30 →
                // 0, and the rethrow lets RunAsync show the error. The old button is removed only
                // after the page arrives, and that render adds a new one if still more remain.
                _offset += 30;
                try { await RenderAsync(true); _body.Children.Remove(more); }
                catch { _offset -= 30; throw; }
            });
            _body.Children.Add(more);
        }
    }

    /// <summary>
    /// An unknown id gives FindIndex −1, which Math.Max turns into 0, the "all" entry.
    /// </summary>
    private static ComboBox CategoryPicker(string id) => new()
    {
        ItemsSource = Categories.Select(x => x.Title).ToArray(),
        SelectedIndex = Math.Max(0, Array.FindIndex(Categories, x => x.Id == id)),
        Margin = new(0, 8, 6, 8),
    };
    /// <summary>
    /// ShowEditor blocks until the modal closes. In the list view `_channel` starts null, so it is
    /// set only when the save callback succeeded, and then the new channel is rendered.
    /// </summary>
    private Task CreateAsync()
    {
        ShowEditor("Создать канал", true, async (title, description, category) =>
        {
            using var json = await _client.ChannelAsync("channels", HttpMethod.Post, new { title, description, category });
            _postFilter = "all";
            _channel = Value(json.RootElement, "id");
        });
        return _channel is null ? Task.CompletedTask : RenderAsync();
    }
    /// <summary>
    /// File upload is offered only for a channel post (no post open); comments are text only. The
    /// view re-renders only when the editor reports a successful save.
    /// </summary>
    private Task WriteAsync(string path, string title)
    {
        if (!ShowEditor(title, false,
            async (text, _, _) =>
            {
                using var sent = await _client.ChannelAsync(path, HttpMethod.Post, new { body = text });
            },
            _post is null && _channel is { } channel
                ? (file, caption, post) => _client.PublishChannelFileAsync(channel, post, file, caption)
                : null))
            return Task.CompletedTask;
        return RenderAsync();
    }
    /// <summary>
    /// Shows a modal form and returns true only after a save succeeded, because only then is
    /// DialogResult set. `creating` switches between the channel form (title, description,
    /// category) and a single text field.
    /// </summary>
    private bool ShowEditor(
        string title,
        bool creating,
        Func<string, string, string, Task> save,
        Func<string, string, Guid, Task>? sendFile = null)
    {
        var form = new StackPanel { Margin = new Thickness(16) };
        // Holds a 60-character single-line title when creating, or a 4000-character multi-line
        // body.
        var first = new TextBox
        {
            MaxLength = creating ? 60 : 4000,
            AcceptsReturn = !creating,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = creating ? 30 : 100,
            MaxHeight = 235,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        var description = new TextBox
        {
            MaxLength = 700,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 65,
            MaxHeight = 140,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // Defaults to "other"; it is only shown when creating.
        var category = CategoryPicker("other");
        var message = Text("");
        var modal = new Window
        {
            Owner = this,
            Title = title,
            Width = 410,
            SizeToContent = SizeToContent.Height,
            Background = Background,
            Foreground = Ink,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = form,
        };
        form.Children.Add(Text(creating ? "Название" : "Текст"));
        form.Children.Add(first);
        if (creating)
        {
            form.Children.Add(Text("Описание"));
            form.Children.Add(description);
            form.Children.Add(category);
        }
        string? filename = null;
        // A fresh Guid is made per picked file and passed to sendFile with it.
        var post = Guid.NewGuid();
        if (sendFile is not null)
        {
            var pick = new Button { Content = "Добавить фото, видео или файл", Padding = new Thickness(10) };
            pick.Click += (_, _) =>
            {
                var dialog = new OpenFileDialog { CheckFileExists = true };
                if (dialog.ShowDialog(modal) != true) return;
                filename = dialog.FileName; post = Guid.NewGuid();
                pick.Content = Path.GetFileName(filename);
            };
            form.Children.Add(pick);
        }
        form.Children.Add(message);
        var add = new Button { Content = creating ? "Создать" : "Отправить", Padding = new Thickness(10), IsDefault = true };
        var saving = false;
        // Cancels closing while a request is in flight so the modal cannot vanish mid-save.
        modal.Closing += (_, e) => e.Cancel = saving;
        add.Click += async (_, _) =>
        {
            var text = first.Text.Trim();
            // Without a file, a channel title needs at least 2 characters and other text at least
            // 1; with a file the caption may be empty but is capped at 400 characters.
            if (filename is null ? text.Length < (creating ? 2 : 1) : text.Length > 400)
            {
                message.Text = filename is null ? "Заполни поле" : "Подпись может содержать до 400 символов";
                return;
            }
            saving = true;
            form.IsEnabled = false;
            try
            {
                // The "all" entry's empty Id is saved as "other".
                var selected = Categories[category.SelectedIndex].Id;
                if (filename is not null && sendFile is not null)
                    await sendFile(filename, text, post);
                else
                    await save(text, description.Text.Trim(), selected.Length == 0 ? "other" : selected);
                // Cleared before setting DialogResult, because that closes the window and the
                // Closing handler would cancel it while saving is still true.
                saving = false;
                modal.DialogResult = true;
            }
            catch (Exception e) { message.Text = e.Message; }
            finally { saving = false; form.IsEnabled = true; }
        };
        form.Children.Add(add);
        modal.Loaded += (_, _) => first.Focus();
        // ShowDialog returns false or null when the user closes the window without a successful
        // save.
        return modal.ShowDialog() == true;
    }
}
