/*
 * Declares a single immutable record holding text, metadata and optional media.
 */
namespace Syribex.Desktop;

/// <summary>
/// Media parameters default to null, so text-only instances need five arguments.
/// </summary>
internal sealed record DesktopOutgoing(
    Guid Id,
    ChatItem Peer,
    string Text,
    long? ReplyId,
    DateTime Created,
    string? AudioPath = null,
    VoiceClip? Voice = null,
    string? PhotoPath = null,
    string[]? PhotoPaths = null);
