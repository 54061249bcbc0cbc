/*
 * Json gives lenient JsonElement readers that return empty, zero or default values instead of
 * throwing, and Security holds the checks applied to title paths and addresses before they are
 * requested or shown.
 */
using System.Globalization; using System.Text.Json;
using System.Linq; using System.Text.RegularExpressions;
namespace Pelnoren.Core;
public static class Json
{
    /// <summary>
    /// A non-object, missing key or null value gives the fallback; other values use ToString, so
    /// numbers come back as text.
    /// </summary>
    public static string Text(this JsonElement e,string key,string fallback="") { if(e.ValueKind!=JsonValueKind.Object||!e.TryGetProperty(key,out var v)||v.ValueKind==JsonValueKind.Null)return fallback; return v.ToString(); }
    /// <summary>
    /// A value that can't be parsed in the invariant culture, or is infinite, reads as 0.
    /// </summary>
    public static double Number(this JsonElement e,string key){ if(!double.TryParse(Text(e,key),NumberStyles.Float,CultureInfo.InvariantCulture,out var v)||!double.IsFinite(v))return 0;return v;}
    public static JsonElement Get(this JsonElement e,string key)=> e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(key,out var v)?v:default;
    public static IEnumerable<JsonElement> Array(this JsonElement e) { return e.ValueKind==JsonValueKind.Array?e.EnumerateArray():[]; }
}
public static class Security
{
    /// <summary>
    /// This accepts /movie/id or /tv/id, optionally followed by two more numeric segments.
    /// </summary>
    public static bool TitlePath(string path) => Regex.IsMatch(path, "^/(movie|tv)/\\d+(?:/\\d+/\\d+)?$");
    /// <summary>
    /// The address must be absolute https without user info.
    /// </summary>
    public static bool Https(string address) => Uri.TryCreate(address, UriKind.Absolute, out var u) && u.Scheme == "https" && string.IsNullOrEmpty(u.UserInfo);
    public static bool Site(string address) => Https(address) && (new Uri(address).Host is "pelnoren.sx" or "www.pelnoren.sx");
    /// <summary>
    /// An episode path is cut to its first three parts, e.g. /tv/42/1/3 becomes /tv/42, and invalid
    /// paths give an empty string.
    /// </summary>
    public static string RootKey(string path) => !TitlePath(path) ? "" : string.Join('/', path.Split('/').Take(3));
    /// <summary>
    /// A non-https address gives an empty string.
    /// </summary>
    public static string Image(string address) => !Https(address) ? "" : address.Replace("output=webp", "output=jpg", StringComparison.OrdinalIgnoreCase);
}
