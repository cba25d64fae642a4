/*
 * Shows the thumbnail for a message photo, loaded through the owning MainWindow's Photos cache
 * under its current PhotoCacheScope. A load starts on Loaded, on a DataContext change, when the
 * control becomes visible with no image, and on retry. Each load cancels the one before it and
 * stores its own token source in _load. Progress, result and error handlers compare against _load,
 * so only the newest load can change the UI. Unloading cancels the load and drops the bitmap.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Syribex.Desktop;

public partial class PhotoPreview : UserControl
{
    /// <summary>
    /// Null when no load is in flight; otherwise it holds the token source of the newest load.
    /// </summary>
    private CancellationTokenSource? _load;

    public PhotoPreview()
    {
        InitializeComponent();
        // Catches a control that was loaded while hidden, because LoadAsync returns early when the
        // control is not visible.
        IsVisibleChanged += delegate { if (IsVisible && Thumbnail.Source is null && _load is null) _ = LoadAsync(); };
    }

    private void Preview_Loaded(object sender, RoutedEventArgs e) => _ = LoadAsync();
    private void Preview_Unloaded(object sender, RoutedEventArgs e)
    {
        _load?.Cancel();
        Thumbnail.Source = null;
    }
    private void Preview_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsLoaded) _ = LoadAsync();
    }
    private async void Retry_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    // A cancellation token identifies this exact load.  A stale, slow file from a
    // previous date, conversation or account may complete after a newer request; the
    // identity check prevents it from replacing the current preview.
    private async Task LoadAsync()
    {
        // The previous load is cancelled even if this call then returns early, so a hidden or
        // unbound control stops its old request.
        _load?.Cancel();
        if (!IsLoaded || !IsVisible || DataContext is not ChatMessage message || !message.HasPhoto ||
            message.AttachmentId is not { } attachment ||
            Window.GetWindow(this) is not MainWindow window ||
            window.PhotoCacheScope is not { } scope)
            return;
        // Disposed when the method returns; the finally block clears _load first, so Unloaded
        // never cancels a disposed source.
        using var load = new CancellationTokenSource();
        _load = load;
        Thumbnail.Source = null;
        OpenPhoto.Visibility = Visibility.Collapsed;
        Placeholder.Visibility = Loading.Visibility = Visibility.Visible;
        Recovery.Visibility = Visibility.Collapsed;
        StatusText.Text = "Загружаю фото…";
        Loading.IsIndeterminate = true;
        try
        {
            var progress = new Progress<int>(percent =>
            {
                // Progress callbacks can arrive after a newer load has started, so stale ones are
                // dropped.
                if (_load != load || load.IsCancellationRequested) return;
                // At 100% the download is done and decoding gives no progress, so the bar switches
                // back to indeterminate.
                Loading.IsIndeterminate = percent == 100;
                Loading.Value = percent;
                StatusText.Text = percent < 100 ? $"Загружаю фото · {percent}%" : "Открываю фото…";
            });
            var image = await window.Photos.LoadAsync(scope, attachment, PhotoCache.ThumbnailEdge, progress, load.Token);
            // The scope is checked again because the account may have changed while the load was
            // awaited.
            if (_load != load || load.IsCancellationRequested || window.PhotoCacheScope != scope) return;
            Thumbnail.Source = image;
            Placeholder.Visibility = Visibility.Collapsed;
            OpenPhoto.Visibility = Visibility.Visible;
        }
        catch (OperationCanceledException) when (load.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            if (_load != load || load.IsCancellationRequested) return;
            Loading.Visibility = Visibility.Collapsed;
            // Forbidden or Gone means the photo itself is unavailable; any other failure gets the
            // generic message along with the retry controls.
            StatusText.Text = error is HttpRequestException { StatusCode: HttpStatusCode.Forbidden or HttpStatusCode.Gone }
                ? "Фото недоступно" : "Не удалось открыть фото";
            Recovery.Visibility = Visibility.Visible;
        }
        finally
        {
            // Only the load that still owns _load clears it, so a newer load is not lost.
            if (_load == load) _load = null;
        }
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // The viewer receives the thumbnail that is already loaded and opens only when one exists.
        if (DataContext is ChatMessage message && Window.GetWindow(this) is MainWindow window &&
            window.PhotoCacheScope is { } scope && Thumbnail.Source is System.Windows.Media.Imaging.BitmapSource image)
            new PhotoWindow(window.Photos, scope, message, image) { Owner = window }.ShowDialog();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ChatMessage message && Window.GetWindow(this) is MainWindow window)
            window.SaveAttachment(message);
    }
}
