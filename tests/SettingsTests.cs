/*
 * Tests AppSettings validation and its worker arguments, plus SettingsStore's save and load. They
 * write to and delete the same settings.json in SystemProxy.DataDirectory that the app uses.
 */
using System.IO;

namespace Fendebex.Tests;

public class SettingsTests
{
    /// <summary>
    /// Port 8080 lies inside 1 to 65535, so this passes validation for either protocol.
    /// </summary>
    private static readonly LocalProxy Valid = new(8080, "", "");

    private static AppSettings Local(LocalProxyMode mode, LocalProxy? http, LocalProxy? socks5)
        => new(ProxyMode.Local, TransportMode.Bebebe, "key", http, mode, socks5);

    [Fact]
    public void ValidateLocalProxyChecksTheProtocolsTheModeUses()
    {
        Assert.Null(Local(LocalProxyMode.Http, Valid, null).ValidateLocalProxy());
        // The HTTP port 0 is out of range but ignored, because Socks5 mode checks only the SOCKS5
        // entry. 65535 is the highest accepted port.
        Assert.Null(Local(LocalProxyMode.Socks5, new(0, "", ""), new(65535, "u", "p")).ValidateLocalProxy());
        // In Both mode a missing SOCKS5 configuration fails, and the message names SOCKS5.
        Assert.Contains("SOCKS5", Local(LocalProxyMode.Both, Valid, null).ValidateLocalProxy());
        Assert.Contains("HTTP", Local(LocalProxyMode.Http, new(0, "", ""), Valid).ValidateLocalProxy());
        // 65536 is one past the upper bound.
        Assert.Contains("SOCKS5", Local(LocalProxyMode.Both, Valid, new(65536, "", "")).ValidateLocalProxy());
    }

    [Fact]
    public void WorkerArgumentsAndAddressesFollowTheSettings()
    {
        AppSettings settings = Local(LocalProxyMode.Http, Valid, null);
        Assert.Equal("-proxy=http", settings.WorkerProxyArgument);
        Assert.Equal("-proxy=socks5", (settings with { LocalMode = LocalProxyMode.Socks5 }).WorkerProxyArgument);
        Assert.Equal("-proxy=both", (settings with { LocalMode = LocalProxyMode.Both }).WorkerProxyArgument);
        Assert.Equal("-proxy=system", (settings with { Proxy = ProxyMode.System }).WorkerProxyArgument);
        Assert.Equal("arara", (settings with { Transport = TransportMode.Arara }).WorkerTransport);
        Assert.Equal("127.0.0.1:8080", settings.ProxyAddress(LocalProxyProtocol.Http));
        // A protocol with no configuration has no address.
        Assert.Null(settings.ProxyAddress(LocalProxyProtocol.Socks5));
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        // The Cyrillic password checks that non-ASCII text survives the JSON round trip.
        AppSettings settings = Local(LocalProxyMode.Both, Valid, new(1080, "user", "секрет"));
        SettingsStore.Save(settings);
        // Record equality compares every member, including the nested LocalProxy records.
        Assert.Equal(settings, SettingsStore.Load());
    }

    [Fact]
    public void MissingFileGivesDefaultsAndMalformedFileFails()
    {
        string path = Path.Combine(SystemProxy.DataDirectory, "settings.json");
        File.Delete(path);
        Assert.Equal(ProxyMode.System, SettingsStore.Load().Proxy);
        // Truncated JSON must throw AppError rather than fall back to the defaults.
        File.WriteAllText(path, "{\"proxy\":");
        Assert.Throws<AppError>(SettingsStore.Load);
        File.Delete(path);
    }
}
