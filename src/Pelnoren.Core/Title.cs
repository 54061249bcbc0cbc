/*
 * Defines the catalog's data records, chiefly Title. Its slug path, /movie/id or
 * /tv/id/season/episode, encodes the type, id and episode, and the derived properties parse that
 * slug on demand. Title.From builds titles from JSON results, and PlaybackStore fills the
 * init-only playback fields through with-expressions.
 */
using System.Text.Json;

namespace Pelnoren.Core;

public sealed record Title(string Slug, string Name, string Poster = "")
{
    public double Resume { get; init; }
    public double Duration { get; init; }
    public bool NextEpisode { get; init; }
    public string AvailableOn { get; init; } = "";
    public long Updated { get; init; }
    /// <summary>
    /// Root comes from Security.RootKey; Id and EpisodeLabel treat an empty Root as an invalid
    /// title path.
    /// </summary>
    public string Root => Security.RootKey(Slug);
    /// <summary>
    /// For a root of /tv/7 the split gives "", "tv" and "7", so index 2 holds the numeric id 7.
    /// </summary>
    public long Id => Root.Length > 0 ? long.Parse(Root.Split('/')[2]) : 0;
    public bool IsSeries => Slug.StartsWith("/tv/", StringComparison.Ordinal);
    /// <summary>
    /// Only five-segment slugs get a label: /tv/7/2/3 yields S2 · E3, while /tv/7 or /movie/1 yield
    /// an empty string.
    /// </summary>
    public string EpisodeLabel => Slug.Split('/') is { Length: 5 } parts && Root.Length > 0 ? $"S{parts[3]} · E{parts[4]}" : "";

    public static Title? From(JsonElement x, string? type)
    {
        // Without a slug, one is built from the type and id, so type tv with id 5 gives /tv/5.
        var slug = x.Text("slug").Length > 0 ? x.Text("slug") : $"/{type}/{x.Text("id")}";
        var name = x.Text("title", x.Text("name")).Trim();
        var poster = x.Text("poster", x.Text("poster_path"));
        // Relative poster paths get the w342 image host prefix; absolute URLs pass on unchanged to
        // Security.Image.
        if (poster.StartsWith('/')) poster = "https://image.tmdb.org/t/p/w342" + poster;
        // Null marks a result to skip: either its slug fails Security.TitlePath, as a person does,
        // or its name is blank.
        return Security.TitlePath(slug) && name.Length > 0 ? new Title(slug, name, Security.Image(poster)) : null;
    }
}

public sealed record Row(string Name, IReadOnlyList<Title> Titles);
public sealed record Page(IReadOnlyList<Title> Titles, int Number, int Total);
public sealed record Genre(int Id, string Name);
public sealed record Caption(string Url, string Label, string Language, string Format);

public sealed record Provider(string Name, int WatchId, int Network)
{
    /// <summary>
    /// Each entry pairs a display name with the id used by the movie watch-provider filter and the
    /// id used by the TV network filter.
    /// </summary>
    public static readonly IReadOnlyList<Provider> All = [new("Netflix", 8, 213), new("Prime Video", 9, 1024), new("HBO Max", 1899, 3186), new("Disney+", 337, 2739)];
}

/// <summary>
/// Member order matters, because the Sort menu casts a chosen index straight to this enum.
/// </summary>
public enum Sort { Popularity, ReleaseNewest, ReleaseOldest, Alphabetical, AlphabeticalReverse, Rating }
