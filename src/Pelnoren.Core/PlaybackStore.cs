/*
 * Keeps a JSON-backed continue-watching list on disk. The constructor loads the list once,
 * Progress and QueueNext reorder or drop entries, and each change rewrites the whole file through
 * Save. Place removes any entry with the same Root before inserting, so a series added through it
 * holds one slot whatever episode was last touched.
 */
using System.Globalization;
using System.Text.Json;

namespace Pelnoren.Core;

public sealed class PlaybackStore
{
    private readonly string path;
    private readonly List<Title> entries;
    public IReadOnlyList<Title> Entries => entries;

    public PlaybackStore(string path)
    {
        this.path = path;
        // A missing or unreadable file, or malformed JSON, starts an empty list instead of
        // failing; a JSON null also yields an empty list.
        try { entries = JsonSerializer.Deserialize<List<Title>>(File.ReadAllText(path)) ?? []; }
        catch (Exception x) when (x is IOException or JsonException) { entries = []; }
    }

    public bool Progress(Title title, double position, double duration)
    {
        // The comparison is negated so a NaN duration is rejected along with zero and negatives,
        // and nothing is saved in that case.
        if (!(duration > 0)) return false;
        // Reaching 95% counts as finished: for a 3600-second duration, any position from 3420 on
        // removes the entry.
        var finished = position >= duration * 0.95;
        if (finished) entries.RemoveAll(x => x.Slug == title.Slug);
        else Place(title with { Resume = position, Duration = duration, NextEpisode = false, AvailableOn = "", Updated = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }, 0);
        Save();
        return finished;
    }

    public void QueueNext(Title current, Title? next)
    {
        if (next == null) return;
        // The next title takes the slot of the current title's series, or the front when that
        // series is not listed.
        var index = entries.FindIndex(x => x.Root == current.Root);
        Place(next, index < 0 ? 0 : index); Save();
    }

    /// <summary>
    /// A title counts as aired when AvailableOn is empty or not a yyyy-MM-dd date, or when that
    /// date is today or earlier by local time.
    /// </summary>
    public static bool Aired(Title title) => !DateOnly.TryParseExact(title.AvailableOn, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) || date <= DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Removing first can shrink the list, so the index is clamped to the new count before
    /// inserting.
    /// </summary>
    private void Place(Title title, int index) { entries.RemoveAll(x => x.Root == title.Root); entries.Insert(Math.Min(index, entries.Count), title); }

    private void Save() => File.WriteAllText(path, JsonSerializer.Serialize(entries));
}
