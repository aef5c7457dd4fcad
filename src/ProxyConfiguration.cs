/*
 * One WinInet proxy state: its flag bits and script URL.
 */
namespace Fendebex;

internal sealed record ProxyConfiguration(uint Flags, string Url);
