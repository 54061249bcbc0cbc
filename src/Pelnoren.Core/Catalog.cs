/*
 * Catalog fetches titles from two sources. The first is the site's HTML pages: NextData pulls out
 * their embedded __NEXT_DATA__ JSON and Rows walks it for the home screen. The second is a
 * metadata JSON API, reached through Get, for library pages, genres, search, season episodes and
 * captions. All network calls share the one HttpClient set in the constructor, while the static
 * helpers only build URLs or parse data. Parsed roots are cloned so they outlive their disposed
 * documents, and the Json extensions read them leniently.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Pelnoren.Core;

public sealed class Catalog
{
    private readonly HttpClient http;
    public static string Site => PelnorenConfig.Site;
    public static string Metadata => PelnorenConfig.Metadata;

    public Catalog(HttpClient? client = null)
    {
        // With no client passed, a new one gets a 25-second timeout. A passed client keeps its own
        // timeout but still has the user agent appended.
        http = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 PelnorenDesktop/1.20");
    }

    public static string LibraryUrl(string type, Provider? provider, int genre, Sort sort, int page, string today)
    {
        // Any type other than "movie" or "tv", and any page outside 1..500, is rejected, and both
        // are reported as a page-range error.
        if ((type != "movie" && type != "tv") || page < 1 || page > 500) throw new ArgumentOutOfRangeException(nameof(page));
        // Movies and shows use different date fields, and the chosen field drives both the date
        // sort keys and the date window below.
        var date = type == "movie" ? "primary_release_date" : "first_air_date";
        var order = sort switch
        {
            Sort.ReleaseNewest => $"{date}.desc",
            Sort.ReleaseOldest => $"{date}.asc",
            Sort.Alphabetical => type == "movie" ? "original_title.asc" : "original_name.asc",
            Sort.AlphabeticalReverse => type == "movie" ? "original_title.desc" : "original_name.desc",
            Sort.Rating => "vote_average.desc",
            _ => "popularity.desc",
        };
        // The window runs from 1880-01-01 to today, so future releases are left out. A provider
        // filters movies by watch provider in the US region but shows by network, and rating sort
        // requires at least 100 votes. Example: tv, no provider, genre 0, Popular, page 2 gives
        // sort_by=popularity.desc and page=2 with no provider or genre filters.
        return $"{Metadata}/discover/{type}?language=en&include_adult=false&sort_by={order}&{date}.lte={today}&{date}.gte=1880-01-01&page={page}"
            + (provider == null ? "" : type == "movie" ? $"&with_watch_providers={provider.WatchId}&watch_region=US" : $"&with_networks={provider.Network}")
            + (genre > 0 ? $"&with_genres={genre}" : "") + (sort == Sort.Rating ? "&vote_count.gte=100" : "");
    }

    /// <summary>
    /// A non-success status throws, and the root is cloned because the JsonDocument is disposed
    /// when the method returns.
    /// </summary>
    private async Task<JsonElement> Get(string address, CancellationToken ct)
    { using var response = await http.GetAsync(address, ct); response.EnsureSuccessStatusCode(); using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct)); return document.RootElement.Clone(); }

    public static JsonElement NextData(string html)
    {
        // The lazy, single-line, case-insensitive match captures the body of the first script tag
        // whose id is __NEXT_DATA__.
        var match = Regex.Match(html, "<script[^>]*\\bid=[\"']__NEXT_DATA__[\"'][^>]*>(.*?)</script>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        if (!match.Success) throw new InvalidDataException("Pelnoren's catalog format changed.");
        using var document = JsonDocument.Parse(match.Groups[1].Value); return document.RootElement.Clone();
    }

    public static IReadOnlyList<Row> Rows(JsonElement data)
    {
        var rows = new List<Row>();
        void Visit(JsonElement e, int depth)
        {
            // Nesting deeper than eight levels is ignored.
            if (depth > 8) return;
            if (e.ValueKind == JsonValueKind.Array) { foreach (var x in e.EnumerateArray()) Visit(x, depth + 1); return; }
            if (e.ValueKind != JsonValueKind.Object) return;
            // An object with a non-empty name and a movies array becomes one row and is not
            // searched further.
            if (e.Get("movies").ValueKind == JsonValueKind.Array && e.Text("name").Length > 0) { Add(e.Text("name"), e.Get("movies")); return; }
            foreach (var property in e.EnumerateObject())
            {
                // Otherwise an array property whose first item has a slug becomes a row named
                // after the property, and other values are searched deeper.
                if (property.Value.ValueKind == JsonValueKind.Array && property.Value.Array().FirstOrDefault().Text("slug").Length > 0) Add(property.Name, property.Value);
                else Visit(property.Value, depth + 1);
            }
        }
        void Add(string name, JsonElement values)
        {
            // Items that Title.From cannot read are dropped, and a repeated slug within a row
            // keeps its first occurrence.
            var title = values.Array().Select(x => Title.From(x, null)).OfType<Title>().DistinctBy(x => x.Slug).ToArray();
            // Rows left with no titles are skipped.
            if (title.Length > 0) rows.Add(new Row(Humanize(name), title));
        }
        Visit(data, 0);
        // Rows sharing a display name keep the first, and at most 24 are returned.
        return rows.DistinctBy(x => x.Name).Take(24).ToArray();
    }

    /// <summary>
    /// Known keys get fixed labels regardless of case. Other keys split camelCase and turn
    /// underscores into spaces, e.g. "newReleases_week" becomes "new Releases week".
    /// </summary>
    public static string Humanize(string name) => name.ToLowerInvariant() switch
    {
        "netflix" => "Popular on Netflix", "amazon" or "prime" or "primevideo" => "Popular on Prime Video",
        "hbomax" or "hbo" => "Popular on HBO Max", "disney" => "Popular on Disney+",
        "popularmovies" => "Top Movies on Pelnoren", "popularshowtv" => "Top Shows on Pelnoren",
        "topratedmovie" => "Top Rated Movies", "topratedtv" => "Top Rated Series", "recent4k" => "Recently Added in 4K",
        _ => Regex.Replace(name, "([a-z])([A-Z])", "$1 $2").Replace('_', ' '),
    };

    public async Task<IReadOnlyList<Row>> Home(CancellationToken ct = default) => Rows(NextData(await http.GetStringAsync(Site + "/", ct)));

    public async Task<JsonElement> Details(Title title, CancellationToken ct = default)
    {
        // The slug must match the title path pattern before any request is made.
        if (!Security.TitlePath(title.Slug)) throw new ArgumentException("Invalid title.");
        var html = await http.GetStringAsync(Site + title.Root, ct);
        return NextData(html).Get("props").Get("pageProps").Get("details").Clone();
    }

    public async Task<Page> Library(string type, Provider? provider, int genre, Sort sort, int page, CancellationToken ct = default)
    {
        // Today's local date caps release dates.
        var data = await Get(LibraryUrl(type, provider, genre, sort, page, DateTime.Today.ToString("yyyy-MM-dd")), ct);
        // Titles are built with the library type, and a missing total_pages reads as 0.
        return new Page(data.Get("results").Array().Select(x => Title.From(x, type)).OfType<Title>().ToArray(), page, (int)data.Number("total_pages"));
    }

    public async Task<IReadOnlyList<Genre>> Genres(string type, CancellationToken ct = default)
    {
        if (type is not ("movie" or "tv")) throw new ArgumentException("Invalid library.");
        var data = await Get(Metadata + "/genre/" + type + "/list?language=en", ct);
        return data.Get("genres").Array().Select(x => new Genre((int)x.Number("id"), x.Text("name"))).ToArray();
    }

    public async Task<IReadOnlyList<Title>> Search(string query, CancellationToken ct = default)
    {
        // The query is escaped and only the first result page is fetched.
        var data = await Get(Metadata + "/search/multi?query=" + Uri.EscapeDataString(query) + "&language=en&page=1", ct);
        // Results whose media_type is neither movie nor tv are dropped.
        return data.Get("results").Array().Where(x => { var k = x.Text("media_type"); return k is "movie" or "tv"; }).Select(x => Title.From(x, x.Text("media_type"))).OfType<Title>().ToArray();
    }

    public async Task<IReadOnlyList<JsonElement>> Episodes(long id, int season, CancellationToken ct = default)
    {
        try
        {
            var data = await Get($"{Metadata}/tv/{id}/season/{season}?language=en", ct);
            return data.Get("episodes").Array().Select(x => x.Clone()).ToArray();
        }
        catch (HttpRequestException x) when (x.StatusCode == HttpStatusCode.NotFound) { return []; }
    }

    public async Task<Title?> NextEpisode(Title completed, CancellationToken ct = default)
    {
        // Only episode slugs such as /tv/42/2/10 split into five parts, the first being empty.
        var parts = completed.Slug.Split('/');
        if (!completed.IsSeries || parts.Length != 5 || !int.TryParse(parts[3], out var season) || !int.TryParse(parts[4], out var episode)) return null;
        // This finds the lowest-numbered later episode in the same season.
        var candidates = (await Episodes(completed.Id, season, ct)).Where(e => e.Number("episode_number") > episode).OrderBy(e => e.Number("episode_number")).ToArray();
        if (candidates.Length == 0)
        {
            // Failing that, it takes the first episode numbered above 0 in the next season; e.g.
            // after a finale at S2E10 it looks in season 3.
            season++; candidates = (await Episodes(completed.Id, season, ct)).Where(e => e.Number("episode_number") > 0).OrderBy(e => e.Number("episode_number")).ToArray();
        }
        if (candidates.Length == 0) return null;
        var item = candidates[0]; var raw = item.Text("air_date");
        // An episode without a yyyy-MM-dd air date is not offered, and the raw date is kept as
        // AvailableOn.
        if (!DateOnly.TryParseExact(raw, "yyyy-MM-dd", out var released)) return null;
        // The copy points at the new episode with progress reset, is flagged as a next episode and
        // is stamped with the current Unix milliseconds.
        return completed with { Slug = $"/tv/{completed.Id}/{season}/{(int)item.Number("episode_number")}", Resume = 0, Duration = 0,
            NextEpisode = true, AvailableOn = raw, Updated = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
    }

    public static string CaptionEndpoint(string slug)
    {
        if (!Security.TitlePath(slug)) throw new ArgumentException("Invalid title.");
        var parts = slug.Split('/');
        // parts[2] is the numeric id, and a show path without season and episode asks for season 1
        // episode 1, e.g. "/tv/42" gives id=42&season=1&episode=1.
        return PelnorenConfig.Subtitles + "?id=" + parts[2] + (parts[1] == "tv" ? "&season=" + (parts.Length == 5 ? parts[3] : "1") + "&episode=" + (parts.Length == 5 ? parts[4] : "1") : "");
    }
    public async Task<IReadOnlyList<Caption>> Captions(string slug, CancellationToken ct = default)
    {
        var rows = await Get(CaptionEndpoint(slug), ct);
        // Kept captions are https srt or vtt files with no repeated URL, at most three per
        // language and sixty overall.
        return rows.Array().Where(x => Security.Https(x.Text("url")) && x.Text("format").ToLowerInvariant() is "srt" or "vtt")
            .DistinctBy(x => x.Text("url")).GroupBy(x => x.Text("language")).SelectMany(g => g.Take(3)).Take(60)
            .Select(x => new Caption(x.Text("url"), x.Text("display", x.Text("language", "Subtitles")) + (x.Text("release").Length > 0 ? " · " + x.Text("release")[..Math.Min(45, x.Text("release").Length)] : ""),
                x.Text("language"), x.Text("format"))).ToArray();
    }
}
