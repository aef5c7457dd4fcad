namespace Fendebex;

internal enum ConnectionPhase { Loading, Off, Connecting, On, Disconnecting, Recovery }
/// <summary>
/// Both sends HTTP and SOCKS5 settings to the helper together.
/// </summary>
internal enum LocalProxyMode { Http, Socks5, Both }
internal enum LocalProxyProtocol { Http, Socks5 }
internal enum ProxyMode { System, Local }
internal enum TransportMode { Bebebe, Arara }

/// <summary>
/// An error whose Message is shown to the user as it is.
/// </summary>
internal sealed class AppError(string message) : Exception(message);

internal static class Support
{
    /// <summary>
    /// Shown when diagnostics could not be collected or sent.
    /// </summary>
    public static string Diagnostic() => "Не удалось отправить диагностику. Проверь подключение к интернету и попробуй ещё раз.";
}
