/*
 * Shows one chat message's photo in its own window. It starts with a thumbnail and swaps in a
 * larger image from the cache once the window has loaded. Zoom is a multiplier on a
 * fit-to-viewport scale, and UpdateSize recomputes the picture's size whenever the image, the
 * viewport size or the zoom changes. Loading, copying and saving all share one lifetime token,
 * cancelled when the window closes, so late results are discarded. Copy reuses the loaded full
 * image when present; save always goes through the cache's own save call.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace Syribex.Desktop;

public partial class PhotoWindow : Window
{
    /// <summary>
    /// Cancelled on Closed; cancellation is swallowed silently only when it came from this source,
    /// so other cancellations still reach the error branches.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly PhotoCache _cache;
    private readonly string _scope;
    private readonly ChatMessage _message;
    /// <summary>
    /// Set only after the full-size load succeeds; while it is null, copy fetches the image itself.
    /// </summary>
    private BitmapSource? _loadedImage;
    /// <summary>
    /// Blocks overlapping copies and feeds Copy_CanExecute.
    /// </summary>
    private bool _copying;
    /// <summary>
    /// Multiplier on the fit scale, kept within 0.25..4 by ChangeZoom; 1 means fit the viewport.
    /// </summary>
    private double _zoom = 1;

    internal PhotoWindow(PhotoCache cache, string scope, ChatMessage message, BitmapSource thumbnail)
    {
        InitializeComponent();
        WindowAppearance.UseDarkCaption(this);
        _cache = cache;
        _scope = scope;
        _message = message;
        Picture.Source = thumbnail;
        // Waiting for Loaded gives Viewport a real size for the first UpdateSize.
        Loaded += async (_, _) => await LoadImageAsync();
        Closed += (_, _) => _lifetime.Cancel();
    }

    private async Task LoadImageAsync()
    {
        UpdateSize();
        Status.Text = "Загружаю изображение…";
        try
        {
            var image = await _cache.LoadAsync(_scope, _message.AttachmentId!, PhotoCache.ViewerEdge, new Progress<int>(), _lifetime.Token);
            // The window may have closed during the await, so its controls are left alone.
            if (_lifetime.IsCancellationRequested) return;
            Picture.Source = image;
            _loadedImage = image;
            Status.Text = "";
            UpdateSize();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // The thumbnail set in the constructor remains the Source, so the window still shows a
            // picture.
            Status.Text = "Полный размер недоступен. Здесь открыта миниатюра.";
        }
    }

    private void ChangeZoom(double value)
    {
        // Example: ZoomIn at 4 asks for 5 and is clamped to 4; ZoomOut at 0.25 asks for 0.2 and is
        // clamped to 0.25.
        _zoom = Math.Clamp(value, 0.25, 4.0);
        UpdateSize();
    }

    private void UpdateSize()
    {
        // Before layout, ActualWidth is 0, so sizing waits for Viewport_SizeChanged.
        if (Picture.Source is not BitmapSource source
            || Viewport.ActualWidth <= 0
            || Viewport.ActualHeight <= 0)
            return;
        // Keep a small breathing margin: the center-based ScrollViewer
        // clips anything that fits exactly and exposes its scrollbars.
        var fit = Math.Min((Viewport.ActualWidth - 20) / source.PixelWidth,
                           (Viewport.ActualHeight - 20) / source.PixelHeight);
        // Example: a 2000×1000 image in a 1020×620 viewport gives fit = min(1000/2000, 600/1000) =
        // 0.5; with zoom 1.25 the picture becomes 1250×625. The 0.01 floor keeps the scale
        // positive when the viewport is narrower than the margin.
        var scale = Math.Max(0.01, fit) * _zoom;
        Picture.Width = source.PixelWidth * scale;
        Picture.Height = source.PixelHeight * scale;
    }

    private void Viewport_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateSize();
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => ChangeZoom(_zoom / 1.25);
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => ChangeZoom(_zoom * 1.25);
    private void Fit_Click(object sender, RoutedEventArgs e) => ChangeZoom(1);

    private void Viewer_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }

    /// <summary>
    /// Copy is disabled while a copy runs or when no bitmap is shown.
    /// </summary>
    private void Copy_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = !_copying && Picture?.Source is BitmapSource;
        e.Handled = true;
    }

    private async void Copy_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (_copying || _message.AttachmentId is not { } attachmentId) return;
        _copying = true;
        // Makes WPF re-query CanExecute now, so the command greys out at once instead of on the
        // next input.
        CommandManager.InvalidateRequerySuggested();
        try
        {
            // Loads from the cache when copy is pressed before the full image has arrived.
            var image = _loadedImage
                ?? await _cache.LoadAsync(_scope, attachmentId, PhotoCache.ViewerEdge, new Progress<int>(), _lifetime.Token);
            if (_lifetime.IsCancellationRequested) return;
            Clipboard.SetImage(image);
            Status.Text = "Фото скопировано";
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (ExternalException)
        {
            // WPF's clipboard reports a clipboard held by another process as a COMException, which
            // derives from ExternalException.
            Status.Text = "Буфер обмена занят. Попробуй ещё раз.";
        }
        catch (Exception)
        {
            Status.Text = "Не удалось скопировать фото. Попробуй ещё раз.";
        }
        finally
        {
            // Reset in finally so that a failure never leaves copy disabled.
            _copying = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // GetFileName strips any directory part, so the dialog suggests a bare file name.
        var dialog = new SaveFileDialog
        {
            FileName = Path.GetFileName(_message.AttachmentName ?? "syribex-photo")
        };
        if (dialog.ShowDialog(this) != true) return;

        // Prevents a second save while one is running; finally re-enables it.
        SaveButton.IsEnabled = false;
        try
        {
            await _cache.SaveAsync(_scope, _message.AttachmentId!, dialog.FileName,
                new Progress<int>(), _lifetime.Token, null);
            Status.Text = "Фото сохранено";
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception)
        {
            Status.Text = "Не удалось сохранить фото. Попробуй ещё раз.";
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }
}
