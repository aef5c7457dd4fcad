/*
 * Runs zless-client.exe as a child process and talks to it over standard streams. GetEndpointAsync
 * writes the key, plus a JSON proxy description in Local mode, to stdin. It then reads one JSON
 * reply line from stdout and turns it into a PAC URL, null or an AppError. The constructor starts
 * a background reader on stderr that keeps the last 25 tagged diagnostic events, updates the
 * connection state and raises ConnectionChanged and SiteChecked. ValidateKeyAsync runs its own
 * short-lived child with the same reply format. DisposeAsync hands the reader task to the child so
 * both are awaited together.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fendebex;

internal sealed class ZlessWorker : IAsyncDisposable
{
    private static readonly string Executable = Path.Combine(AppContext.BaseDirectory, "zless-client.exe");
    private readonly ChildProcess child;
    private readonly Task readingDiagnostics;
    private readonly Queue<string> diagnostics = [];
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        IgnoreReadOnlyProperties = true,
    };
    /// <summary>
    /// Volatile because the stderr reader writes it on another thread while State reads it.
    /// </summary>
    private volatile string state = "connected";

    /// <summary>
    /// Both events are raised on the diagnostics-reading thread, not on the caller's thread.
    /// </summary>
    public event Action? ConnectionChanged;
    public event Action<SiteResult>? SiteChecked;

    private ZlessWorker(ChildProcess child)
    {
        this.child = child;
        readingDiagnostics = ReadDiagnosticsAsync(child.Errors);
    }

    public static ZlessWorker Start(AppSettings settings)
    {
        return new(ChildProcess.Start(Executable, [
            settings.WorkerProxyArgument,
            "-obfs", settings.WorkerTransport,
            "-device-os", "Windows " + DesktopServices.OS,
        ]));
    }

    /// <summary>
    /// Every step shares one 15-second timeout. The stdin order is the key line, then one JSON line
    /// in Local mode only, then a flush before reading the reply.
    /// </summary>
    public async Task<string?> GetEndpointAsync(AppSettings settings)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            await child.Input.WriteLineAsync(settings.Key.AsMemory(), timeout.Token);
            if (settings.Proxy == ProxyMode.Local)
            {
                // Http sends settings.Local, Socks5 sends settings.Socks5, and Both sends an
                // object with Http and Socks5 properties, camelCased by the Web defaults.
                object payload = settings.LocalMode switch
                {
                    LocalProxyMode.Http => settings.Local!,
                    LocalProxyMode.Socks5 => settings.Socks5!,
                    _ => new LocalProxyPayload(settings.Local!, settings.Socks5!),
                };
                await child.Input.WriteLineAsync(JsonSerializer.Serialize(payload, Json).AsMemory(), timeout.Token);
            }
            await child.Input.FlushAsync(timeout.Token);
            string? line = await child.Output.ReadLineAsync(timeout.Token);
            Reply? reply = line is null ? null : JsonSerializer.Deserialize<Reply>(line, Json);
            if (reply?.Error is { } reason)
            {
                // A port reported by the child wins; otherwise the configured port is used. In
                // Both mode that fallback is null.
                throw new AppError(ErrorMessage(reason,
                    reply.Port ?? settings.LocalMode switch
                    {
                        LocalProxyMode.Http => settings.Local?.Port,
                        LocalProxyMode.Socks5 => settings.Socks5?.Port,
                        _ => null,
                    }));
            }
            if (settings.Proxy == ProxyMode.System && SystemProxy.IsPacUrl(reply?.PacURL))
            {
                return reply!.PacURL;
            }
            // Local mode succeeds only when the child echoes exactly the listen addresses the
            // settings expect.
            if (settings.Proxy == ProxyMode.Local
                && reply is not null
                && MatchesLocalAddresses(settings, reply))
            {
                return null;
            }
        }
        catch (Exception error) when (error is OperationCanceledException or IOException or JsonException)
        {
        }
        // Reached on timeout, broken pipe, bad JSON, stdout closing (null line) or a reply that
        // fits neither mode. An AppError thrown above is not caught and keeps its own message.
        throw new AppError("Не удалось подключиться к серверу.");
    }

    /// <summary>
    /// Asks the server through a separate -validate-key run whether the key may be saved.
    /// </summary>
    public static async Task ValidateKeyAsync(string key)
    {
        // A separate process just for validation, disposed when the method returns.
        await using ChildProcess child = ChildProcess.Start(Executable, "-validate-key");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            await child.Input.WriteLineAsync(key.AsMemory(), timeout.Token);
            await child.Input.FlushAsync(timeout.Token);
            string? line = await child.Output.ReadLineAsync(timeout.Token);
            Reply? reply = line is null ? null : JsonSerializer.Deserialize<Reply>(line, Json);
            if (reply?.Error is { } reason)
            {
                throw new AppError(ErrorMessage(reason, null));
            }
            // Any non-null reply without Error counts as accepted, even an empty object.
            if (reply is not null)
            {
                return;
            }
        }
        catch (Exception error) when (error is OperationCanceledException or IOException or JsonException)
        {
        }
        throw new AppError("Не удалось подключиться к серверу.");
    }

    private static bool MatchesLocalAddresses(AppSettings settings, Reply reply) => settings.LocalMode switch
    {
        LocalProxyMode.Http => reply.ProxyAddress == settings.ProxyAddress(LocalProxyProtocol.Http),
        LocalProxyMode.Socks5 => reply.ProxyAddress == settings.ProxyAddress(LocalProxyProtocol.Socks5),
        _ => reply.HttpAddress == settings.ProxyAddress(LocalProxyProtocol.Http)
            && reply.Socks5Address == settings.ProxyAddress(LocalProxyProtocol.Socks5),
    };

    private async Task ReadDiagnosticsAsync(StreamReader reader)
    {
        try
        {
            // Loops until stderr ends; an IOException also ends the loop quietly.
            while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                WorkerEvent? parsed;
                try
                {
                    parsed = JsonSerializer.Deserialize<WorkerEvent>(line, Json);
                }
                catch (JsonException)
                {
                    continue;
                }
                // A line without msg is tried as a site-check result and passed on only if it has
                // Done true or a Host.
                if (parsed?.Message is null)
                {
                    var result = JsonSerializer.Deserialize<SiteResult>(line, Json);
                    if (result is { Done: true } or { Host: not null })
                    {
                        SiteChecked?.Invoke(result);
                    }
                    continue;
                }
                if (!IsTag(parsed.Message))
                {
                    continue;
                }
                // A reason is kept only if it also passes IsTag; otherwise the entry is recorded
                // without it.
                string? reason = parsed.Reason is not null && IsTag(parsed.Reason)
                    ? parsed.Reason
                    : null;
                lock (diagnostics)
                {
                    // Caps the buffer at 25 entries by dropping the oldest first.
                    if (diagnostics.Count == 25)
                    {
                        diagnostics.Dequeue();
                    }
                    diagnostics.Enqueue(reason is null ? parsed.Message : parsed.Message + " (" + reason + ")");
                }
                // For example, {"msg":"desktop_connection","reason":"dormant"} sets state to
                // "dormant", which ConnectionMessage shows as waiting for traffic.
                if (parsed.Message == "desktop_connection" && reason is not null)
                {
                    state = reason;
                    ConnectionChanged?.Invoke();
                }
            }
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Accepts 1 to 64 characters of lowercase ASCII letters, digits or underscore. "device_limit"
    /// passes, while "Device-Limit" or an empty string fails.
    /// </summary>
    private static bool IsTag(string tag)
    {
        if (tag.Length is < 1 or > 64)
        {
            return false;
        }
        foreach (char character in tag)
        {
            if (character is not (>= 'a' and <= 'z' or >= '0' and <= '9' or '_'))
            {
                return false;
            }
        }
        return true;
    }

    public string? State => state;

    /// <summary>
    /// Returns a copy made under the lock, so callers never see the queue change.
    /// </summary>
    public string[] Diagnostics()
    {
        lock (diagnostics)
        {
            return [.. diagnostics];
        }
    }

    /// <summary>
    /// Writes synchronously to stdin; results arrive later through SiteChecked.
    /// </summary>
    public void CheckSites()
    {
        child.Input.WriteLine("check-sites");
        child.Input.Flush();
    }

    public bool IsRunning => child.IsRunning;

    public Task<int> Exit => child.Exit;

    public ValueTask DisposeAsync() => child.DisposeAsync(readingDiagnostics);

    /// <summary>
    /// Unknown or null states give null, so callers can fall back to their own text.
    /// </summary>
    public static string? ConnectionMessage(string? state) => state switch
    {
        "dormant" => "Ожидание трафика",
        "waking" => "Устанавливаем связь",
        "reconnecting" => "Восстанавливаем связь",
        "unreachable" => "Не удалось подключиться",
        "subscription_invalid" => "Проверь срок доступа или продли ключ",
        "device_required" => "Сервер требует привязку устройства",
        "device_limit" => "Все места заняты. Отвяжи старое устройство",
        "device_revoked" => "Устройство отвязано",
        _ => null,
    };

    private sealed record LocalProxyPayload(LocalProxy Http, LocalProxy Socks5);

    private sealed record Reply(
        string? PacURL,
        string? ProxyAddress,
        string? HttpAddress,
        string? Socks5Address,
        string? Error,
        int? Port);

    private sealed record WorkerEvent(
        [property: JsonPropertyName("msg")] string? Message,
        string? Reason);

    /// <summary>
    /// Port errors are worded with the given port, which may print empty when null. Other reasons
    /// go through ConnectionMessage, then to the generic server-connection text.
    /// </summary>
    private static string ErrorMessage(string reason, int? port) => reason switch
    {
        "proxy_ports_conflict" => "Укажи разные порты для HTTP и SOCKS5.",
        "proxy_port_in_use" => $"Порт {port} занят. Выбери другой порт.",
        "proxy_port_access_denied" => $"Windows не разрешила открыть порт {port}. Выбери другой порт.",
        "proxy_listen_failed" => $"Не удалось открыть локальный порт {port}.",
        _ => ConnectionMessage(reason) ?? "Не удалось подключиться к серверу.",
    };
}
