/*
 * Shows Windows toast notifications for the update flow: download progress, a finished and
 * verified download, an interrupted download, and a completed install. Every toast goes through
 * Show, which gives all of them one tag and group so a new toast replaces the previous one.
 * Failures are only traced by exception type and are never rethrown.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using Windows.UI.Notifications;

namespace Syribex.Desktop;

internal static class DesktopUpdateToast
{
    /// <summary>
    /// Only the 0% toast pops up. Later percentages update the existing toast silently through
    /// SuppressPopup.
    /// </summary>
    internal static void Progress(Version version, int percentage)
        => Show($"Обновление Салома {version}", $"Загружено {percentage}%", quiet: percentage > 0);

    internal static void Ready(Version version)
        => Show($"Обновление Салома {version}",
            "Скачано и проверено. Нажми, чтобы установить.");

    internal static void Interrupted(Version version)
        => Show($"Обновление Салома {version}", "Загрузка прервана. Нажми, чтобы продолжить.");

    internal static void Installed()
        => Show("Салом обновлён", "Установлена версия "
            + typeof(App).Assembly.GetName().Version!.ToString(3), installed: true);

    private static void Show(string title, string text, bool quiet = false, bool installed = false)
    {
        try
        {
            var toast = new ToastContentBuilder()
                .AddText(title)
                .AddText(text)
                .AddAudio(new ToastAudio { Silent = true });
            // The installed toast carries no openUpdate argument, so activating it passes none.
            if (!installed) toast.AddArgument("openUpdate", "1");
            toast.Show(notification =>
            {
                notification.Tag = "release";
                notification.Group = "updates";
                notification.SuppressPopup = quiet;
            });
        }
        catch (Exception error)
        {
            System.Diagnostics.Trace.TraceWarning("SYRIBEX update notification: {0}",
                error.GetType().Name);
        }
    }
}
