using System;
using System.Globalization;
using System.Windows.Data;

namespace Syribex.Desktop;

/// <summary>
/// Formats a chat's last-message time relative to the supplied current time.  The
/// item's own formatter produces the label; anything unexpected yields an empty label.
/// </summary>
public sealed class ChatListTimeConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // The list pattern needs exactly these two values in this order; an unset binding or any
        // other shape gets the empty label.
        return values is [ChatItem chat, DateTimeOffset now]
            ? chat.LastMessageLabel(now)
            : "";
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
