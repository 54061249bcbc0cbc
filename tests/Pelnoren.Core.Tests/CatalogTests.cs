/*
 * Tests Catalog against a fake HTTP handler that answers by URL prefix, so each test states which
 * pages a call may fetch and inspects the addresses it asked for. They cover reading home rows
 * from embedded page data, discover URLs for sorting, filtering and paging, genres, search,
 * details, episodes, the next-episode rule and subtitle filtering.
 */
using System.Net;
using System.Text.Json;
using Pelnoren.Core;

namespace Pelnoren.Core.Tests;

public class CatalogTests
{
    /// <summary>
    /// Answers with the first entry whose key is a prefix of the requested absolute URL, or 404
    /// otherwise; Asked records every request in order.
    /// </summary>
    private sealed class Site(Dictionary<string, string> answers) : HttpMessageHandler
    {
        public readonly List<string> Asked = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var address = request.RequestUri!.AbsoluteUri; Asked.Add(address);
            // When several keys match, the first in dictionary enumeration order wins.
            var answer = answers.FirstOrDefault(a => address.StartsWith(a.Key, StringComparison.Ordinal));
            return Task.FromResult(answer.Key == null ? new HttpResponseMessage(HttpStatusCode.NotFound) : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer.Value) });
        }
    }

    private static (Catalog, Site) Connect(Dictionary<string, string> answers) { var site = new Site(answers); return (new Catalog(new HttpClient(site)), site); }
    /// <summary>
    /// Wraps data in the __NEXT_DATA__ script tag that Catalog.NextData looks for, imitating a
    /// rendered page.
    /// </summary>
    private static string Page(object data) => "<html><script id=\"__NEXT_DATA__\" type=\"application/json\">" + JsonSerializer.Serialize(data) + "</script></html>";
    /// <summary>
    /// Today is the local date in the format the library URL takes; Meta is the metadata proxy
    /// base.
    /// </summary>
    private static readonly string Meta = PelnorenConfig.Metadata, Today = DateTime.Today.ToString("yyyy-MM-dd");
    /// <summary>
    /// Builds a season answer with the given episode numbers and air dates, each named E followed
    /// by its number.
    /// </summary>
    private static string Season(params (int Number, string Aired)[] episodes) => JsonSerializer.Serialize(new { episodes = episodes.Select(e => new { episode_number = e.Number, air_date = e.Aired, name = "E" + e.Number }) });

    [Fact]
    public async Task HomeReadsTheSiteRows()
    {
        // The duplicate /movie/1 and the person entry must be dropped, and the webp poster must
        // come back as jpg.
        var (catalog, _) = Connect(new() { [PelnorenConfig.Site + "/"] = Page(new { props = new { pageProps = new {
            netflix = new[] { new { slug = "/movie/1", title = "One", poster = "https://img.pelnoren.sx/p.png?output=webp" }, new { slug = "/movie/1", title = "One", poster = "" }, new { slug = "/person/2", title = "Actor", poster = "" } },
            sections = new[] { new { name = "topRatedTv", movies = new[] { new { slug = "/tv/7", name = "Seven" } } } } } } }) });
        var rows = await catalog.Home();
        // Row keys are mapped to display names.
        Assert.Equal(["Popular on Netflix", "Top Rated Series"], rows.Select(r => r.Name));
        var one = Assert.Single(rows[0].Titles);
        Assert.Equal(("One", "https://img.pelnoren.sx/p.png?output=jpg"), (one.Name, one.Poster));
        Assert.Equal("/tv/7", rows[1].Titles[0].Slug);
    }

    [Fact]
    public void NextDataWithoutTheScriptSaysTheFormatChanged() => Assert.Throws<InvalidDataException>(() => Catalog.NextData("<html></html>"));

    [Fact]
    public async Task LibraryAsksDiscoverAndPagesTheResults()
    {
        // The second result has a blank name and must be dropped.
        var (catalog, site) = Connect(new() { [Meta + "/discover/tv"] = """{"total_pages":12,"results":[{"id":5,"name":"Show","poster_path":"/s.jpg"},{"id":6,"name":""}]}""" });
        var page = await catalog.Library("tv", Provider.All[0], 18, Sort.Popularity, 2);
        Assert.Equal((2, 12), (page.Number, page.Total));
        Assert.Equal(("/tv/5", "https://image.tmdb.org/t/p/w342/s.jpg"), (Assert.Single(page.Titles).Slug, page.Titles[0].Poster));
        // For TV, the provider filters by its network id, followed by the genre.
        Assert.Contains("&with_networks=213&with_genres=18", site.Asked[0]);
    }

    [Theory]
    [InlineData("movie", Sort.ReleaseNewest, "sort_by=primary_release_date.desc&primary_release_date.lte=")]
    [InlineData("tv", Sort.ReleaseOldest, "sort_by=first_air_date.asc&first_air_date.lte=")]
    [InlineData("movie", Sort.Alphabetical, "sort_by=original_title.asc")]
    [InlineData("tv", Sort.AlphabeticalReverse, "sort_by=original_name.desc")]
    [InlineData("tv", Sort.Rating, "sort_by=vote_average.desc")]
    [InlineData("movie", Sort.Popularity, "sort_by=popularity.desc")]
    public void LibraryUrlSortsPerType(string type, Sort sort, string expected)
    {
        // A fixed date keeps the expected query text stable.
        var url = Catalog.LibraryUrl(type, null, 0, sort, 1, "2026-01-01");
        Assert.Contains(expected, url);
        // Only the rating sort appends a minimum vote count, and no case adds a with_ filter.
        Assert.Equal(sort == Sort.Rating, url.EndsWith("&vote_count.gte=100"));
        Assert.DoesNotContain("with_", url);
    }

    [Fact]
    public void LibraryUrlFiltersMoviesByWatchProviderAndRefusesBadInput()
    {
        // Movies use the provider's watch id with a US region; page 0, page 501 and an unknown
        // type are each rejected.
        Assert.EndsWith("&with_watch_providers=8&watch_region=US", Catalog.LibraryUrl("movie", Provider.All[0], 0, Sort.Popularity, 1, "2026-01-01"));
        Assert.Throws<ArgumentOutOfRangeException>(() => Catalog.LibraryUrl("movie", null, 0, Sort.Popularity, 0, Today));
        Assert.Throws<ArgumentOutOfRangeException>(() => Catalog.LibraryUrl("movie", null, 0, Sort.Popularity, 501, Today));
        Assert.Throws<ArgumentOutOfRangeException>(() => Catalog.LibraryUrl("person", null, 0, Sort.Popularity, 1, Today));
    }

    [Fact]
    public async Task GenresListsTheLibrarysGenres()
    {
        var (catalog, _) = Connect(new() { [Meta + "/genre/movie/list"] = """{"genres":[{"id":28,"name":"Action"}]}""" });
        // A type other than movie or tv is rejected with ArgumentException.
        Assert.Equal([new Genre(28, "Action")], await catalog.Genres("movie"));
        await Assert.ThrowsAsync<ArgumentException>(() => catalog.Genres("person"));
    }

    [Fact]
    public async Task SearchKeepsMoviesAndShowsOnly()
    {
        var (catalog, site) = Connect(new() { [Meta + "/search/multi"] = """{"results":[{"media_type":"person","id":1,"name":"Actor"},{"media_type":"movie","id":2,"title":"Film"},{"media_type":"tv","id":3,"name":"Show"}]}""" });
        // People are dropped and the space in the query is percent-encoded.
        Assert.Equal(["/movie/2", "/tv/3"], (await catalog.Search("a b")).Select(t => t.Slug));
        Assert.Contains("query=a%20b", site.Asked[0]);
    }

    [Fact]
    public async Task DetailsReadsTheTitlesRootPage()
    {
        var (catalog, site) = Connect(new() { [PelnorenConfig.Site + "/tv/7"] = Page(new { props = new { pageProps = new { details = new { name = "Seven" } } } }) });
        // An episode slug fetches its series' root page.
        var details = await catalog.Details(new Title("/tv/7/1/2", "Seven"));
        Assert.Equal("Seven", details.Text("name"));
        Assert.Equal(PelnorenConfig.Site + "/tv/7", site.Asked[0]);
    }

    [Fact]
    public async Task EpisodesOfASeasonAndNoneWhenItIsMissing()
    {
        // The trailing ? keeps this key from also matching season 10; season 2 gets a 404 and
        // yields an empty list.
        var (catalog, _) = Connect(new() { [Meta + "/tv/7/season/1?"] = Season((1, "2020-01-01"), (2, "2020-01-08")) });
        Assert.Equal(2, (await catalog.Episodes(7, 1)).Count);
        Assert.Empty(await catalog.Episodes(7, 2));
    }

    [Fact]
    public async Task NextEpisodeFollowsTheSeasonThenRollsIntoTheNext()
    {
        // Season 1 is listed out of order; season 2 has an episode 0 and an episode 1 that airs
        // far in the future.
        var (catalog, _) = Connect(new() { [Meta + "/tv/7/season/1?"] = Season((2, "2020-01-08"), (1, "2020-01-01")), [Meta + "/tv/7/season/2?"] = Season((0, "2021-01-01"), (1, "2999-01-01")) });
        var watched = new Title("/tv/7/1/1", "Seven") { Resume = 50, Duration = 60 };
        // From episode 1 the next is episode 2 by number, flagged as next episode with no resume
        // position.
        var next = await catalog.NextEpisode(watched);
        Assert.Equal(("/tv/7/1/2", "2020-01-08", true, 0d), (next!.Slug, next.AvailableOn, next.NextEpisode, next.Resume));
        // From the last episode of season 1 it rolls into season 2, skipping episode 0, even
        // though that episode has not aired, which Aired then reports.
        var rolled = await catalog.NextEpisode(next);
        Assert.Equal(("/tv/7/2/1", "S2 · E1"), (rolled!.Slug, rolled.EpisodeLabel));
        Assert.False(PlaybackStore.Aired(rolled));
        // No season 3 is served, so there is no next episode; a movie has none either.
        Assert.Null(await catalog.NextEpisode(rolled));
        Assert.Null(await catalog.NextEpisode(new Title("/movie/1", "Film")));
    }

    [Fact]
    public async Task CaptionsKeepHttpsSubtitlesThreePerLanguage()
    {
        // Five English rows, an http French row, an ass French row and a VTT German row with a
        // release name.
        var rows = string.Join(",", Enumerable.Range(1, 5).Select(i => $$"""{"url":"https://subs.example/{{i}}.srt","format":"srt","language":"en","display":"English"}"""))
            + """,{"url":"http://subs.example/a.srt","format":"srt","language":"fr"},{"url":"https://subs.example/b.ass","format":"ass","language":"fr"},{"url":"https://subs.example/d.vtt","format":"VTT","language":"de","release":"Web"}""";
        var (catalog, site) = Connect(new() { [PelnorenConfig.Subtitles] = "[" + rows + "]" });
        var captions = await catalog.Captions("/tv/7/2/3");
        Assert.Equal(PelnorenConfig.Subtitles + "?id=7&season=2&episode=3", site.Asked[0]);
        // Three English rows are kept, both French rows are dropped, and a row without a display
        // name is labelled language · release.
        Assert.Equal(["English", "English", "English", "de · Web"], captions.Select(c => c.Label));
        // Movie slugs send only the id, and a non-numeric id is rejected.
        Assert.Equal(PelnorenConfig.Subtitles + "?id=1", Catalog.CaptionEndpoint("/movie/1"));
        Assert.Throws<ArgumentException>(() => Catalog.CaptionEndpoint("/movie/x"));
    }
}
