/*
 * Tests which PAC URLs SystemProxy accepts, how a snapshot decides what to restore, and that Watch
 * refuses a line that is not a PAC URL. It also tests that starting a missing program raises
 * AppError and that the window theme is compiled into the assembly.
 */
using System.Collections;
using System.IO;
using System.Resources;

namespace Fendebex.Tests;

public class SystemProxyTests
{
    [Theory]
    [InlineData("http://127.0.0.1:5000/proxy.pac", true)]
    [InlineData("https://127.0.0.1:5000/proxy.pac", false)]
    [InlineData("http://localhost:5000/proxy.pac", false)]
    [InlineData("http://user@127.0.0.1:5000/proxy.pac", false)]
    [InlineData("http://127.0.0.1:5000/proxy.pac?x=1", false)]
    [InlineData("http://127.0.0.1:5000/proxy.js", false)]
    [InlineData(null, false)]
    public void OnlyLoopbackPacScriptsAreAccepted(string? url, bool accepted)
        => Assert.Equal(accepted, SystemProxy.IsPacUrl(url));

    [Fact]
    public void RestoreRevertsOnlyWhatIsStillAsApplied()
    {
        var snapshot = new SystemProxy.Snapshot(new(0b0011, "http://corp/proxy.pac"), new(0b0101, "http://127.0.0.1:1/a.pac"));
        // The current flags differ from the applied ones, but the URL is the same, and the saved
        // original is returned.
        Assert.Equal(new ProxyConfiguration(0b0011, "http://corp/proxy.pac"),
            snapshot.RestoreFrom(new(0b0111, "http://127.0.0.1:1/a.pac")));
        // Once the URL no longer matches the applied one, RestoreFrom returns null.
        Assert.Null(snapshot.RestoreFrom(new(0b0101, "http://other/proxy.pac")));
    }

    [Fact]
    public void WatchRefusesALineThatIsNotAPacUrl()
    {
        var output = new StringWriter();
        // A non-loopback URL gives exit code 1 and no output at all.
        Assert.Equal(1, SystemProxy.Watch(new StringReader("http://example.com/proxy.pac\n"), output));
        Assert.Empty(output.ToString());
    }

    [Fact]
    public void StartingAMissingProgramIsAnAppError()
        => Assert.Throws<AppError>(() => ChildProcess.Start(Path.Combine(AppContext.BaseDirectory, "missing.exe")));

    [Fact]
    public void WindowThemeIsBuiltIntoTheAssembly()
    {
        using Stream stream = typeof(AppSettings).Assembly.GetManifestResourceStream("fendebex.g.resources")!;
        using var resources = new ResourceReader(stream);
        // The theme is looked up as compiled BAML in the assembly's resources.
        Assert.Contains(resources.Cast<DictionaryEntry>(), entry => (string)entry.Key == "windowtheme.baml");
    }
}
