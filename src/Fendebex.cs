namespace Fendebex;

internal enum ConnectionPhase { Loading, Off, Connecting, On, Disconnecting, Recovery }
/// <summary>
/// Both sends HTTP and SOCKS5 settings to the helper together.
/// </summary>
internal enum LocalProxyMode { Http, Socks5, Both }
internal enum LocalProxyProtocol { Http, Socks5 }
internal enum ProxyMode { System, Local }
internal enum TransportMode { Bebebe, Arara }
