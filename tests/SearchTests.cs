using Xunit;

namespace Coastal.Tests;

public sealed class SearchTests
{
    [Fact]
    public void HelpSearchMatchesTitleOrTextInTopicOrder()
    {
        // An empty query returns every article in its original order.
        Assert.Equal(HelpContent.Articles, HelpContent.Search(""));
        // Matching ignores case.
        Assert.Equal(new[] { "Joining a server" }, HelpContent.Search("JOINING").Select(a => a.Title));
        // Results follow topic order, not where the word was found.
        Assert.Equal(new[] { "Session recovery", "Recovery and privacy" }, HelpContent.Search("Crash").Select(a => a.Title));
        Assert.Empty(HelpContent.Search("not-a-real-help-topic"));
    }

    [Fact]
    public void FeatureSearchMatchesNameDescriptionOrCategoryLabel()
    {
        Assert.Equal(ModuleCatalog.All, ModuleCatalog.Search(""));
        Assert.Equal(new[] { "Quick swap" }, ModuleCatalog.Search("PvP").Select(m => m.Name));
        // A phrase can match text in the description as well as the name.
        Assert.Equal(new[] { "Java chat", "Hotbar", "Potion icons" }, ModuleCatalog.Search("next launch").Select(m => m.Name));
    }
}
