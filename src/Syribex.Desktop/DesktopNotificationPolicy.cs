namespace Syribex.Desktop;

/// <summary>
/// Only messages from others notify, and not while their chat is open in a visible, active,
/// non-minimized window.
/// </summary>
internal static class DesktopNotificationPolicy
{
    // The open chat of a window in front is already being read.
    internal static bool ShouldNotify(bool mine, bool activeChat, bool visible, bool active, bool minimized)
        => !mine && !(activeChat && visible && active && !minimized);
}

// The same message may arrive over the socket and again after a reconnect.
internal sealed class RecentNotificationIds
{
    private const int Capacity = 300;
    private readonly HashSet<long> _seen = [];
    private readonly Queue<long> _order = new();

    internal bool Add(long id)
    {
        if (!_seen.Add(id)) return false;
        _order.Enqueue(id);
        // Past 300 ids the oldest is forgotten, so a repeat older than that notifies again.
        if (_order.Count > Capacity) _seen.Remove(_order.Dequeue());
        return true;
    }
}
