using AIVideoStudio.Core.Services;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>The guided tours: a page opens the first tour whose destination matches.</summary>
public class GuidedToursTests
{
    [Fact]
    public void PagesOpenTheFirstMatchingTourAndIdsMatchExactly()
    {
        Assert.Equal("photo", GuidedTours.ForDestination("shoot-photo")?.Id);
        Assert.Equal("account", GuidedTours.Find("account")?.Id);
        Assert.Null(GuidedTours.Find("Account"));
        Assert.Null(GuidedTours.ForDestination("nowhere"));
        Assert.Equal(GuidedTours.All.Count, GuidedTours.All.Select(t => t.Id).Distinct().Count());
    }
}
