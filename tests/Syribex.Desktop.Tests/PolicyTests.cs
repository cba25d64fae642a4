/*
 * Covers small pure policies: when a desktop notification is shown, a bounded set of recently
 * notified ids, how build versions compare, and how Enter and Shift+Enter act in the composer.
 */
namespace Syribex.Desktop.Tests;

public sealed class PolicyTests
{
    [Fact]
    public void NotifiesUnlessOwnMessageOrOpenChatInFront()
    {
        // No notification when the first flag is set. Otherwise notifications are suppressed only
        // when flags two to four are all set and the last is not, so any one of those three being
        // false brings the notification back.
        Assert.False(DesktopNotificationPolicy.ShouldNotify(true, false, false, false, true));
        Assert.False(DesktopNotificationPolicy.ShouldNotify(false, true, true, true, false));
        Assert.True(DesktopNotificationPolicy.ShouldNotify(false, true, true, true, true));
        Assert.True(DesktopNotificationPolicy.ShouldNotify(false, true, true, false, false));
        Assert.True(DesktopNotificationPolicy.ShouldNotify(false, true, false, true, false));
        Assert.True(DesktopNotificationPolicy.ShouldNotify(false, false, true, true, false));
    }

    [Fact]
    public void RecentIdsRefuseRepeatsAndForgetTheOldest()
    {
        // After ids 1 to 999, a repeat of 999 is still refused, but 1 is accepted again. The
        // oldest id has been forgotten while recent ones are kept.
        var seen = new RecentNotificationIds();
        Assert.True(seen.Add(1));
        Assert.False(seen.Add(1));
        for (long id = 2; id < 1000; id++) Assert.True(seen.Add(id));
        Assert.False(seen.Add(999));
        Assert.True(seen.Add(1));
    }

    [Fact]
    public void BuildVersionPrefersHigherNumberThenReleaseOverPrerelease()
    {
        // Build pairs a numeric version with an optional product version string.
        DesktopBuildVersion Build(string number, string? product = null) => new(new Version(number), product);
        Assert.True(Build("1.2.0").IsNewerThan(Build("1.1.9")));
        Assert.False(Build("1.1.9").IsNewerThan(Build("1.2.0")));
        // With equal numbers, a release is not newer than a build carrying only +abc metadata, but
        // it is newer than a prerelease. Between two prereleases, beta is not newer than rc.
        Assert.False(Build("1.2.0").IsNewerThan(Build("1.2.0", "1.2.0+abc")));
        Assert.True(Build("1.2.0").IsNewerThan(Build("1.2.0", "1.2.0-beta+abc")));
        Assert.False(Build("1.2.0", "1.2.0-beta").IsNewerThan(Build("1.2.0", "1.2.0-rc")));
        // Display drops the +metadata and keeps the prerelease tag.
        Assert.Equal("1.2.0-beta", Build("1.2.0", "1.2.0-beta+abc").Display);
    }

    [Fact]
    public void EnterSendsAndShiftEnterBreaksTheLine()
    {
        // Sends only when the first flag is set and the second is not.
        Assert.True(ComposerInputPolicy.ShouldSend(true, false));
        Assert.False(ComposerInputPolicy.ShouldSend(true, true));
        Assert.False(ComposerInputPolicy.ShouldSend(false, false));
    }
}
