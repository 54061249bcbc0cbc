/*
 * Runs one title in a native video player hosted in a WPF window, with a control strip and status
 * line beneath the video. Once the window loads, the player starts, the initial stream loads at
 * the saved position, and a one-second timer polls position and duration to move the timeline.
 * Progress is saved every tenth poll, at end of file and on close. For series, a successful save
 * also queues the next episode. The flags `ready`, `changing`, `updating` and `closed` gate every
 * user action and poll so that actions do not overlap a source change or a closed window.
 * `Completion` finishes when the window closes, and `NextTitle` tells the caller whether the user
 * asked for the next episode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Pelnoren.Core;

namespace Pelnoren.Desktop {
/// <summary>Playback window: the native player fills the window, with a control strip and status line beneath the video.</summary>
public sealed class PlayerWindow : Window {
    private readonly Title title;
    /// <summary>
    /// Replaced only after a source or quality change has loaded successfully, so the menus always
    /// describe the stream that is actually playing.
    /// </summary>
    private ResolvedStream stream;
    private readonly PlaybackStore store;
    private readonly Catalog catalog;
    private readonly BrowserConnections connections;
    private readonly MpvClient player = new();
    private readonly VideoHost video = new();
    private readonly TextBlock status = Ui.Text("Starting native player…", 14, Ui.Muted), time = Ui.Text("0:00 / 0:00", 13, Ui.Muted);
    private readonly Slider timeline = new() { Minimum = 0, Maximum = 1, Margin = new Thickness(16, 0, 16, 0) }, volume = new() { Minimum = 0, Maximum = 100, Value = 80, Width = 100, Margin = new Thickness(8, 0, 20, 0) };
    /// <summary>
    /// Each tick runs `Poll`, so counting ten successful polls saves progress about every ten
    /// seconds.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Canceled on close, which stops caption downloads, caption lookups and any source change that
    /// is still resolving.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Continuations run asynchronously, so code awaiting `Completion` does not run inline inside
    /// the `Closed` handler.
    /// </summary>
    private readonly TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Maps a caption URL to its downloaded temp file, so a reload or a repeated choice reuses the
    /// file. Every file in it is deleted when the window closes.
    /// </summary>
    private readonly Dictionary<string, string> captionFiles = new();
    /// <summary>
    /// Null means captions have not been looked up for the current stream yet. `Load` resets it to
    /// null so the next CC press looks them up again.
    /// </summary>
    private IReadOnlyList<Caption>? captions;
    private Caption? selectedCaption;
    /// <summary>
    /// Starts true, so each `Load` turns subtitles off until the user picks a track or caption.
    /// </summary>
    private bool captionsOff = true;
    private double position, duration, speed = 1, audioDelay, subtitleDelay;
    /// <summary>
    /// `ready` is set after the first load succeeds. `changing` covers source and quality swaps.
    /// `updating` stops polls from overlapping and also mutes the volume handler. `closed` stops UI
    /// writes once the window is gone.
    /// </summary>
    private bool paused, updating, seeking, ready, changing, closed;
    private int checkpoints;
    /// <summary>
    /// Time of the first Escape press; `MinValue` means no exit is pending.
    /// </summary>
    private DateTime exitArmed = DateTime.MinValue;
    private WindowState beforeFullscreen;
    private bool fullscreen;
    public Task Completion => completion.Task;
    /// <summary>
    /// Set only by `Next` just before closing, so the caller can start that episode.
    /// </summary>
    public Title? NextTitle { get; private set; }
    public PlayerWindow(Title title, ResolvedStream stream, double position, PlaybackStore store, Catalog catalog, BrowserConnections connections) {
        (this.title, this.stream, this.position, this.store, this.catalog, this.connections) = (title, stream, position, store, catalog, connections);
        // An empty episode label adds no separator, so the caption becomes just "Pelnoren · Name".
        var label = title.EpisodeLabel.Length > 0 ? " · " + title.EpisodeLabel : "";
        Title = $"Pelnoren · {title.Name}{label}";
        Width = 1280; Height = 820; MinWidth = 860; MinHeight = 540;
        Background = Brushes.Black;
        var frame = new Grid();
        // Row 0 is star-sized and fills with video; row 1 is sized to the control strip.
        frame.RowDefinitions.Add(new RowDefinition());
        frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        frame.Children.Add(video);
        Content = frame;
        var controls = Ui.Column();
        controls.Background = Ui.Strip;
        controls.Margin = new Thickness(0);
        Grid.SetRow(controls, 1);
        frame.Children.Add(controls);
        var heading = Ui.Text(title.Name + label, 20, null);
        heading.Margin = new Thickness(20, 12, 20, 8);
        controls.Children.Add(heading);
        controls.Children.Add(timeline);
        var row = Ui.Row();
        row.Margin = new Thickness(20, 8, 20, 0);
        controls.Children.Add(row);
        row.Children.Add(Ui.AsyncButton("↶ 10", () => Command("seek", -10, "relative+exact")));
        row.Children.Add(Ui.AsyncButton("Play / pause", TogglePause));
        row.Children.Add(Ui.AsyncButton("10 ↷", () => Command("seek", 10, "relative+exact")));
        row.Children.Add(time);
        row.Children.Add(volume);
        row.Children.Add(Ui.AsyncButton("CC", () => Tracks(true)));
        row.Children.Add(Ui.AsyncButton("Settings", Settings));
        row.Children.Add(Ui.Button("Fullscreen", ToggleFullscreen));
        status.Margin = new Thickness(20, 0, 20, 10);
        controls.Children.Add(status);
        // While the thumb is held, `Poll` leaves the slider alone. Releasing it seeks to the
        // absolute slider value in seconds.
        timeline.PreviewMouseLeftButtonDown += (_, _) => seeking = true;
        timeline.PreviewMouseLeftButtonUp += async (_, _) => { seeking = false; if (ready && !changing) await Command("seek", timeline.Value, "absolute+exact"); };
        // Arrow keys on the focused slider seek on key-up to its new value. The window-level arrow
        // handler skips slider sources, so the same keypress does not seek twice.
        timeline.KeyUp += async (_, e) => { if ((e.Key == Key.Left || e.Key == Key.Right) && ready && !changing) await Command("seek", timeline.Value, "absolute+exact"); };
        volume.ValueChanged += async (_, _) => { if (ready && !updating && !changing) await Set("volume", volume.Value); };
        // Player events are marshalled to the UI thread. An error end-file points the user to
        // another source, and a normal end of file saves progress.
        player.EventReceived += message => Dispatcher.BeginInvoke(() => { if (closed) return; if (Json.Text(message, "event") == "end-file" && Json.Text(message, "reason") == "error") status.Text = "This source could not play. Open Settings → Playback source to try another."; if (Json.Text(message, "event") == "end-file" && Json.Text(message, "reason") == "eof") Save(); });
        timer.Tick += async (_, _) => await Poll();
        Loaded += async (_, _) => {
            // Order matters: the player needs the video host's handle before loading, and `ready`
            // and the timer start only after the first load succeeds. Any failure reports the
            // problem and closes the window.
            try { await player.Start(video.VideoHandle); await Load(stream, position, false); ready = true; timer.Start(); status.Text = "Space: pause · ←/→: seek · F11: fullscreen · Esc twice: return"; }
            catch { status.Text = "The native player could not start. Retry playback or another source."; MessageBox.Show(status.Text, "Pelnoren playback"); Close(); }
        };
        // Escape or Back must be pressed twice within 2.5 seconds to close. For example, presses
        // at 0 s and 2 s close the window, while a second press at 3 s only re-arms.
        PreviewKeyDown += async (_, e) => { if (e.Key == Key.Escape || e.Key == Key.BrowserBack) {
                // Auto-repeat is ignored, so holding the key down cannot close the window.
                if (e.IsRepeat) { e.Handled = true; return; }
                if ((DateTime.UtcNow - exitArmed).TotalSeconds <= 2.5) Close(); else { exitArmed = DateTime.UtcNow; status.Text = "Press Esc again to return to the title"; }
                e.Handled = true; return; }
            // Any other key cancels a pending exit.
            exitArmed = DateTime.MinValue;
            if (e.Key == Key.F11) { ToggleFullscreen(); e.Handled = true; }
            else if (ready && !changing && e.Key == Key.Space) { await TogglePause(); e.Handled = true; }
            else if (ready && !changing && e.Key is Key.Left or Key.Right && e.OriginalSource is not Slider) { await Command("seek", e.Key == Key.Left ? -10 : 10, "relative+exact"); e.Handled = true; }
        };
        // Teardown order: mark closed so late callbacks stop, stop polling, save progress, cancel
        // pending work, dispose the player, delete caption temp files, then complete `Completion`.
        Closed += (_, _) => { closed = true; timer.Stop(); Save(); lifetime.Cancel(); player.Dispose(); foreach (var file in captionFiles.Values) { try { File.Delete(file); } catch (IOException) { } } _ = completion.TrySetResult(); };
    }
    /// <summary>
    /// Both wrappers turn player failures into a status message instead of an exception; the
    /// message is skipped after close.
    /// </summary>
    private async Task Set(string property, object value) { try { await player.Set(property, value); } catch { if (!closed) status.Text = "That playback option could not be applied. Please retry."; } }
    private async Task Command(params object[] values) { try { await player.Command(values); } catch { if (!closed) status.Text = "The player could not complete that action."; } }
    /// <summary>
    /// The pause state is tracked locally and flipped before sending; it is not read back from the
    /// player.
    /// </summary>
    private async Task TogglePause() { if (!ready || changing) return; paused = !paused; await Set("pause", paused); }
    /// <summary>
    /// A fresh load drops per-file settings, so speed, delays, volume and caption state are applied
    /// again. A chosen external caption is re-added from its cached file, "off" disables subtitles,
    /// and an embedded choice is left to the player's default.
    /// </summary>
    private async Task Load(ResolvedStream source, double at, bool pause) { await player.Load(source, at, pause); await player.Set("speed", speed); await player.Set("audio-delay", audioDelay); await player.Set("sub-delay", subtitleDelay); await player.Set("volume", volume.Value); if (selectedCaption is not null && captionFiles.TryGetValue(selectedCaption.Url, out var file)) await player.Command("sub-add", file, "select", selectedCaption.Label, selectedCaption.Language); else if (captionsOff) await player.Set("sid", "no"); position = at; paused = pause; captions = null; }
    /// <summary>
    /// Skipped while a poll is already running, during a source change, or before the player is
    /// ready.
    /// </summary>
    private async Task Poll() {
        if (!ready || changing || updating || closed) return; updating = true;
        try {
            var observedPosition = await player.Get("time-pos");
            var observedDuration = await player.Get("duration");
            // The window may close during the awaits above; this check stops writes to disposed
            // state.
            if (closed) return;
            // A non-numeric reply, such as before playback begins, keeps the previous value.
            position = observedPosition.ValueKind == JsonValueKind.Number ? observedPosition.GetDouble() : position;
            duration = observedDuration.ValueKind == JsonValueKind.Number ? observedDuration.GetDouble() : duration;
            time.Text = Ui.Time(position) + " / " + Ui.Time(duration);
            // The maximum is at least 1, so the slider keeps a usable range while the duration is
            // still 0.
            if (!seeking) { timeline.Maximum = Math.Max(1, duration); timeline.Value = Math.Clamp(position, 0, timeline.Maximum); }
            if (++checkpoints % 10 == 0) Save();
        }
        catch { if (!closed) status.Text = "Waiting for the source… Settings lets you choose another."; }
        finally { updating = false; }
    }
    /// <summary>
    /// Nothing more happens when the store reports it did not record progress. For series, the
    /// next-episode lookup runs in the background.
    /// </summary>
    private void Save() {
        if (!store.Progress(title, position, duration)) return;
        if (title.IsSeries) _ = QueueNext();
    }
    /// <summary>
    /// The lookup uses no cancellation token, so it can finish after the window closes. Its
    /// failures are ignored.
    /// </summary>
    private async Task QueueNext() { try { var next = await catalog.NextEpisode(title, default); store.QueueNext(title, next); } catch { } }
    private void ToggleFullscreen() {
        // The previous window state is remembered so leaving fullscreen restores it rather than
        // always returning to normal.
        if (!fullscreen) { beforeFullscreen = WindowState; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; WindowState = WindowState.Maximized; }
        else { WindowStyle = WindowStyle.SingleBorderWindow; ResizeMode = ResizeMode.CanResize; WindowState = beforeFullscreen; }
        fullscreen = !fullscreen;
    }
    private async Task Settings() {
        if (!ready || changing) return;
        // List positions match the switch cases; "Next episode", case 7, exists only for series.
        // The format shows 0.3 as "+0.30", -0.1 as "-0.10" and zero as "0.00".
        var items = new List<string> { "Playback source", "Audio language", "Subtitles / closed captions", "Quality", "Playback speed", $"Audio sync · {audioDelay:+0.00;-0.00;0.00} s", $"Subtitle sync · {subtitleDelay:+0.00;-0.00;0.00} s" }; if (title.IsSeries) items.Add("Next episode");
        switch (Ui.Choose(this, "Playback settings", items)) {
            case 0: await Sources(); break;
            case 1: await Tracks(false); break;
            case 2: await Tracks(true); break;
            case 3: await Quality(); break;
            // A negative index means the chooser was dismissed. The labels read, for example,
            // "Normal" or "1.5×".
            case 4: { var speeds = new[] { .75, 1, 1.25, 1.5, 2 }; var index = Ui.Choose(this, "Playback speed", speeds.Select(x => x == 1 ? "Normal" : x.ToString() + "×")); if (index >= 0) { speed = speeds[index]; await Set("speed", speed); } break; }
            case 5: Sync(false); break;
            case 6: Sync(true); break;
            case 7: await Next(); break;
        }
    }
    private async Task Sources() {
        // Servers appear in order, with a check on the current one. The extra last entry equals
        // `Servers.Count` and reloads the current server.
        var items = stream.Servers.Select(s => (s.Name == stream.Server ? "✓ " : "") + s.Label).Append("Refresh current source").ToArray();
        var index = Ui.Choose(this, "Playback source", items); if (index >= 0) await ChangeSource(index < stream.Servers.Count ? stream.Servers[index].Name : stream.Server);
    }
    /// <summary>
    /// The current pause state, stream and position are captured first, so the new source resumes
    /// at the same point and the old one can be restored.
    /// </summary>
    private async Task ChangeSource(string server) {
        if (changing) return; changing = true;
        var wasPaused = paused; var old = stream; var at = position;
        // Linked to `lifetime`, so closing the window also cancels an in-flight resolve.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        await Set("pause", true);
        video.Visibility = Visibility.Hidden;
        var panel = Ui.Column();
        var text = Ui.Text("Finding a stream…", 20, null);
        panel.Children.Add(text);
        panel.Children.Add(Ui.Button("Cancel source change", () => cancel.Cancel()));
        var dialog = Ui.Dialog(this, "Connecting to " + (server.Length > 0 ? server : "Pelnoren"), panel, 540);
        // Closing the dialog by hand cancels the resolve as well. The later `Close` in `finally`
        // cancels a token that is no longer used.
        dialog.Closed += (_, _) => cancel.Cancel();
        dialog.Show();
        try {
            var next = await connections.Resolve(title.Slug, server, m => text.Text = m, cancel.Token);
            // Resolve can return after cancellation was requested; this stops the result from
            // replacing the current source.
            cancel.Token.ThrowIfCancellationRequested();
            // `stream` is updated only after the load succeeds.
            await Load(next, at, wasPaused); stream = next; status.Text = "Source · " + (next.Server.Length > 0 ? next.Server : "Pelnoren");
        } catch (OperationCanceledException) { await Set("pause", wasPaused); status.Text = "Source change canceled. Previous source kept."; }
        catch { stream = old; try { await Load(old, at, wasPaused); } catch { } status.Text = "Source change failed. Tried restoring your previous source and position."; }
        finally { dialog.Close(); if (!closed) video.Visibility = Visibility.Visible; changing = false; }
    }
    /// <summary>
    /// Switches among the URLs the current stream advertises, using the same reload-at-position
    /// pattern as a source change without resolving again.
    /// </summary>
    private async Task Quality() {
        if (stream.Sources.Count == 0) { status.Text = "This source has no separately advertised quality choices. Try Playback source instead."; return; }
        var index = Ui.Choose(this, "Quality", stream.Sources.Select(s => (s.Url == stream.Url ? "✓ " : "") + s.Label)); if (index < 0) return;
        // `with` keeps the rest of the stream and replaces only the URL and the headers computed
        // for that URL.
        var next = stream with { Url = stream.Sources[index].Url, Headers = MpvProtocol.HeadersFor(stream, stream.Sources[index].Url) };
        var wasPaused = paused; changing = true; var old = stream; var at = position;
        try { await Load(next, at, wasPaused); stream = next; } catch { try { await Load(old, at, wasPaused); } catch { } status.Text = "That quality could not play. Try a different source."; }
        finally { changing = false; }
    }
    /// <summary>
    /// Builds one menu for either audio or subtitles. For subtitles, external captions are looked
    /// up lazily, preferring ones that came with the stream.
    /// </summary>
    private async Task Tracks(bool subtitles) {
        if (!ready || changing) return;
        JsonElement list;
        try { list = await player.Get("track-list"); } catch { status.Text = "Track information is unavailable. Please retry."; return; }
        var tracks = Json.Array(list).Where(t => Json.Text(t, "type") == (subtitles ? "sub" : "audio")).ToArray();
        if (subtitles && captions is null) {
            status.Text = "Looking up captions on Pelnoren…";
            try { captions = stream.Captions.Count > 0 ? stream.Captions : await catalog.Captions(title.Slug, lifetime.Token); } catch { captions = Array.Empty<Caption>(); status.Text = "Caption lookup failed. Press CC again to retry."; }
        }
        var items = new List<string> { subtitles ? "Off" : "Auto / original audio" };
        // A blank or backtick-only title falls back to the language name. For example, "spa" maps
        // to "es" and then "Spanish"; an unknown code stays raw, and "und" or an empty code gives
        // a generic label.
        items.AddRange(tracks.Select(t => { var title = Json.Text(t, "title"); if (string.IsNullOrWhiteSpace(title) || title.Trim().All(c => c == '`')) { var code = Json.Text(t, "lang"); code = code switch { "eng" => "en", "spa" => "es", "fra" => "fr", "deu" => "de", "por" => "pt", _ => code }; try { title = code.Length > 0 && code != "und" ? CultureInfo.GetCultureInfo(code).EnglishName : ""; } catch (CultureNotFoundException) { title = code; } if (string.IsNullOrWhiteSpace(title)) title = subtitles ? "Subtitle track" : "Original audio"; } return (Json.Get(t, "selected").ValueKind == JsonValueKind.True ? "✓ " : "") + title; }));
        if (subtitles) {
            // The subtitle menu is laid out as Off at 0, embedded tracks at 1..n, then external
            // captions, then "search again" last. With 2 tracks and 3 captions, choice 4 maps to
            // `captions[4-1-2]`, the second caption.
            items.AddRange((captions ?? Array.Empty<Caption>()).Select(c => "Pelnoren · " + c.Label));
            items.Add("Search caption service again");
        }
        var choice = Ui.Choose(this, subtitles ? "Subtitles" : "Audio language", items); if (choice < 0) return;
        // A fresh lookup replaces the cached list and reopens the menu with the new results.
        if (subtitles && choice == items.Count - 1) { captions = null; try { captions = await catalog.Captions(title.Slug, lifetime.Token); } catch { status.Text = "Caption service could not be reached. Try again later."; return; } await Tracks(true); return; }
        if (choice == 0) { if (subtitles) { captionsOff = true; selectedCaption = null; } await Set(subtitles ? "sid" : "aid", subtitles ? "no" : "auto"); }
        else if (choice <= tracks.Length) { if (subtitles) { captionsOff = false; selectedCaption = null; } await Set(subtitles ? "sid" : "aid", (int)Json.Number(tracks[choice - 1], "id")); }
        else if (subtitles) await ExternalCaption(captions![choice - 1 - tracks.Length]);
    }
    /// <summary>
    /// Downloads a caption once, saves it to a temp file and tells the player to add and select it.
    /// Any failure leaves playback unchanged apart from a status message.
    /// </summary>
    private async Task ExternalCaption(Caption caption) {
        try {
            if (!captionFiles.TryGetValue(caption.Url, out var file)) {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("PelnorenDesktop/" + App.Version);
                using var response = await http.GetAsync(caption.Url, HttpCompletionOption.ResponseHeadersRead, lifetime.Token); response.EnsureSuccessStatusCode();
                await using var input = await response.Content.ReadAsStreamAsync(lifetime.Token);
                using var bytes = new MemoryStream(); var buffer = new byte[64 * 1024]; int read;
                // The size is checked before each write, so a response over 4 MiB fails without
                // growing the buffer further.
                while ((read = await input.ReadAsync(buffer, lifetime.Token)) > 0) { if (bytes.Length + read > 4 * 1024 * 1024) throw new InvalidDataException(); bytes.Write(buffer, 0, read); }
                // The format is sniffed from the first 32 bytes: text starting with "WEBVTT" after
                // a BOM or whitespace becomes .vtt, and anything else is treated as .srt.
                var extension = Encoding.UTF8.GetString(bytes.GetBuffer(), 0, (int)Math.Min(bytes.Length, 32)).TrimStart('\uFEFF', ' ', '\r', '\n').StartsWith("WEBVTT", StringComparison.Ordinal) ? ".vtt" : ".srt";
                var directory = Path.Combine(App.DataDirectory, "Captions"); Directory.CreateDirectory(directory);
                // A random file name keeps different caption URLs from overwriting each other.
                file = Path.Combine(directory, Guid.NewGuid().ToString("N") + extension); await File.WriteAllBytesAsync(file, bytes.ToArray(), lifetime.Token); captionFiles[caption.Url] = file;
            }
            await player.Command("sub-add", file, "select", caption.Label, caption.Language); captionsOff = false; selectedCaption = caption; status.Text = "Captions · " + caption.Label;
        } catch { status.Text = "This caption file could not load. Try another release or language."; }
    }
    /// <summary>
    /// Modal tuning dialog. Each button changes the delay, sends it to the player immediately and
    /// refreshes the readout.
    /// </summary>
    private void Sync(bool subtitles) {
        var panel = Ui.Column(); var value = Ui.Text("", 24, Ui.Gold); panel.Children.Add(value); panel.Children.Add(Ui.Text("− plays earlier · + plays later\nApplies to this playback only. Reset starts at zero.", 14, Ui.Muted));
        var row = Ui.Row(); panel.Children.Add(row);
        void Show() => value.Text = (subtitles ? subtitleDelay : audioDelay).ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture) + " s";
        Show();
        foreach (var step in new[] { (Label: "− 0.10 s", Value: -.1), (Label: "Reset", Value: 0.0), (Label: "+ 0.10 s", Value: .1) })
            row.Children.Add(Ui.AsyncButton(step.Label, async () => { var delay = step.Value == 0 ? 0 : (subtitles ? subtitleDelay : audioDelay) + step.Value; delay = Math.Clamp(delay, subtitles ? -10 : -2, subtitles ? 10 : 2); if (subtitles) subtitleDelay = delay; else audioDelay = delay; await Set(subtitles ? "sub-delay" : "audio-delay", delay); Show(); }));
        var dialog = Ui.Dialog(this, subtitles ? "Subtitle timing" : "Audio timing", panel, 480);
        // Done is added after the dialog exists because it needs `dialog.Close`. `ShowDialog`
        // blocks until the dialog closes.
        panel.Children.Add(Ui.Button("Done", dialog.Close)); dialog.ShowDialog();
    }
    /// <summary>
    /// Only an episode that exists and has aired is accepted. Setting `NextTitle` and then closing
    /// completes `Completion`, which hands the choice to the caller.
    /// </summary>
    private async Task Next() { try { var next = await catalog.NextEpisode(title, lifetime.Token); if (next == null || !PlaybackStore.Aired(next)) { status.Text = "No next episode is currently released."; return; } NextTitle = next; Close(); } catch { status.Text = "Next-episode metadata could not load. Try the title's season list."; } }
}
}
