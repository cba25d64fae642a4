/*
 * Enter sends the message; Shift+Enter does not send.
 */
namespace Syribex.Desktop;

internal static class ComposerInputPolicy
{
    internal static bool ShouldSend(bool enterPressed, bool shiftPressed) =>
        enterPressed && !shiftPressed;
}
