/*
 * Runs a bundled helper executable with "-desktop-support" and an action name, writes a JSON
 * request to its standard input, and parses the JSON it prints. The helper handles update checks,
 * public IP lookup, key-name lookup, diagnostics collection and report sending. Update-check state
 * and a key-name cache are stored as JSON files in the data directory. Each file is written to a
 * ".tmp" file first and then moved over the target. Read failures fall back to a default or null,
 * and write failures are ignored.
 */
using System.IO;
using System.Text.Json;

namespace Fendebex;

internal static class DesktopServices
{
    internal static string Version => typeof(DesktopServices).Assembly.GetName().Version!.ToString(3);
    internal static string Build => typeof(DesktopServices).Assembly.GetName().Version!.ToString();
    internal static string OS => Environment.OSVersion.Version.ToString(3);
    internal sealed record Update(string Version, string Url);
    internal sealed record UpdateState(DateTimeOffset LastAttempt, string? NotifiedVersion);
    internal sealed record Receipt(string Id, bool Limited);
    internal static TimeSpan CheckInterval { get; } = TimeSpan.FromHours(6);
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading, so the Version member maps to
    /// "version".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly string Executable = Path.Combine(AppContext.BaseDirectory, "zless-client.exe");
    private static readonly string UpdatePath = Path.Combine(SystemProxy.DataDirectory, "updates.json");
    public static UpdateState LoadUpdateState()
    {
        // A missing, unreadable or malformed file, or a literal JSON null, yields LastAttempt at
        // the earliest DateTimeOffset and no notified version.
        try { return JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(UpdatePath), Json) ?? new(default, null); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(default, null); }
    }
    public static void SaveUpdateState(UpdateState state)
    {
        try
        {
            // Writing a temporary file and then replacing the target means an interrupted write
            // leaves the previous file whole.
            File.WriteAllText(UpdatePath + ".tmp", JsonSerializer.Serialize(state, Json));
            File.Move(UpdatePath + ".tmp", UpdatePath, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
    public static async Task<Update?> CheckAsync(CancellationToken token)
        => JsonSerializer.Deserialize<Update>(await RunAsync("update", JsonSerializer.Serialize(new { version = Version, os = OS }, Json), token), Json);
    public static async Task<string?> PublicIPAsync(CancellationToken token)
        => JsonSerializer.Deserialize<PublicIPReply>(await RunAsync("public-ip", "", token), Json)?.Ip;
    private sealed record PublicIPReply(string? Ip);
    private readonly static string KeyNamePath = Path.Combine(SystemProxy.DataDirectory, "key-name.json");
    internal sealed record KeyNameCache(string Fingerprint, string? Name);
    public static KeyNameCache? LoadKeyName()
    {
        try { return JsonSerializer.Deserialize<KeyNameCache>(File.ReadAllText(KeyNamePath), Json); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
    public static void SaveKeyName(KeyNameCache cached)
    {
        try
        {
            // The data directory is created first so the temporary write can succeed on first run.
            Directory.CreateDirectory(SystemProxy.DataDirectory);
            File.WriteAllText(KeyNamePath + ".tmp", JsonSerializer.Serialize(cached, Json));
            File.Move(KeyNamePath + ".tmp", KeyNamePath, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
    private sealed record KeyNameReply(string? Name);
    public static async Task<string?> KeyNameAsync(string key)
        => JsonSerializer.Deserialize<KeyNameReply>(await RunAsync("key-name", JsonSerializer.Serialize(new { key }, Json), CancellationToken.None), Json)?.Name;
    /// <summary>
    /// Returns the helper's raw output text without parsing it; any proxy mode other than System is
    /// reported as "local", and a null key name is sent as "".
    /// </summary>
    public static Task<string> CollectAsync(DesktopController controller)
        => RunAsync("collect", JsonSerializer.Serialize(new
        {
            version = Version,
            os = OS,
            proxy_mode = controller.Settings.Proxy == ProxyMode.System ? "system" : "local",
            worker_transport = controller.Settings.WorkerTransport,
            connection_state = controller.DiagnosticsConnectionState,
            key_name = controller.KeyName ?? "",
            events = controller.DiagnosticsEvents
        }, Json), CancellationToken.None);
    public static async Task<Receipt> SendAsync(string report)
        => JsonSerializer.Deserialize<Receipt>(await RunAsync("send", report, CancellationToken.None), Json) ?? throw new AppError("Не удалось отправить отчёт.");
    private static async Task<string> RunAsync(string action, string input, CancellationToken token)
    {
        // The linked source cancels on either the caller's token or the 12-second deadline,
        // whichever comes first.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        var process = ChildProcess.Start(Executable, "-desktop-support", action);
        // Both output pipes start draining before input is written, so the helper cannot stall on
        // a full pipe buffer.
        var stdout = process.Output.ReadToEndAsync(deadline.Token);
        var stderr = process.Errors.ReadToEndAsync(deadline.Token);
        var drain = Task.WhenAll(stdout, stderr);
        try
        {
            await process.Input.WriteAsync(input.AsMemory(), deadline.Token);
            // Closing stdin gives the helper end-of-input so it can finish reading the request.
            process.Input.Close();
            // A nonzero exit code becomes AppError, and a deadline hit surfaces as
            // OperationCanceledException.
            if (await process.Exit.WaitAsync(deadline.Token) != 0) throw new AppError("Операция диагностики или проверки версии завершилась ошибкой.");
            return await stdout;
        }
        finally
        {
            // Cleanup errors are swallowed so they do not replace the result or the exception
            // already in flight.
            try { await process.DisposeAsync(drain); }
            catch (Exception e) when (e is IOException or OperationCanceledException or System.ComponentModel.Win32Exception) { }
        }
    }
}
