/*
 * Turns a resolver's JSON answer into an immutable stream description and decides which request
 * headers go with each URL the player fetches. From keeps only HTTPS sources and subtitles and
 * only servers with a name, filling default labels. MpvProtocol.HeadersFor then strips Cookie for
 * every host other than the stream's own.
 */
using System.Text.Json;

namespace Pelnoren.Core;

public sealed record StreamSource(string Url, string Label);
public sealed record StreamServer(string Name, string Label);

public sealed record ResolvedStream(string Url, IReadOnlyDictionary<string, string> Headers, IReadOnlyList<StreamSource> Sources, IReadOnlyList<StreamServer> Servers, string Server, IReadOnlyList<Caption> Captions)
{
    public static ResolvedStream From(string url, Dictionary<string, string> headers, JsonElement data) => new(url, headers,
        data.Get("sources").Array().Where(x => Security.Https(x.Text("url"))).Select(x => new StreamSource(x.Text("url"), x.Text("label", "Auto"))).ToArray(),
        data.Get("servers").Array().Where(x => x.Text("name").Length > 0).Select(x => new StreamServer(x.Text("name"), x.Text("label", x.Text("name")))).ToArray(),
        data.Text("selectedServer"),
        data.Get("subtitles").Array().Where(x => Security.Https(x.Text("url"))).Select(x => new Caption(x.Text("url"), x.Text("label", x.Text("language", "Subtitles")),
            x.Text("language"), Path.GetExtension(new Uri(x.Text("url")).AbsolutePath).TrimStart('.').ToLowerInvariant())).ToArray());
}

public static class MpvProtocol
{
    public static Dictionary<string, string> HeadersFor(ResolvedStream stream, string url)
    {
        // Both URLs must parse as absolute and share a host, compared case-insensitively; an
        // unparsable URL counts as a different host.
        var sameHost = Uri.TryCreate(url, UriKind.Absolute, out var target) && Uri.TryCreate(stream.Url, UriKind.Absolute, out var origin) && target.Host.Equals(origin.Host, StringComparison.OrdinalIgnoreCase);
        // All headers pass except Cookie, which goes only to the stream's own host; the resulting
        // dictionary looks up keys case-insensitively.
        return stream.Headers.Where(h => sameHost || !h.Key.Equals("Cookie", StringComparison.OrdinalIgnoreCase)).ToDictionary(h => h.Key, h => h.Value, StringComparer.OrdinalIgnoreCase);
    }
}
