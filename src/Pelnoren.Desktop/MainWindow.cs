/*
 * Builds the main browsing window in code: a top bar of navigation buttons, a scrollable page and
 * a status line. Every screen is drawn through Show, which cancels the previous screen's loading,
 * swaps in a new panel and reports errors on the status line, so Home, Library, Search and Details
 * only fill a panel. Tiles open Details, which leads to Episodes and Play. Play resolves a stream,
 * runs a PlayerWindow, refreshes the continue-watching row and chains into the next title, while
 * account state lives in a JSON snapshot that each account action replaces.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Pelnoren.Core;

namespace Pelnoren.Desktop;

public sealed class MainWindow : Window
{
    private readonly Catalog catalog = new();
    /// <summary>
    /// The store is created with the window, so the saved list is read from disk once, at startup.
    /// </summary>
    private readonly PlaybackStore store = new(Path.Combine(App.DataDirectory, "playback.json"));
    private readonly BrowserConnections connections;
    private readonly ScrollViewer page = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBox query = new() { Width = 260, FontSize = 14, Margin = new Thickness(16, 0, 8, 8), Padding = new Thickness(6, 4, 6, 4), Foreground = Brushes.White, CaretBrush = Brushes.White, Background = Brushes.Black };
    private readonly TextBlock status = Ui.Text("", 14, Ui.Muted);
    private readonly Button account;
    /// <summary>
    /// Holds the most recent account answer; AccountMenu and the account button label both read it.
    /// </summary>
    private JsonElement snapshot;
    /// <summary>
    /// Replaced on each Home render so Continuing fills the row that belongs to the page now shown.
    /// </summary>
    private StackPanel continuing = new();
    /// <summary>
    /// Owned by Show: it is cancelled and replaced whenever a new screen starts, and cancelled when
    /// the window closes.
    /// </summary>
    private CancellationTokenSource view = new();

    public MainWindow() {
        Title = "Pelnoren Desktop " + App.Version;
        Width = 1280; Height = 820; MinWidth = 860; MinHeight = 540;
        Background = Brushes.Black;
        var root = new Grid();
        connections = new BrowserConnections(root);
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var bar = Ui.Row();
        bar.Children.Add(Ui.AsyncButton("Home", Home));
        // Library starts unfiltered: no provider, genre 0 meaning all, popularity order and page
        // 1.
        bar.Children.Add(Ui.AsyncButton("Movies", () => Library("movie", null, 0, Sort.Popularity, 1)));
        bar.Children.Add(Ui.AsyncButton("TV shows", () => Library("tv", null, 0, Sort.Popularity, 1)));
        bar.Children.Add(query);
        bar.Children.Add(Ui.AsyncButton("Search", Search));
        bar.Children.Add(account = Ui.AsyncButton("Account", AccountMenu));
        root.Children.Add(new Border { Background = Ui.Strip, Padding = new Thickness(20, 10, 20, 2), Child = bar });
        Grid.SetRow(page, 1); root.Children.Add(page);
        status.Margin = new Thickness(20, 8, 20, 10); Grid.SetRow(status, 2); root.Children.Add(status);
        Content = root;
        // Both Loaded handlers run, so the home page and the account read start together and each
        // reports its own errors.
        Loaded += async (_, _) => await Home();
        Loaded += async (_, _) => await Account("read");
        // Closing cancels any screen still loading before the browser connections are released.
        Closed += (_, _) => { view.Cancel(); connections.Dispose(); };
    }

    private async Task Show(string heading, Func<StackPanel, CancellationToken, Task> fill) {
        // Cancelling the old source flags the earlier fill's token, so when that fill ends it
        // leaves the status line alone and its errors are swallowed.
        view.Cancel(); view = new CancellationTokenSource(); var token = view.Token;
        var panel = Ui.Column(); panel.Children.Add(Ui.Text(heading, 26, null));
        page.Content = panel; status.Text = "Loading…";
        // Status is cleared only if this screen is still current; otherwise a newer screen owns
        // the status line.
        try { await fill(panel, token); if (!token.IsCancellationRequested) status.Text = ""; }
        catch (Exception) when (token.IsCancellationRequested) { }
        catch { status.Text = heading + " could not load. Please retry."; }
    }

    private Task Home() => Show("Home", async (panel, token) => {
        // The continue-watching row is placed first and filled from the local store before the
        // network rows arrive.
        panel.Children.Add(continuing = new StackPanel()); Continuing();
        foreach (var row in await catalog.Home(token)) { panel.Children.Add(Ui.Text(row.Name, 20, null)); panel.Children.Add(Tiles(row.Titles)); }
    });

    private void Continuing() {
        continuing.Children.Clear();
        // Entries dated in the future are hidden, such as a queued episode airing next month.
        var titles = store.Entries.Where(PlaybackStore.Aired).ToArray();
        if (titles.Length == 0) return;
        continuing.Children.Add(Ui.Text("Continue watching", 20, null)); continuing.Children.Add(Tiles(titles));
    }

    /// <summary>
    /// Genres are fetched on every page change so the genre button can show the chosen genre's
    /// name.
    /// </summary>
    private Task Library(string type, Provider? provider, int genre, Sort sort, int number) => Show(type == "movie" ? "Movies" : "TV shows", async (panel, token) => {
        var genres = await catalog.Genres(type, token);
        var result = await catalog.Library(type, provider, genre, sort, number, token);
        var filters = new WrapPanel();
        // Pick prepends All, so index -1 means no provider, and every filter change returns to
        // page 1.
        filters.Children.Add(Ui.AsyncButton("Provider · " + (provider?.Name ?? "All"), () => Pick("Provider", Provider.All.Select(p => p.Name), i => Library(type, i < 0 ? null : Provider.All[i], genre, sort, 1))));
        // Genre 0 stands for All, and a genre id with no match in the list is also shown as All.
        filters.Children.Add(Ui.AsyncButton("Genre · " + (genres.FirstOrDefault(g => g.Id == genre)?.Name ?? "All"), () => Pick("Genre", genres.Select(g => g.Name), i => Library(type, provider, i < 0 ? 0 : genres[i].Id, sort, 1))));
        // The chosen index is cast straight to Sort, relying on the menu listing the enum names in
        // declaration order.
        filters.Children.Add(Ui.AsyncButton("Sort · " + Catalog.Humanize(sort.ToString()), () => { var i = Ui.Choose(this, "Sort", Enum.GetNames<Sort>().Select(Catalog.Humanize)); return i < 0 ? Task.CompletedTask : Library(type, provider, genre, (Sort)i, 1); }));
        if (number > 1) filters.Children.Add(Ui.AsyncButton("Previous page", () => Library(type, provider, genre, sort, number - 1)));
        // At least the current page number is shown, so an empty result still reads Page 1 of 1.
        filters.Children.Add(Ui.Text($"Page {number} of {Math.Max(number, result.Total)}", 14, Ui.Muted));
        // Paging stops at page 500 even when more pages exist, in line with Catalog.LibraryUrl
        // rejecting page 501.
        if (number < Math.Min(result.Total, 500)) filters.Children.Add(Ui.AsyncButton("Next page", () => Library(type, provider, genre, sort, number + 1)));
        panel.Children.Add(filters); panel.Children.Add(Tiles(result.Titles));
    });

    /// <summary>
    /// Indexes are shifted for the prepended All: All gives -1 and the first real name gives 0,
    /// while closing the dialog calls nothing.
    /// </summary>
    private Task Pick(string title, IEnumerable<string> names, Func<int, Task> then) { var index = Ui.Choose(this, title, names.Prepend("All")); return index < 0 ? Task.CompletedTask : then(index - 1); }

    private Task Search() {
        var text = query.Text.Trim();
        // An empty query leaves the current screen in place and only shows a hint.
        if (text.Length == 0) { status.Text = "Type a title in the search box first."; return Task.CompletedTask; }
        return Show("Results for " + text, async (panel, token) => { var titles = await catalog.Search(text, token); panel.Children.Add(titles.Count > 0 ? Tiles(titles) : Ui.Text("Nothing matched your search.", 15, Ui.Muted)); });
    }

    private WrapPanel Tiles(IEnumerable<Title> titles) {
        var tiles = new WrapPanel();
        foreach (var title in titles) {
            var face = new StackPanel { Width = 150 };
            // Posters load straight from their URL; a tile without one shows only its text.
            if (title.Poster.Length > 0) face.Children.Add(new Image { Source = new BitmapImage(new Uri(title.Poster)), Height = 225, Stretch = Stretch.UniformToFill });
            face.Children.Add(Ui.Text(title.Name, 14, null));
            // A queued next episode gets a gold Next episode prefix; other titles show their
            // episode label, which is empty for movies and whole series.
            var label = title.NextEpisode ? "Next episode · " + title.EpisodeLabel : title.EpisodeLabel;
            if (label.Length > 0) face.Children.Add(Ui.Text(label, 12, title.NextEpisode ? Ui.Gold : Ui.Muted));
            // The button gets the name as its label, then its content is replaced by the poster
            // face.
            var tile = Ui.AsyncButton(title.Name, () => Details(title)); tile.Content = face;
            tiles.Children.Add(tile);
        }
        return tiles;
    }

    private Task Details(Title title) => Show(title.Name, async (panel, token) => {
        var details = await catalog.Details(title, token);
        // Series carry first_air_date and movies release_date; only the first four characters, the
        // year, are shown.
        var year = details.Text(title.IsSeries ? "first_air_date" : "release_date");
        panel.Children.Add(Ui.Text(details.Text("title", details.Text("name", title.Name)) + (year.Length >= 4 ? " · " + year[..4] : ""), 16, Ui.Muted));
        panel.Children.Add(Ui.Text(details.Text("overview"), 15, null));
        // A Play button appears for movies and single episodes; a whole series, whose slug equals
        // its root, needs an episode picked first.
        if (!title.IsSeries || title.Slug != title.Root) panel.Children.Add(Ui.AsyncButton(("Play " + title.EpisodeLabel).Trim(), () => Play(title)));
        if (!title.IsSeries) return;
        var seasons = new WrapPanel(); var episodes = new StackPanel();
        // Season 0 and any entry without a positive season number are skipped.
        foreach (var season in details.Get("seasons").Array().Where(s => s.Number("season_number") > 0)) {
            var number = (int)season.Number("season_number");
            // Episodes shares the screen's token, so leaving the screen cancels a season that is
            // still loading.
            seasons.Children.Add(Ui.AsyncButton(season.Text("name", "Season " + number), () => Episodes(title, number, episodes, token)));
        }
        panel.Children.Add(seasons); panel.Children.Add(episodes);
    });

    private async Task Episodes(Title show, int season, StackPanel list, CancellationToken token) {
        // The previous season's list is cleared first, so only one season shows at a time.
        list.Children.Clear(); status.Text = "Loading season " + season + "…";
        try {
            foreach (var episode in await catalog.Episodes(show.Id, season, token)) {
                // Each episode becomes its own slug, so show 7, season 2, episode 3 gives
                // /tv/7/2/3, reusing the show's name and poster.
                var item = new Title($"/tv/{show.Id}/{season}/{(int)episode.Number("episode_number")}", show.Name, show.Poster);
                list.Children.Add(Ui.AsyncButton(item.EpisodeLabel + " · " + episode.Text("name"), () => Play(item)));
            }
            status.Text = list.Children.Count > 0 ? "" : "This season has no episodes yet.";
        }
        catch (Exception) when (token.IsCancellationRequested) { }
        catch { status.Text = "The season could not load. Please retry."; }
    }

    private async Task Play(Title title) {
        // Uses a token of its own rather than the screen's, so browsing in the main window does
        // not stop playback being prepared.
        using var cancel = new CancellationTokenSource();
        var panel = Ui.Column(); var progress = Ui.Text("Preparing playback…", 18, null);
        panel.Children.Add(progress); panel.Children.Add(Ui.Button("Cancel", cancel.Cancel));
        var dialog = Ui.Dialog(this, "Playing " + title.Name, panel, 540);
        // Closing the dialog in any way, including its title bar, cancels preparation just as the
        // Cancel button does.
        dialog.Closed += (_, _) => cancel.Cancel();
        dialog.Show();
        ResolvedStream stream;
        try {
            // The player runtime is installed on first use, with its progress messages shown in
            // the dialog.
            if (!MpvRuntime.Installed) await MpvRuntime.Install(message => progress.Text = message, cancel.Token);
            stream = await connections.Resolve(title.Slug, "", message => progress.Text = message, cancel.Token);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { status.Text = "Playback canceled."; return; }
        catch (Exception x) { status.Text = x is TimeoutException or InvalidDataException ? x.Message : "Playback could not start. Please retry."; return; }
        finally { dialog.Close(); }
        // Playback resumes from the position stored for this exact slug, or from 0 when none is
        // stored.
        var player = new PlayerWindow(title, stream, store.Entries.FirstOrDefault(x => x.Slug == title.Slug)?.Resume ?? 0, store, catalog, connections) { Owner = this };
        player.Show();
        // Completion finishes when the player is done; only then is the row refreshed and any next
        // title chained.
        await player.Completion;
        Continuing();
        // Chaining recurses, so each episode's Play awaits the next until the player offers no
        // further title.
        if (player.NextTitle is { } next) await Play(next);
    }

    private async Task Account(string action, object? args = null) {
        try {
            snapshot = await connections.Account(action, args);
            // The profile name is found by matching the snapshot's current profile id against the
            // profiles list.
            var profile = snapshot.Get("profiles").Array().FirstOrDefault(p => p.Text("id") == snapshot.Text("profile")).Text("name");
            // When signed in, the button shows the email and, if a profile name exists, the
            // profile after a dot; any other state shows Sign in.
            account.Content = snapshot.Get("signedIn").ValueKind == JsonValueKind.True ? snapshot.Text("email") + (profile.Length > 0 ? " · " + profile : "") : "Sign in";
        }
        catch (Exception x) { status.Text = x is InvalidOperationException ? x.Message : "The account service could not be reached. Please retry."; }
    }

    private async Task AccountMenu() {
        // While signed out the only choice is Sign in, and dismissing the chooser does nothing.
        if (snapshot.Get("signedIn").ValueKind != JsonValueKind.True) { if (Ui.Choose(this, "Account", ["Sign in"]) == 0) await SignIn(); return; }
        var profiles = snapshot.Get("profiles").Array().ToArray();
        switch (Ui.Choose(this, snapshot.Text("email"), ["Switch profile", "Sign out"])) {
            // The profile id is sent back exactly as it appears in the snapshot JSON.
            case 0: var index = Ui.Choose(this, "Switch profile", profiles.Select(p => p.Text("name"))); if (index >= 0) await Account("profile", new { profile = profiles[index].Get("id") }); break;
            case 1: await Account("logout"); break;
        }
    }

    private async Task SignIn() {
        var panel = Ui.Column(); var message = Ui.Text("", 13, Ui.Gold); var submitted = false;
        var email = new TextBox { FontSize = 14, Margin = new Thickness(0, 0, 0, 12) }; var password = new PasswordBox { FontSize = 14, Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(Ui.Text("Email", 14, null)); panel.Children.Add(email); panel.Children.Add(Ui.Text("Password", 14, null)); panel.Children.Add(password); panel.Children.Add(message);
        var dialog = Ui.Dialog(this, "Sign in to Pelnoren", panel, 420);
        // The dialog closes with submitted set only when both fields are filled; closing it any
        // other way sends nothing.
        panel.Children.Add(Ui.Button("Sign in", () => { if (email.Text.Trim().Length == 0 || password.Password.Length == 0) message.Text = "Enter your email and password."; else { submitted = true; dialog.Close(); } }));
        dialog.ShowDialog();
        // Credentials go to the account service only after the modal dialog has closed.
        if (submitted) await Account("login", new { email = email.Text.Trim(), password = password.Password });
    }
}
