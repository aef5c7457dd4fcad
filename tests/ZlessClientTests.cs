/*
 * Runs ZlessWorker and DesktopServices against the zless-client.exe in the test output folder.
 * That program refuses every key, offers an update only from an update.json beside it, and stores
 * sent reports in a reports folder there.
 */
using System.IO;

namespace Fendebex.Tests;

/// <summary>
/// Runs through the stand-in zless-client.exe that the build puts beside the tests.
/// </summary>
public class ZlessClientTests
{
    /// <summary>
    /// The AppError message expected when the worker answers with subscription_invalid.
    /// </summary>
    private const string Refused = "Проверь срок доступа или продли ключ";

    [Fact]
    public async Task KeyCheckRefusesTheKey()
    {
        var error = await Assert.ThrowsAsync<AppError>(() => ZlessWorker.ValidateKeyAsync("https://example.invalid/key"));
        Assert.Equal(Refused, error.Message);
    }

    [Fact]
    public async Task LocalProxyConnectionEndsAtTheRefusal()
    {
        // Both mode sends both proxy entries. The worker reads the key line and the proxy line
        // before it answers.
        var settings = new AppSettings(ProxyMode.Local, TransportMode.Bebebe, "key", new(18080, "", ""), LocalProxyMode.Both, new(11080, "user", "password"));
        await using ZlessWorker worker = ZlessWorker.Start(settings);
        var error = await Assert.ThrowsAsync<AppError>(() => worker.GetEndpointAsync(settings));
        Assert.Equal(Refused, error.Message);
    }

    [Fact]
    public async Task UpdateCheckFindsANewerVersionInUpdateJson()
    {
        string offer = Path.Combine(AppContext.BaseDirectory, "update.json");
        try
        {
            // With no update.json present, no update is offered.
            Assert.Null(await DesktopServices.CheckAsync(CancellationToken.None));
            // 99.0.0 is above the installed version, so the check returns it.
            File.WriteAllText(offer, """{"version":"99.0.0","url":"https://example.invalid/fendebex"}""");
            Assert.Equal("99.0.0", (await DesktopServices.CheckAsync(CancellationToken.None))?.Version);
        }
        finally
        {
            // The offer is deleted in finally, so a failed assertion does not leave it behind for
            // other tests.
            File.Delete(offer);
        }
    }

    [Fact]
    public async Task SendStoresTheReportAndAnEmptyOneFails()
    {
        const string report = """{"version":"1.0.0","events":["desktop_connection (connected)"]}""";
        DesktopServices.Receipt receipt = await DesktopServices.SendAsync(report);
        // The file is named after the receipt id, the first eight hex digits of the report text's
        // SHA-256 hash.
        Assert.Equal(report, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "reports", receipt.Id + ".json")));
        // Empty input makes the worker exit with code 1, which surfaces as AppError.
        await Assert.ThrowsAsync<AppError>(() => DesktopServices.SendAsync(""));
    }
}
