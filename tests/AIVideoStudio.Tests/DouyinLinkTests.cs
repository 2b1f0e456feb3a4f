/*
 * Tests how DouyinLink.TryNormalize handles share text, bare video ids, and links to other hosts.
 */
using AIVideoStudio.Core.Services;
using Xunit;

namespace AIVideoStudio.Tests;

public class DouyinLinkTests
{
    [Fact]
    public void ShareTextYieldsTheLinkInsideIt()
    {
        // The link is cut out of the surrounding share text, keeping its trailing slash.
        var ok = DouyinLink.TryNormalize("7.99 复制打开抖音，看看【作品】https://v.douyin.com/AbCdEf/ 好看", out var url, out var error, out var site);

        Assert.True(ok, error);
        Assert.Equal("https://v.douyin.com/AbCdEf/", url);
        Assert.Equal(VideoSite.Douyin, site);
    }

    [Fact]
    public void BareIdsAndForeignHostsFollowTheirRules()
    {
        // A long all-digit input is taken as a video id and expanded into a full video URL.
        Assert.True(DouyinLink.TryNormalize("7301234567890123456", out var url, out _, out _));
        Assert.Equal("https://www.douyin.com/video/7301234567890123456", url);

        // A short number is refused, and an error is still given.
        Assert.False(DouyinLink.TryNormalize("12345", out _, out var shortError, out _));
        Assert.NotNull(shortError);

        Assert.False(DouyinLink.TryNormalize("看这个 https://example.com/v/1", out _, out var hostError, out _));
        // The error names the rejected host.
        Assert.Contains("example.com", hostError);
    }
}
