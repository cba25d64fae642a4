/*
 * Asks the Desktop Window Manager to draw a WPF window's title bar dark, calling
 * DwmSetWindowAttribute once the window has a native handle, either at once or when
 * SourceInitialized fires.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Syribex.Desktop;

internal static class WindowAppearance
{
    private const int UseImmersiveDarkMode = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    // The dark title bar; an older Windows without the attribute keeps its own.
    internal static void UseDarkCaption(Window window)
    {
        void Apply()
        {
            var enabled = 1;
            try { DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, UseImmersiveDarkMode, ref enabled, sizeof(int)); }
            catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) { }
        }
        // Before SourceInitialized the handle is still zero, so the call waits for that event.
        if (new WindowInteropHelper(window).Handle != IntPtr.Zero) Apply();
        else window.SourceInitialized += (_, _) => Apply();
    }
}
