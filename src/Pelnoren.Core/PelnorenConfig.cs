/*
 * Endpoint addresses for the site, its metadata proxy, subtitle search and account API, each built
 * from one base address.
 */
namespace Pelnoren.Core;

public static class PelnorenConfig
{
    public const string Site = "https://www.pelnoren.sx";
    public const string Metadata = Site + "/api/tmdb/3";
    public const string Subtitles = Site + "/api/subtitles/search";
    public const string Account = Site + "/api/account";
}
