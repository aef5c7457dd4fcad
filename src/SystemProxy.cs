/*
 * Points the user's Windows proxy at a loopback PAC script while keeping a way back. Watch takes
 * proxy.lock, journals the original and applied settings, applies the script and then waits on its
 * input before restoring. RestoreLocked reverts from that journal and deletes it. RecoverAsync
 * runs the same restore at startup, so changes left by a killed worker are undone.
 */
using System.IO;
using System.Text.Json;

namespace Fendebex;

static class SystemProxy
{
    public static readonly string DataDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fendebex");
    static readonly string JournalPath = Path.Combine(DataDirectory, "proxy-backup.json");

    public static bool IsPacUrl(string? value)
    {
        // Only loopback scripts are valid.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var url))
            return false;
        return url.Scheme == Uri.UriSchemeHttp
            && url.Host == "127.0.0.1"
            && url.Port > 0
            && url.UserInfo.Length == 0
            && url.Query.Length == 0
            && url.Fragment.Length == 0
            && url.AbsolutePath.EndsWith(".pac", StringComparison.Ordinal);
    }

    public static int Watch(TextReader input, TextWriter output)
    {
        var ready = false;
        try {
            // The first input line is the script URL. A missing or invalid line exits with 1 and
            // writes nothing.
            var url = input.ReadLine();
            if (url is null || !IsPacUrl(url))
                return 1;
            using var lease = Lock();
            // Undoing any leftover journal first ensures the original read below is the user's own
            // setting.
            RestoreLocked();
            if (WinInetProxy.UsesMachineProxy())
                throw new AppError("Политика Windows задаёт прокси для всего компьютера. Выбери локальный HTTP-прокси.");
            var original = WinInetProxy.Read();
            var target = new ProxyConfiguration(original.Flags & ~(2u | 8u) | WinInetProxy.PacFlags, url);
            // Journaling before the write means that if this process dies mid-change, RecoverAsync
            // still finds what to undo.
            SaveJournal(new Snapshot(original, target));
            try {
                WinInetProxy.Write(target);
                WinInetProxy.NotifySettingsChanged();
                if (!Matches(WinInetProxy.Read(), target))
                    throw new AppError("Windows не применила URL сценария прокси. Проверь настройки прокси Windows.");
                output.WriteLine("ready");
                ready = true;
                // Blocks until the parent writes a character or closes the pipe. The finally block
                // restores even when verification threw.
                input.Read();
            } finally {
                RestoreLocked();
            }
            return 0;
        } catch (Exception exception)
            when (exception is AppError or IOException or UnauthorizedAccessException or JsonException) {
            // Once ready is sent, a failing restore changes only the exit code.
            if (!ready) {
                try {
                    output.WriteLine(exception is AppError
                        ? exception.Message : "Не удалось настроить системный прокси Windows.");
                } catch (IOException) {
                }
            }
            return 1;
        }
    }

    // Startup recovery: journal existence IS the dirty flag.
    public static Task RecoverAsync() => Task.Run(async () => {
        FileStream? lease = null;
        // A killed helper process may hold the lock briefly before abandonment.
        for (var attempt = 0; lease is null; attempt++) {
            try {
                lease = Lock();
            } catch (IOException exception)
                when ((exception.HResult & 0xffff) == 32 && attempt < 19) {
                await Task.Delay(125);
            }
        }
        using (lease)
            RestoreLocked();
    });

    static FileStream Lock()
    {
        Directory.CreateDirectory(DataDirectory);
        return new FileStream(Path.Combine(DataDirectory, "proxy.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Only the URL and the proxy-type bits must agree; other flag bits may differ.
    /// </summary>
    static bool Matches(ProxyConfiguration actual, ProxyConfiguration expected)
        => actual.Url == expected.Url
           && (actual.Flags & WinInetProxy.ProxyTypes) == (expected.Flags & WinInetProxy.ProxyTypes);

    static void SaveJournal(Snapshot snapshot)
    {
        // Write to a temporary file, flush it to disk, then replace, so a crash leaves either the
        // old journal or a complete new one.
        var temporary = JournalPath + ".tmp";
        using (var output = new FileStream(temporary, FileMode.Create,
            FileAccess.Write, FileShare.None)) {
            JsonSerializer.Serialize(output, snapshot);
            output.Flush(true);
        }
        File.Move(temporary, JournalPath, true);
    }

    static void RestoreLocked()
    {
        FileStream input;
        try {
            input = File.OpenRead(JournalPath);
        } catch (FileNotFoundException) {
            return;
        }
        using (input) {
            var snapshot = JsonSerializer.Deserialize<Snapshot>(input);
            // A bad journal throws and stays on disk, so the next recovery retries it.
            if (snapshot?.Original?.Url is null || !IsPacUrl(snapshot.Applied?.Url))
                throw new AppError("Не удалось прочитать резервную копию настроек прокси Windows.");
            if (WinInetProxy.UsesMachineProxy())
                throw new AppError("Политика Windows блокирует восстановление прокси пользователя.");
            var restored = snapshot.RestoreFrom(WinInetProxy.Read());
            // Null means the user replaced the URL, so nothing is written, yet the journal is
            // still deleted.
            if (restored is not null) {
                WinInetProxy.Write(restored);
                if (!Matches(WinInetProxy.Read(), restored))
                    throw new AppError("Windows не применила прежние настройки прокси.");
            }
            WinInetProxy.NotifySettingsChanged();
        }
        // Deleting last makes the journal's existence mean the restore is unfinished.
        File.Delete(JournalPath);
    }

    internal sealed record Snapshot(ProxyConfiguration Original, ProxyConfiguration Applied)
    {
        public ProxyConfiguration? RestoreFrom(ProxyConfiguration current)
        {
            if (current.Url != Applied.Url)
                return null;
            // These are the proxy-type bits still equal to the applied state; they revert to the
            // original, while bits the user flipped keep their current value. For example, a type
            // bit that was applied and later cleared stays cleared.
            var unchangedFlagBits = ~(current.Flags ^ Applied.Flags) & WinInetProxy.ProxyTypes;
            return new ProxyConfiguration(
                current.Flags & ~unchangedFlagBits | Original.Flags & unchangedFlagBits,
                Original.Url);
        }
    }
}
