/*
 * Tracks reachability checks of five fixed sites and keeps the last finished run on disk. Begin
 * clears live results. Record stores results during a run; a result marked done fills absent sites
 * with errors, saves a snapshot and ends the run. Cancel falls back to the saved results.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Fendebex;

internal sealed record SiteResult(
    string Host,
    string Kind,
    int Ms,
    [property: System.Text.Json.Serialization.JsonPropertyName("check_done")]
    bool Done = false)
{
    public bool Answered => Kind == "answered";
    /// <summary>
    /// Slow means answered after more than 3000 ms.
    /// </summary>
    public bool Slow => Answered && Ms > 3000;
    public string Status => Kind switch {
        "answered" => Slow ? "Медленно" : "Ответил",
        "timeout" => "Нет ответа",
        _ => "Ошибка связи",
    };
    /// <summary>
    /// Over one second shows one decimal: 1500 gives "1.5 сек.", while exactly 1000 stays "1000
    /// мс".
    /// </summary>
    public string Duration => Answered
        ? Ms > 1000
            ? (Ms / 1000d).ToString("0.0", CultureInfo.InvariantCulture) + " сек."
            : $"{Ms} мс"
        : "—";
}

sealed class VpnChecks
{
    internal static readonly string[] Hosts = [
        "instagram.com", "youtube.com", "facebook.com", "telegram.org", "vk.ru"];
    static readonly string CheckPath = Path.Combine(SystemProxy.DataDirectory, "vpn-check.json");
    Snapshot? latest;
    // A restarted check shows only the newest attempt for each host.
    Dictionary<string, SiteResult> results = [];

    sealed record Snapshot(DateTimeOffset Date, Dictionary<string, SiteResult> Results);

    public VpnChecks()
    {
        // A missing or unreadable file leaves no snapshot and empty results.
        try {
            latest = JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(CheckPath));
            // A copy, so Begin's Clear leaves the snapshot intact.
            if (latest is not null)
                results = new(latest.Results);
        } catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or JsonException) {
        }
    }

    public bool Running { get; private set; }
    public string? Date => latest?.Date.ToLocalTime().ToString(
        "dd.MM.yyyy, HH:mm", CultureInfo.GetCultureInfo("ru-RU"));
    public int Answered => results.Values.Count(item => item.Answered);
    public bool AllFast => Answered == Hosts.Length && !results.Values.Any(item => item.Slow);
    public SiteResult? Result(string host) => results.GetValueOrDefault(host);

    public void Begin()
    {
        Running = true;
        results.Clear();
    }

    public void Record(SiteResult result)
    {
        if (!Running)
            return;
        // Unknown hosts are ignored; a repeated host overwrites its earlier result.
        if (result.Host is { } host && Hosts.Contains(host, StringComparer.Ordinal))
            results[host] = result;
        if (!result.Done)
            return;
        // Hosts that never reported count as errors with 0 ms.
        foreach (var name in Hosts)
            results.TryAdd(name, new(name, "error", 0));
        latest = new(DateTimeOffset.Now, new(results));
        Running = false;
        // Save failures are ignored; the snapshot still holds in memory.
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(CheckPath)!);
            File.WriteAllText(CheckPath + ".tmp", JsonSerializer.Serialize(latest));
            File.Move(CheckPath + ".tmp", CheckPath, true);
        } catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException) {
        }
    }

    public void Cancel()
    {
        if (!Running)
            return;
        results = latest is null ? [] : new(latest.Results);
        Running = false;
    }

}
