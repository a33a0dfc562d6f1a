/*
 * Tests NewsFeed on a feed with pinned, dated, undated and titleless posts. Parse must accept four
 * shapes: a bare array, or the array under "news", "posts" or "news.posts". It must also order the
 * items the same way in each shape. FetchTickerAsync must join the items into one line, and give
 * null for a feed that is broken, empty or missing.
 */
namespace GaldaZa.Launcher.Core.Tests;

public class NewsFeedTests
{
    /// <summary>
    /// Pinned counts only when it is the JSON value true, not the string "true". A post without a
    /// title is dropped, and a title's inner newline and spaces collapse to single spaces.
    /// </summary>
    const string Posts = """
        [{"title":"Old","date":"2026-01-02"},{"title":" New\n  realm ","date":"2026-03-04"},
         {"title":"Rules","pinned":true},{"title":"No date"},{"date":"2026-05-05"},{"title":"Not pinned","pinned":"true"}]
        """;

    [Theory]
    [InlineData("$")]
    [InlineData("""{"news":$}""")]
    [InlineData("""{"posts":$}""")]
    [InlineData("""{"news":{"posts":$}}""")]
    public void Parse_PutsPinnedFirstThenNewest_InEachFeedShape(string shape) =>
        Assert.Equal(new[] { "Rules", "New realm", "Old", "No date", "Not pinned" },
            NewsFeed.Parse(shape.Replace("$", Posts)).Select(i => i.Title));

    [Fact]
    public async Task FetchTicker_JoinsTheLines_OrGivesNullWhenTheFeedCannotBeRead()
    {
        var server = new FakeServer();
        server.Add("https://site.test/news.json", Posts);
        server.Add("https://site.test/broken.json", "<html>");
        server.Add("https://site.test/empty.json", """{"news":[]}""");

        var ticker = await NewsFeed.FetchTickerAsync(server.Client(), "https://site.test/news.json");

        // Items are joined by a spaced bullet, and dated items get a short month-and-day prefix
        // before the title.
        Assert.StartsWith("Rules     •     Mar 4: New realm     •     Jan 2: Old", ticker);
        // A body that isn't JSON, an empty list and an unknown URL all give null instead of
        // throwing.
        Assert.Null(await NewsFeed.FetchTickerAsync(server.Client(), "https://site.test/broken.json"));
        Assert.Null(await NewsFeed.FetchTickerAsync(server.Client(), "https://site.test/empty.json"));
        Assert.Null(await NewsFeed.FetchTickerAsync(server.Client(), "https://site.test/missing.json"));
    }
}
