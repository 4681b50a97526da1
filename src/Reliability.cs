/*
 * Gathers the program's diagnostics and its Discord presence. Diagnostics scrubs token-like text,
 * appends to a size-rotated session log shared across processes through a named mutex, and writes
 * exit and crash reports, keeping the 20 newest of each. DiscordPresence runs one background loop
 * that finds Discord's local IPC pipe, completes the handshake, publishes an activity and listens
 * until the connection fails, then retries after a second. That loop and the DiscordChecks
 * loopback self-test both go through SendFrame and ReadMessage, which carry the 8-byte
 * opcode-and-length framing and answer pings.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Coastal.Models;

namespace Coastal;

internal static class Diagnostics
{
    /// <summary>
    /// Each pattern replaces the whole match, key included, so "x?code=abc&amp;y=1" becomes
    /// "x?[redacted]&amp;y=1". The keys have no word boundary, so "zipcode=9" becomes
    /// "zip[redacted]".
    /// </summary>
    internal static string Redact(string text)
    {
        foreach (var pattern in new[]
        {
            @"(?i)(?:(?:sk|rk)_(?:live|test)_[A-Za-z0-9]+|whsec_[A-Za-z0-9]+)",
            @"(?i)(?:bearer\s+|coastal_session=)[^\s;,]+",
            @"(?i)(?:code|state|access_token|refresh_token|client_secret)=[^&\s]+"
        })
            text = Regex.Replace(text, pattern, "[redacted]", RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(100));
        return text;
    }

    /// <summary>
    /// Only the first 4096 characters are kept and redacted. If the cross-process mutex is not
    /// obtained within two seconds, the line is dropped, and IO or access errors are swallowed.
    /// </summary>
    internal static void Session(string message)
    {
        try
        {
            Directory.CreateDirectory(Settings.Folder);
            string log = Path.Combine(Settings.Folder, "session-log.txt");
            using var logMutex = new Mutex(false, @"Local\CoastalSessionLog");
            bool locked = false;
            try
            {
                try { locked = logMutex.WaitOne(2000); }
                catch (AbandonedMutexException) { locked = true; }
                if (!locked) return;
                // Past 1,000,000 bytes the log moves to .1 and the old .1 to .2, overwriting it,
                // so at most three files exist.
                if (File.Exists(log) && new FileInfo(log).Length > 1_000_000)
                {
                    if (File.Exists(log + ".1")) File.Move(log + ".1", log + ".2", true);
                    File.Move(log, log + ".1", true);
                }
                File.AppendAllText(log, $"{DateTime.UtcNow:O} {Redact(message[..Math.Min(message.Length, 4096)])}{Environment.NewLine}");
            }
            finally { if (locked) logMutex.ReleaseMutex(); }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns null without writing for a clean exit. Otherwise the name carries a UTC timestamp
    /// and a fresh GUID so that exits in the same second don't collide. The exit code prints as
    /// unsigned hex, so -1 shows as 0xFFFFFFFF.
    /// </summary>
    internal static string? GameExit(string folder, int exitCode, TimeSpan duration)
    {
        if (exitCode == 0) return null;
        Directory.CreateDirectory(folder);
        string report = Path.Combine(folder, $"minecraft-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.txt");
        File.WriteAllText(report, $"Minecraft ended with a nonzero exit code.\nUTC {DateTime.UtcNow:O}\nCoastal {typeof(Program).Assembly.GetName().Version}\nExit code 0x{(uint)exitCode:X8}\nSession seconds {Math.Max(0, duration.TotalSeconds):0}\n\nThis can indicate a crash or forced termination; the exit code alone does not identify the cause. Coastal will attempt to remove its session resource-pack activation. No report is uploaded automatically.");
        Trim(folder, "minecraft-*.txt");
        return report;
    }

    static void Trim(string folder, string pattern)
    {
        // Files are sorted newest first by last write time, and all after the first 20 are
        // deleted; a file that can't be deleted waits for the next trim.
        foreach (string old in Directory.GetFiles(folder, pattern).OrderByDescending(File.GetLastWriteTimeUtc).Skip(20))
            try { File.Delete(old); } catch (IOException) { }
    }

    /// <summary>
    /// Unlike Session, this does not catch IO errors, so callers see them.
    /// </summary>
    internal static string Capture(Exception error)
    {
        string folder = Path.Combine(Settings.Folder, "CrashReports");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, $"coastal-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}.txt");
        File.WriteAllText(path, $"Coastal {typeof(Program).Assembly.GetName().Version}\nUTC {DateTime.UtcNow:O}\nOS {Environment.OSVersion}\nRuntime {Environment.Version}\n64-bit {Environment.Is64BitProcess}\n\n{Redact(error.ToString())}");
        Trim(folder, "coastal-*.txt");
        return path;
    }
}

internal static class DiscordChecks
{
    /// <summary>
    /// Builds a connected TCP pair on an ephemeral loopback port and plays Discord's side against
    /// ReadMessage under one five-second timeout; any mismatch throws.
    /// </summary>
    internal static async Task Run()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var token = timeout.Token;
        using var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        using var client = new TcpClient();
        // The connect is started but not awaited before the accept, since each side needs the
        // other pending.
        var connection = client.ConnectAsync(System.Net.IPAddress.Loopback, ((System.Net.IPEndPoint)listener.LocalEndpoint).Port, token);
        using var server = await listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
        await connection.ConfigureAwait(false);
        var input = client.GetStream(); var output = server.GetStream();
        await DiscordPresence.SendFrame(output, 3, Encoding.UTF8.GetBytes("heartbeat"), token).ConfigureAwait(false);
        await DiscordPresence.SendFrame(output, 1, Encoding.UTF8.GetBytes("{\"evt\":\"READY\"}"), token).ConfigureAwait(false);
        // The ping was queued ahead of READY, so this read must answer it with a pong before
        // returning READY.
        using var message = await DiscordPresence.ReadMessage(input, token).ConfigureAwait(false);
        if (message.RootElement.GetProperty("evt").GetString() != "READY") throw new Exception("Discord ping interrupted handshake.");
        // The expected pong is 17 bytes: an 8-byte header starting with opcode 4, then the 9-byte
        // "heartbeat" body echoed back.
        var pong = new byte[17]; await output.ReadExactlyAsync(pong, token).ConfigureAwait(false);
        if (BitConverter.ToInt32(pong) != 4 || Encoding.UTF8.GetString(pong, 8, 9) != "heartbeat") throw new Exception("Discord heartbeat response changed payload.");
        await DiscordPresence.SendFrame(output, 2, [], token).ConfigureAwait(false);
        bool closed = false;
        try { using var _ = await DiscordPresence.ReadMessage(input, token).ConfigureAwait(false); } catch (IOException) { closed = true; }
        if (!closed) throw new Exception("Discord close frame was ignored.");
        // A header declaring a body beyond the 65536-byte limit must be refused before any body is
        // read.
        using var invalid = new MemoryStream([1, 0, 0, 0, 1, 0, 1, 0]);
        bool rejected = false;
        try { using var _ = await DiscordPresence.ReadMessage(invalid, token).ConfigureAwait(false); } catch (IOException) { rejected = true; }
        if (!rejected) throw new Exception("Oversized Discord frame accepted.");
    }
}

internal sealed class DiscordPresence : IDisposable
{
    CancellationTokenSource? cancel;
    public string Status { get; private set; } = "Off";

    /// <summary>
    /// Does nothing when already in the requested state. The start time is taken once here, so the
    /// shown elapsed time survives reconnects.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        if (enabled == (cancel is not null)) return;
        if (!enabled) { Dispose(); return; }
        cancel = new();
        _ = Run(cancel.Token, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    /// <summary>
    /// Each attempt tries the next of pipes discord-ipc-0 to 9 and sends the opcode 0 handshake. It
    /// then sends SET_ACTIVITY with a fresh nonce, waits for the reply carrying that nonce, and
    /// reads until an ERROR event or a broken pipe.
    /// </summary>
    async Task Run(CancellationToken token, long started)
    {
        int index = 0;
        while (!token.IsCancellationRequested)
        {
            try
            {
                Status = "Looking for Discord…";
                using var pipe = new NamedPipeClientStream(".", "discord-ipc-" + (index++ % 10), PipeDirection.InOut, PipeOptions.Asynchronous);
                await pipe.ConnectAsync(2500, token).ConfigureAwait(false);
                using (var handshake = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // Both waiting steps get an eight-second cap linked to the main token, so a
                    // silent Discord fails the attempt instead of hanging.
                    handshake.CancelAfter(TimeSpan.FromSeconds(8));
                    await Send(pipe, 0, new { v = 1, client_id = "YOUR_DISCORD_APPLICATION_ID" }, handshake.Token).ConfigureAwait(false);
                    using var hello = await ReadMessage(pipe, handshake.Token).ConfigureAwait(false);
                    if (!Field(hello.RootElement, "evt", "READY")) throw new IOException("Discord not ready.");
                }
                string nonce = Guid.NewGuid().ToString();
                await Send(pipe, 1, new { cmd = "SET_ACTIVITY", args = new { pid = Environment.ProcessId, activity = new { details = "Playing Minecraft", state = "Coastal Client", timestamps = new { start = started } } }, nonce }, token).ConfigureAwait(false);
                Status = "Connecting…";
                using (var handshake = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    handshake.CancelAfter(TimeSpan.FromSeconds(8));
                    while (true)
                    {
                        using var message = await ReadMessage(pipe, handshake.Token).ConfigureAwait(false);
                        if (Field(message.RootElement, "evt", "ERROR")) throw new IOException("Discord rejected activity.");
                        if (Field(message.RootElement, "nonce", nonce)) break;
                    }
                }
                if (token.IsCancellationRequested) break;
                Status = "Showing on Discord";
                while (!token.IsCancellationRequested)
                {
                    using var message = await ReadMessage(pipe, token).ConfigureAwait(false);
                    if (Field(message.RootElement, "evt", "ERROR")) throw new IOException("Discord rejected activity.");
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception error) when (error is IOException or TimeoutException or UnauthorizedAccessException or JsonException or OperationCanceledException)
            {
                // Also reached when an eight-second handshake timer fires, because the catch above
                // lets that cancellation through while the main token is live; the loop then
                // retries.
                if (!token.IsCancellationRequested) Status = "Open Discord to connect";
            }
            try { await Task.Delay(1000, token).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
        }
    }

    static bool Field(JsonElement root, string name, string value) => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var found) && found.ValueKind == JsonValueKind.String && found.GetString() == value;
    static Task Send(Stream pipe, int opcode, object value, CancellationToken token) => SendFrame(pipe, opcode, JsonSerializer.SerializeToUtf8Bytes(value), token);
    /// <summary>
    /// The frame is a little-endian opcode, a little-endian body length, then the body, sent in one
    /// write and flushed; an empty body gives 8 bytes.
    /// </summary>
    internal static async Task SendFrame(Stream pipe, int opcode, byte[] body, CancellationToken token)
    {
        var frame = new byte[body.Length + 8];
        BinaryPrimitives.WriteInt32LittleEndian(frame, opcode);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame, 8);
        await pipe.WriteAsync(frame, token).ConfigureAwait(false);
        await pipe.FlushAsync(token).ConfigureAwait(false);
    }
    /// <summary>
    /// Pings (opcode 3) are answered with a pong echoing their body, and pongs are skipped, so
    /// callers see only opcode 1 JSON, which they must dispose. A close frame, an unknown opcode or
    /// a length outside 0 to 65536 throws IOException.
    /// </summary>
    internal static async Task<JsonDocument> ReadMessage(Stream pipe, CancellationToken token)
    {
        while (true)
        {
            var header = new byte[8]; await pipe.ReadExactlyAsync(header, token).ConfigureAwait(false);
            int opcode = BinaryPrimitives.ReadInt32LittleEndian(header), length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
            if (length is < 0 or > 65536 || opcode == 2) throw new IOException("Discord connection closed or invalid frame.");
            var body = new byte[length]; await pipe.ReadExactlyAsync(body, token).ConfigureAwait(false);
            if (opcode == 3) await SendFrame(pipe, 4, body, token).ConfigureAwait(false);
            else if (opcode == 4) continue;
            else if (opcode != 1) throw new IOException("Unexpected Discord frame.");
            else return JsonDocument.Parse(body);
        }
    }
    /// <summary>
    /// Clearing the source lets a later SetEnabled(true) start a fresh loop.
    /// </summary>
    public void Dispose() { cancel?.Cancel(); cancel?.Dispose(); cancel = null; Status = "Off"; }
}
