/*
 * Tests how VpnChecks runs: Begin, one Record per host, and a Done record that ends the run. Also
 * tested are reading results back through a new instance, Cancel falling back to the last finished
 * run, and how SiteResult formats status and duration.
 */
namespace Fendebex.Tests;

public class VpnChecksTests
{
    [Fact]
    public void FinishedRunFillsSilentHostsAndIsReadBack()
    {
        var checks = new VpnChecks();
        checks.Begin();
        checks.Record(new("vk.ru", "answered", 120));
        checks.Record(new("example.com", "answered", 5));
        // The record marked Done ends the run; its host and kind are not used.
        checks.Record(new(null!, "", 0, Done: true));
        Assert.False(checks.Running);

        // A fresh instance sees the finished run, so results outlive the object that recorded
        // them.
        var reread = new VpnChecks();
        Assert.Equal("answered", reread.Result("vk.ru")?.Kind);
        // A host in the list with no record is filled in as an error.
        Assert.Equal("error", reread.Result("youtube.com")?.Kind);
        // A host outside VpnChecks.Hosts is not kept.
        Assert.Null(reread.Result("example.com"));
        Assert.Equal(1, reread.Answered);
        Assert.NotNull(reread.Date);
    }

    [Fact]
    public void CancelFallsBackToTheLastFinishedRun()
    {
        var checks = new VpnChecks();
        checks.Begin();
        foreach (string host in VpnChecks.Hosts)
        {
            checks.Record(new(host, "answered", 200));
        }
        checks.Record(new(null!, "", 0, Done: true));
        // Every host answered in 200 ms, so all count as fast.
        Assert.True(checks.AllFast);

        checks.Begin();
        checks.Record(new("vk.ru", "timeout", 0));
        checks.Cancel();
        // A record after Cancel is ignored, and the previous run's results stay.
        checks.Record(new("youtube.com", "error", 0));
        Assert.False(checks.Running);
        Assert.Equal("answered", checks.Result("vk.ru")?.Kind);
        Assert.Equal("answered", checks.Result("youtube.com")?.Kind);
        Assert.True(checks.AllFast);
    }

    [Theory]
    [InlineData("answered", 1000, "Ответил", "1000 мс")]
    [InlineData("answered", 3500, "Медленно", "3.5 сек.")]
    [InlineData("timeout", 0, "Нет ответа", "—")]
    [InlineData("error", 0, "Ошибка связи", "—")]
    public void SiteResultShowsStatusAndDuration(string kind, int ms, string status, string duration)
    {
        var result = new SiteResult("vk.ru", kind, ms);
        Assert.Equal(status, result.Status);
        Assert.Equal(duration, result.Duration);
    }
}
