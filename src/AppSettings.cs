using System.IO;
using System.Text.Json;

namespace Fendebex;

internal sealed record LocalProxy(int Port, string Username, string Password);

/// <summary>
/// Local is the HTTP proxy and Socks5 the SOCKS5 one; LocalMode says which of them the worker
/// opens.
/// </summary>
internal sealed record AppSettings(
    ProxyMode Proxy,
    TransportMode Transport,
    string? Key,
    LocalProxy? Local,
    LocalProxyMode LocalMode,
    LocalProxy? Socks5)
{
    public static string ProtocolLabel(LocalProxyProtocol protocol)
        => protocol == LocalProxyProtocol.Http ? "HTTP" : "SOCKS5";

    public static int DefaultPort(LocalProxyProtocol protocol)
        => protocol == LocalProxyProtocol.Http ? 8080 : 1080;

    /// <summary>
    /// Checks only the protocols that LocalMode uses. A port conflict between them is reported by
    /// the worker itself.
    /// </summary>
    public string? ValidateLocalProxy()
    {
        foreach (LocalProxyProtocol protocol in Enum.GetValues<LocalProxyProtocol>())
        {
            if (!Uses(protocol))
            {
                continue;
            }
            string label = ProtocolLabel(protocol);
            if (Configuration(protocol) is not { } proxy)
            {
                return $"Укажи настройки {label}-прокси.";
            }
            if (proxy.Port is < 1 or > 65535)
            {
                return $"Порт {label} должен быть от 1 до 65535.";
            }
        }
        return null;
    }

    public string WorkerProxyArgument => Proxy == ProxyMode.System
        ? "-proxy=system"
        : LocalMode switch
        {
            LocalProxyMode.Http => "-proxy=http",
            LocalProxyMode.Socks5 => "-proxy=socks5",
            _ => "-proxy=both",
        };

    public string WorkerTransport => Transport == TransportMode.Arara ? "arara" : "bebebe";

    /// <summary>
    /// The address the worker reports for this protocol's proxy: it listens on loopback only.
    /// </summary>
    public string? ProxyAddress(LocalProxyProtocol protocol)
        => Configuration(protocol) is { } proxy ? $"127.0.0.1:{proxy.Port}" : null;

    private bool Uses(LocalProxyProtocol protocol) => LocalMode switch
    {
        LocalProxyMode.Http => protocol == LocalProxyProtocol.Http,
        LocalProxyMode.Socks5 => protocol == LocalProxyProtocol.Socks5,
        _ => true,
    };

    private LocalProxy? Configuration(LocalProxyProtocol protocol)
        => protocol == LocalProxyProtocol.Http ? Local : Socks5;
}

internal static class SettingsStore
{
    private static readonly string SettingsPath = Path.Combine(SystemProxy.DataDirectory, "settings.json");
    /// <summary>
    /// The computed members of AppSettings are not stored.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        IgnoreReadOnlyProperties = true,
    };

    /// <summary>
    /// No file yet gives the defaults; a file that can't be read or parsed is an error, so that
    /// saved settings are never silently replaced.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), Json)
                ?? throw new JsonException();
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return new(ProxyMode.System, TransportMode.Bebebe, null, null, LocalProxyMode.Http, null);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new AppError("Не удалось прочитать настройки fendebex.");
        }
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            // Written to a temporary file and moved over, so a crash never leaves half a file.
            Directory.CreateDirectory(SystemProxy.DataDirectory);
            File.WriteAllText(SettingsPath + ".tmp", JsonSerializer.Serialize(settings, Json));
            File.Move(SettingsPath + ".tmp", SettingsPath, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new AppError("Не удалось сохранить настройки fendebex.");
        }
    }
}
