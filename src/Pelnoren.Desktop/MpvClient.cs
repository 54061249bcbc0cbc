/*
 * Drives an mpv process over its JSON IPC named pipe, drawing the video into a given window
 * handle. Start launches the process and connects the pipe, then a background reader routes each
 * reply to its waiting Command by request_id and raises EventReceived for events. Command
 * serializes writes with a semaphore and waits up to 20 seconds for a reply, while Load sets
 * headers, issues loadfile and waits for file-loaded. Start must finish before any command is
 * sent.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using Pelnoren.Core;

namespace Pelnoren.Desktop;

public sealed class MpvClient : IDisposable
{
    /// <summary>
    /// Pending commands keyed by request id; the reader completes them and Command removes its own
    /// entry whatever the outcome.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> requests = new();
    private readonly SemaphoreSlim writing = new(1);
    private Process? process;
    private NamedPipeClientStream? pipe;
    private StreamWriter? writer;
    private int requestId;
    public event Action<JsonElement>? EventReceived;

    public async Task Start(IntPtr handle) {
        // A random pipe name for each player keeps several instances from colliding.
        var name = "pelnoren-mpv-" + Guid.NewGuid().ToString("N");
        var start = new ProcessStartInfo(MpvRuntime.Executable) { UseShellExecute = false, CreateNoWindow = true };
        // The video is drawn into the host window and mpv idles without a file, with its own
        // on-screen controls and key bindings turned off.
        foreach (var option in new[] { "--wid=" + handle, @"--input-ipc-server=\\.\pipe\" + name, "--idle=yes", "--osc=no", "--input-default-bindings=no", "--input-vo-keyboard=no", "--keep-open=no" }) start.ArgumentList.Add(option);
        process = Process.Start(start) ?? throw new InvalidOperationException("The player could not start.");
        pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // The new process has 15 seconds to open its IPC pipe before ConnectAsync throws
        // TimeoutException.
        await pipe.ConnectAsync(15000);
        writer = new StreamWriter(pipe) { AutoFlush = true };
        // The reader runs for the pipe's lifetime on a pool thread, so EventReceived handlers run
        // off the UI thread.
        _ = Task.Run(() => Read(new StreamReader(pipe)));
    }

    private async Task Read(StreamReader reader) {
        try {
            while (await reader.ReadLineAsync() is { } line) {
                // Clone keeps the element usable after the document is disposed at the end of each
                // iteration.
                using var document = JsonDocument.Parse(line); var message = document.RootElement.Clone();
                // A reply with a known id completes its pending command; other lines are raised as
                // events only if they carry a string event name.
                if (message.TryGetProperty("request_id", out var id) && id.TryGetInt32(out var number) && requests.TryRemove(number, out var pending)) pending.TrySetResult(message);
                else if (message.Get("event").ValueKind == JsonValueKind.String) EventReceived?.Invoke(message);
            }
        }
        catch (Exception x) when (x is IOException or ObjectDisposedException or JsonException) { }
        // When the pipe ends or fails, each command still waiting fails at once instead of waiting
        // for its timeout.
        foreach (var pending in requests.Values) pending.TrySetException(new IOException("The player stopped."));
    }

    public async Task<JsonElement> Command(params object[] values) {
        if (writer is null) throw new InvalidOperationException("The player has not started.");
        // The entry is registered before writing so a fast reply cannot arrive unheard, and
        // continuations run asynchronously so callers do not hold up the reader loop.
        var id = Interlocked.Increment(ref requestId); var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously); requests[id] = answer;
        try {
            await writing.WaitAsync();
            // Writes go one at a time so that concurrent commands do not interleave their lines on
            // the single writer.
            try { await writer.WriteLineAsync(JsonSerializer.Serialize(new { command = values, request_id = id })); } finally { writing.Release(); }
            // A reply that takes longer than 20 seconds throws TimeoutException.
            var message = await answer.Task.WaitAsync(TimeSpan.FromSeconds(20));
            // mpv reports success in the error field; any other value becomes an error naming the
            // command, such as loadfile.
            if (message.Text("error") != "success") throw new InvalidOperationException("The player refused " + values[0] + ": " + message.Text("error") + ".");
            return message.Get("data");
        }
        finally { requests.TryRemove(id, out _); }
    }

    public Task Set(string property, object value) => Command("set_property", property, value);
    public Task<JsonElement> Get(string property) => Command("get_property", property);

    public async Task Load(ResolvedStream stream, double at, bool pause) {
        var loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void Watch(JsonElement message) {
            if (message.Text("event") == "file-loaded") loaded.TrySetResult();
            else if (message.Text("event") == "end-file" && message.Text("reason") == "error") loaded.TrySetException(new InvalidOperationException("This source could not play."));
        }
        // User-Agent has its own mpv property; the other headers go as Key: Value lines in the
        // next step.
        await Set("user-agent", stream.Headers.TryGetValue("User-Agent", out var agent) ? agent : "");
        await Set("http-header-fields", stream.Headers.Where(h => !h.Key.Equals("User-Agent", StringComparison.OrdinalIgnoreCase)).Select(h => h.Key + ": " + h.Value).ToArray());
        // Subscribed before loadfile so the file-loaded event cannot be missed.
        EventReceived += Watch;
        try {
            // The start position is formatted invariantly so 12.5 stays 12.5 under locales that
            // use a decimal comma.
            await Command("loadfile", stream.Url, "replace", -1, "start=" + at.ToString(CultureInfo.InvariantCulture) + ",pause=" + (pause ? "yes" : "no"));
            // Waits up to 60 seconds; an end-file event with reason error fails the load instead.
            await loaded.Task.WaitAsync(TimeSpan.FromSeconds(60));
        }
        finally { EventReceived -= Watch; }
    }

    public void Dispose() {
        // Kill can throw when the process has already exited; those errors are ignored so the rest
        // of the cleanup still runs.
        try { process?.Kill(); } catch (Exception x) when (x is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        // Clearing writer makes any later Command fail with the not-started error.
        writer = null; pipe?.Dispose(); process?.Dispose();
    }
}
