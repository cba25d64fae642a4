/*
 * Read-only view models that turn DesktopClient group and group-message records into fixed display
 * strings, with each message aligned right when the current user sent it and left otherwise.
 */
using System.Windows;
using System.Windows.Controls;

namespace Syribex.Desktop;

internal sealed class GroupItemViewModel
{
    public GroupItemViewModel(DesktopClient.GroupInfo group) { Id = group.Id; Title = group.Title; MembersLabel = $"{group.Members} участников · {group.MyRole}"; }
    public string Id { get; }
    public string Title { get; }
    public string MembersLabel { get; }
}
internal sealed class GroupMessageViewModel
{
    public GroupMessageViewModel(DesktopClient.GroupMessageInfo m)
    {
        // The reaction summary is appended after three spaces only when non-empty, so messages
        // without reactions carry no trailing whitespace.
        Display = (m.Mine ? "Вы: " : m.SenderName + ": ") + m.Text + (m.ReactionSummary.Length > 0 ? "   " + m.ReactionSummary : "");
        Align = m.Mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    }
    public string Display { get; }
    public HorizontalAlignment Align { get; }
}
