/*
 * xUnit tests pinning down the core library's behaviour: the file-backed playback store (saving,
 * finishing, queuing and reloading), the air-date check, the path and URL rules in Security, and
 * parsing of titles and resolver output. Each store test gets its own temp file and deletes it in
 * finally, so a failed assertion leaves nothing behind.
 */
using System.Text.Json;
using Pelnoren.Core;

namespace Pelnoren.Core.Tests;

public class CoreTests
{
    /// <summary>
    /// Turns literal JSON into the element that Title.From and ResolvedStream.From take.
    /// </summary>
    private static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void PlaybackStoreSavesFinishesAndQueuesAcrossReloads()
    {
        var path = Path.GetTempFileName();
        try
        {
            var store = new PlaybackStore(path);
            var film = new Title("/movie/1", "Film"); var episode = new Title("/tv/7/1/1", "Seven");
            // With a duration of 0 the call returns false and records nothing, as the next line
            // checks.
            Assert.False(store.Progress(film, 30, 0));
            Assert.Empty(store.Entries);
            Assert.False(store.Progress(episode, 100, 1000));
            Assert.False(store.Progress(film, 50, 1000));
            // A fresh store built on the same path sees both saves. The film, updated last, comes
            // first.
            Assert.Equal([("/movie/1", 50d), ("/tv/7/1/1", 100d)], new PlaybackStore(path).Entries.Select(x => (x.Slug, x.Resume)));
            // 960 of 1000 returns true (finished). QueueNext with null then drops the episode,
            // leaving only the film.
            Assert.True(store.Progress(episode, 960, 1000));
            store.QueueNext(episode, null);
            Assert.Equal(["/movie/1"], store.Entries.Select(x => x.Slug));
            // The queued episode's date is in the past, so after reload it is both flagged
            // NextEpisode and aired.
            store.QueueNext(episode, episode with { Slug = "/tv/7/1/2", NextEpisode = true, AvailableOn = "2020-01-01" });
            Assert.False(store.Progress(film, 60, 1000));
            var reloaded = new PlaybackStore(path).Entries;
            Assert.Equal(["/movie/1", "/tv/7/1/2"], reloaded.Select(x => x.Slug));
            Assert.True(reloaded[1].NextEpisode && PlaybackStore.Aired(reloaded[1]));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void PlaybackStoreQueuesInTheShowsPlaceAndStartsEmptyFromABadFile()
    {
        var path = Path.GetTempFileName();
        try
        {
            // An unreadable file yields an empty store instead of an exception.
            File.WriteAllText(path, "not json");
            var store = new PlaybackStore(path);
            Assert.Empty(store.Entries);
            var episode = new Title("/tv/7/1/1", "Seven");
            store.Progress(episode, 10, 1000); store.Progress(new Title("/movie/1", "Film"), 10, 1000);
            // The film was saved last and sits first. The next episode takes the show's second
            // slot, not the front.
            store.QueueNext(episode, episode with { Slug = "/tv/7/1/2", NextEpisode = true });
            Assert.Equal(["/movie/1", "/tv/7/1/2"], store.Entries.Select(x => x.Slug));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void AiredOnlyOnceTheDateHasCome()
    {
        var title = new Title("/tv/7/2/1", "Seven");
        // No date counts as aired, today counts, tomorrow does not.
        Assert.True(PlaybackStore.Aired(title));
        Assert.True(PlaybackStore.Aired(title with { AvailableOn = DateTime.Today.ToString("yyyy-MM-dd") }));
        Assert.False(PlaybackStore.Aired(title with { AvailableOn = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd") }));
    }

    [Fact]
    public void SecurityRules()
    {
        Assert.True(Security.TitlePath("/tv/7/1/2") && Security.TitlePath("/movie/1"));
        // Only complete /tv/id/season/episode or /movie/id paths pass. Partial paths, other kinds
        // and query strings fail.
        Assert.False(Security.TitlePath("/tv/7/1") || Security.TitlePath("/person/1") || Security.TitlePath("/movie/1?x"));
        Assert.False(Security.Https("http://a.example/") || Security.Https("https://user@a.example/") || Security.Https("/movie/1"));
        Assert.True(Security.Site(PelnorenConfig.Site + "/x") && Security.Site("https://pelnoren.sx/"));
        // A host that only begins with the site's host fails, as does plain http.
        Assert.False(Security.Site("https://pelnoren.sx.evil.example/") || Security.Site("http://www.pelnoren.sx/"));
        Assert.Equal(("/tv/7", ""), (Security.RootKey("/tv/7/1/2"), Security.RootKey("/tv/x")));
        // The output parameter is rewritten to jpg whatever its case. Non-https input gives "".
        Assert.Equal(("https://a.example/p?output=jpg", ""), (Security.Image("https://a.example/p?output=WEBP"), Security.Image("http://a.example/p")));
    }

    [Fact]
    public void TitleFromNeedsAValidSlugAndAName()
    {
        Assert.Null(Title.From(Parse("""{"id":1,"title":"Film"}"""), null));
        Assert.Null(Title.From(Parse("""{"id":1,"title":"  "}"""), "movie"));
        Assert.Null(Title.From(Parse("""{"slug":"/person/1","name":"Actor"}"""), null));
        var title = Title.From(Parse("""{"id":7,"name":"Seven"}"""), "tv")!;
        // With kind "tv" and id 7, the root is /tv/7 and the episode label is empty.
        Assert.Equal((7L, true, "", "/tv/7"), (title.Id, title.IsSeries, title.EpisodeLabel, title.Root));
    }

    [Fact]
    public void ResolvedStreamReadsTheResolversContract()
    {
        // The ftp source, the http subtitle and the server with an empty name are all dropped. The
        // caption format "vtt" is read, lowercased, from the path despite the query.
        var stream = ResolvedStream.From("https://cdn.example/a/720p.m3u8", new() { ["Cookie"] = "c=1", ["Referer"] = PelnorenConfig.Site }, Parse("""
            {"sources":[{"url":"https://cdn.example/a/720p.m3u8","label":"720p"},{"url":"https://other.example/1080p.m3u8","label":"1080p"},{"url":"ftp://x/y"}],
             "subtitles":[{"url":"https://subs.example/en.VTT?x=1","label":"English","language":"en"},{"url":"http://subs.example/fr.srt"}],
             "servers":[{"name":"alpha","label":"Alpha"},{"name":""}],"selectedServer":"alpha"}
            """));
        Assert.Equal(["720p", "1080p"], stream.Sources.Select(s => s.Label));
        Assert.Equal([new StreamServer("alpha", "Alpha")], stream.Servers);
        Assert.Equal("alpha", stream.Server);
        Assert.Equal([new Caption("https://subs.example/en.VTT?x=1", "English", "en", "vtt")], stream.Captions);
        // The host matches the resolved URL's host case-insensitively, so both Cookie and Referer
        // go. Another host gets Referer alone.
        Assert.Equal(2, MpvProtocol.HeadersFor(stream, "https://CDN.example/b/1080p.m3u8").Count);
        Assert.Equal(["Referer"], MpvProtocol.HeadersFor(stream, stream.Sources[1].Url).Keys);
    }
}
