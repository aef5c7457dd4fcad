/*
 * Drives the desktop app's connection state. Every public operation goes through RunAsync, which
 * serializes work with a one-slot semaphore, sets Busy and Error and raises Changed. ConnectAsync
 * starts a ZlessWorker and, when it reports a system proxy endpoint, a "--watch-proxy" child of
 * this executable. Worker events are posted back to the dispatcher. DisconnectAsync stops the
 * watcher, restores the Windows proxy when needed and stops the worker. A failed restore leaves
 * Phase in Recovery, which blocks settings edits and makes the toggle retry the restore. A
 * settings change made while connected disconnects, saves and reconnects.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;

namespace Fendebex;

sealed class DesktopController
{
    /// <summary>
    /// Captures the constructing thread's dispatcher; worker events are posted to it before they
    /// touch state.
    /// </summary>
    readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// One slot, so only one operation runs at a time; exit observers also queue here.
    /// </summary>
    readonly SemaphoreSlim operations = new(1, 1);
    ZlessWorker? worker;
    ChildProcess? proxyWatcher;
    /// <summary>
    /// Set while the worker reports reconnecting or unreachable, so the next "connected" runs a
    /// fresh site check instead of a plain refresh.
    /// </summary>
    bool recoveringConnection;
    /// <summary>
    /// Diagnostics of the last disposed worker, kept so DiagnosticsEvents still has data after
    /// disconnect.
    /// </summary>
    string[] lastDiagnostics = [];

    public AppSettings Settings { get; private set; } = new(ProxyMode.System, TransportMode.Bebebe, null, null, LocalProxyMode.Http, null);
    public VpnChecks Check { get; } = new();
    public string? KeyName { get; private set; }
    public event Action? Changed;
    public ConnectionPhase Phase { get; private set; }
    public bool Busy { get; private set; }
    public string? Error { get; private set; }
    public bool CanEdit => !Busy && Phase is ConnectionPhase.Off or ConnectionPhase.On;
    /// <summary>
    /// Phase On alone is not enough; the worker must also report connected or dormant.
    /// </summary>
    public bool Connected => Phase == ConnectionPhase.On && worker?.State is "connected" or "dormant";
    public string Status => Phase switch
    {
        ConnectionPhase.Loading => "Подготовка",
        ConnectionPhase.Connecting => "Подключаемся…",
        ConnectionPhase.On => ZlessWorker.ConnectionMessage(worker?.State ?? "") ?? "Прокси подключён",
        ConnectionPhase.Disconnecting => "Отключаемся…",
        ConnectionPhase.Recovery => "Восстановление настроек",
        _ => "Прокси выключен"
    };
    public string ActionLabel => Phase switch
    {
        ConnectionPhase.On => "Отключить",
        ConnectionPhase.Recovery => "Восстановить настройки",
        ConnectionPhase.Loading or ConnectionPhase.Connecting or ConnectionPhase.Disconnecting => Status,
        _ => "Подключить"
    };

    public Task InitializeAsync()
        => RunAsync(async () =>
        {
            // A load failure is held rather than thrown, so the proxy restore below still runs.
            AppError? settingsError = null;
            try
            {
                Settings = SettingsStore.Load();
            }
            catch (AppError error)
            {
                settingsError = error;
            }
            try
            {
                await RestoreProxyAsync();
                // Reached only if the restore succeeded; on failure RestoreProxyAsync has already
                // set Recovery.
                Phase = ConnectionPhase.Off;
            }
            catch (AppError error) when (settingsError is not null)
            {
                // Both failures are shown, so a failed restore does not hide the settings error.
                throw new AppError(settingsError.Message + " " + error.Message);
            }
            finally
            {
                // In finally so the key name reflects whatever settings are current, even when the
                // restore throws.
                RefreshKeyName();
            }
            if (settingsError is not null)
            {
                // Thrown last so RunAsync reports it after the restore has had its chance.
                throw settingsError;
            }
        });

    public Task ToggleAsync()
        => RunAsync(() => Phase is ConnectionPhase.On or ConnectionPhase.Recovery
            ? DisconnectAsync()
            : ConnectAsync());

    public Task SelectProxyAsync(ProxyMode mode)
        => RunAsync(() => SaveSettingsAsync(Settings with { Proxy = mode }));

    public Task SelectTransportAsync(TransportMode mode)
        => RunAsync(() => SaveSettingsAsync(Settings with { Transport = mode }));

    public async Task<bool> SaveKeyAsync(string input)
    {
        // Trimmed before comparing, so the same key pasted with surrounding spaces is a no-op.
        string key = input.Trim();
        await RunAsync(async () =>
        {
            if (key == Settings.Key)
            {
                return;
            }

            await ZlessWorker.ValidateKeyAsync(key);
            await SaveSettingsAsync(Settings with { Key = key });
        });
        // RunAsync stores failures in Error instead of throwing, so this comparison reports
        // whether the key was actually saved.
        return key == Settings.Key;
    }

    public async Task<bool> SaveLocalAsync(LocalProxyMode mode, LocalProxy? http, LocalProxy? socks5)
    {
        await RunAsync(async () =>
        {
            // A null http or socks5 keeps the stored value, so a caller can change only the mode.
            AppSettings next = Settings with
            {
                LocalMode = mode,
                Local = http ?? Settings.Local,
                Socks5 = socks5 ?? Settings.Socks5
            };
            if (next.ValidateLocalProxy() is { } error)
            {
                throw new AppError(error);
            }
            await SaveSettingsAsync(next);
        });
        // True only when every requested value is now stored; a failed validation or save leaves
        // the old settings.
        return mode == Settings.LocalMode
            && (http is null || http == Settings.Local)
            && (socks5 is null || socks5 == Settings.Socks5);
    }

    public Task<bool> ExitAsync(bool restoreProxy = true)
        => RunAsync(async () =>
        {
            if (Phase != ConnectionPhase.Off)
            {
                await DisconnectAsync(restoreProxy);
            }
        });

    async Task SaveSettingsAsync(AppSettings next)
    {
        // Identical settings skip both the disconnect and the save.
        if (Settings == next)
        {
            return;
        }
        if (Phase == ConnectionPhase.Recovery)
        {
            throw new AppError("Сначала восстанови настройки прокси Windows.");
        }

        // Captured before DisconnectAsync changes Phase.
        bool reconnect = Phase == ConnectionPhase.On;
        if (reconnect)
        {
            await DisconnectAsync();
        }

        try
        {
            SettingsStore.Save(next);
        }
        catch (AppError)
        {
            // The save failed, so the previous settings still apply; reconnecting with them keeps
            // the user connected.
            if (reconnect)
            {
                await ConnectAsync();
            }
            throw;
        }

        // Compared before Settings is replaced, otherwise the change would never be seen.
        bool keyChanged = Settings.Key != next.Key;
        Settings = next;
        if (keyChanged)
        {
            RefreshKeyName();
        }

        if (reconnect)
        {
            await ConnectAsync();
        }
    }

    void RefreshKeyName()
    {
        // Cleared first so a name cached for a previous key is never shown.
        KeyName = null;
        string? key = Settings.Key;
        if (key is null)
        {
            return;
        }

        // The cache stores a SHA-256 fingerprint of the key instead of the key, and a cached name
        // is used only when fingerprints match.
        string fingerprint = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        DesktopServices.KeyNameCache? cached = DesktopServices.LoadKeyName();
        if (cached is not null && cached.Fingerprint == fingerprint)
        {
            KeyName = cached.Name;
        }
        // Not awaited; the name is fetched even on a cache hit so a renamed key is picked up.
        _ = ResolveKeyNameAsync(key, fingerprint);
    }

    async Task ResolveKeyNameAsync(string key, string fingerprint)
    {
        try
        {
            string? name = await DesktopServices.KeyNameAsync(key);
            // The key may have changed during the await; a result for an old key or a blank name
            // is dropped.
            if (key != Settings.Key || string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            KeyName = name;
            DesktopServices.SaveKeyName(new DesktopServices.KeyNameCache(fingerprint, name));
            // Raised here because this runs outside RunAsync, which would otherwise raise it.
            Changed?.Invoke();
        }
        catch (Exception error) when (error is AppError or IOException or JsonException or OperationCanceledException or System.ComponentModel.Win32Exception)
        {
        }
    }

    public void CheckVPN()
    {
        if (Phase != ConnectionPhase.On || worker is null || Check.Running)
        {
            // Still raised, so a caller that relies on it (a connection back from reconnecting)
            // refreshes the status even when no check starts.
            Changed?.Invoke();
            return;
        }
        Check.Begin();
        try
        {
            worker.CheckSites();
        }
        catch (IOException)
        {
            // If the worker pipe fails, the check just started is cancelled so it does not stay
            // running.
            Check.Cancel();
        }
        Changed?.Invoke();
    }

    async Task ConnectAsync()
    {
        if (Settings.Key is null)
        {
            throw new AppError("Вставь ссылку с ключом из бота.");
        }
        if (Settings.Proxy == ProxyMode.Local && Settings.ValidateLocalProxy() is { } proxyError)
        {
            throw new AppError(proxyError);
        }

        Phase = ConnectionPhase.Connecting;
        Changed?.Invoke();
        try
        {
            ZlessWorker connection = ZlessWorker.Start(Settings);
            worker = connection;
            // Null means no system proxy is needed, so no watcher is started.
            string? systemProxy = await connection.GetEndpointAsync(Settings);
            if (systemProxy is not null)
            {
                await EnableProxyAsync(systemProxy);
            }
            // Re-checked after the awaits: either process may have died during startup. With no
            // watcher, the null-conditional yields null, not false.
            if (!connection.IsRunning || proxyWatcher?.IsRunning == false)
            {
                throw new AppError("Соединение прервалось во время подключения.");
            }

            // Set before the handlers are attached, so their guards accept events from now on.
            Phase = ConnectionPhase.On;
            connection.ConnectionChanged += () => dispatcher.BeginInvoke(() =>
            {
                // Drops events from a replaced worker or arriving after the phase left On.
                if (worker != connection || Phase != ConnectionPhase.On)
                {
                    return;
                }
                if (connection.State is "reconnecting" or "unreachable")
                {
                    recoveringConnection = true;
                }
                // For example, reconnecting then connected runs CheckVPN, which raises Changed
                // itself.
                if (connection.State == "connected" && recoveringConnection)
                {
                    recoveringConnection = false;
                    CheckVPN();
                }
                else
                {
                    Changed?.Invoke();
                }
            });
            connection.SiteChecked += result => dispatcher.BeginInvoke(() =>
            {
                if (worker != connection || Phase != ConnectionPhase.On)
                {
                    return;
                }
                Check.Record(result);
                Changed?.Invoke();
            });
            CheckVPN();
            // Not awaited; each observer disconnects with an error if its process exits while this
            // connection is still current.
            _ = ObserveExitAsync(connection, connection.Exit, "Соединение прервалось");
            ChildProcess? watcher = proxyWatcher;
            if (watcher is not null)
            {
                _ = ObserveExitAsync(connection, watcher.Exit, "Помощник системного прокси отключился");
            }
        }
        catch (Exception error) when (error is AppError or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // Tears down whatever started, then rethrows so the caller's RunAsync shows the error.
            await DisconnectAsync();
            throw;
        }
    }

    async Task EnableProxyAsync(string url)
    {
        // Handshake with the watcher: write the URL line, then expect "ready" back within eight
        // seconds.
        ChildProcess watcher = ChildProcess.Start(Environment.ProcessPath!, "--watch-proxy");
        // Stored before the handshake so DisconnectAsync disposes it if the handshake fails.
        proxyWatcher = watcher;
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(8));
        try
        {
            await watcher.Input.WriteLineAsync(url.AsMemory(), timeout.Token);
            await watcher.Input.FlushAsync(timeout.Token);
            string? response = await watcher.Output.ReadLineAsync(timeout.Token);
            if (response != "ready")
            {
                // Any other reply is shown as the error; null means the watcher closed its output.
                throw new AppError(response ?? "Не удалось запустить помощник системного прокси.");
            }
        }
        catch (Exception error) when (error is OperationCanceledException or IOException)
        {
            // Timeout or pipe failure becomes a generic error; the AppError above is not caught by
            // this filter.
            throw new AppError("Не удалось запустить помощник системного прокси.");
        }
    }

    async Task ObserveExitAsync(ZlessWorker connection, Task<int> exit, string message)
    {
        int code = await exit;
        // Cheap early filter. The same test runs again under the lock, because a user disconnect
        // may have replaced the worker while this waited.
        if (worker != connection || Phase != ConnectionPhase.On)
        {
            return;
        }
        await RunAsync(async () =>
        {
            await DisconnectAsync();
            // Thrown after disconnecting so RunAsync shows the message with the exit code.
            throw new AppError($"{message} ({code}).");
        }, () => worker == connection && Phase == ConnectionPhase.On);
    }

    async Task DisconnectAsync(bool restoreProxy = true)
    {
        // Restores only in system proxy mode or when recovering; ExitAsync can pass false to skip
        // it.
        bool restore = restoreProxy
            && (Settings.Proxy == ProxyMode.System || Phase == ConnectionPhase.Recovery);
        Phase = ConnectionPhase.Disconnecting;
        Check.Cancel();
        recoveringConnection = false;
        Changed?.Invoke();
        try
        {
            // The watcher is stopped before the Windows proxy is restored.
            ChildProcess? watcher = proxyWatcher;
            if (watcher is not null)
            {
                proxyWatcher = null;
                await watcher.DisposeAsync();
            }

            if (restore)
            {
                await RestoreProxyAsync();
                // Cleared on success. If any step throws while a restore is still pending, the
                // finally leaves Phase in Recovery.
                restore = false;
            }

            ZlessWorker? connection = worker;
            if (connection is not null)
            {
                worker = null;
                await connection.DisposeAsync();
                // Read after disposal and kept for DiagnosticsEvents.
                lastDiagnostics = connection.Diagnostics();
            }
        }
        finally
        {
            Phase = restore ? ConnectionPhase.Recovery : ConnectionPhase.Off;
        }
    }

    async Task RestoreProxyAsync()
    {
        try
        {
            await SystemProxy.RecoverAsync();
        }
        catch (Exception error) when (error is AppError or IOException or UnauthorizedAccessException or JsonException)
        {
            Phase = ConnectionPhase.Recovery;
            // Only AppError messages are appended; other exception texts are not shown.
            string details = error is AppError appError ? " " + appError.Message : "";
            throw new AppError("Не удалось восстановить настройки прокси." + details);
        }
    }

    async Task<bool> RunAsync(Func<Task> action, Func<bool>? isCurrent = null)
    {
        await operations.WaitAsync();
        // Checked after the lock is taken; a stale request returns false without touching Busy or
        // Error.
        if (isCurrent is not null && !isCurrent())
        {
            operations.Release();
            return false;
        }
        Busy = true;
        Error = null;
        Changed?.Invoke();
        try
        {
            await action();
            return true;
        }
        catch (Exception error) when (error is AppError or IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception)
        {
            // Exceptions outside this filter propagate to the caller.
            Error = error is AppError appError ? appError.Message : "Windows не смогла выполнить операцию fendebex.";
            return false;
        }
        finally
        {
            Busy = false;
            // Released before the final Changed, so a handler can start another operation.
            operations.Release();
            Changed?.Invoke();
        }
    }

    internal string[] DiagnosticsEvents => worker?.Diagnostics() ?? lastDiagnostics;

    internal string DiagnosticsConnectionState => Phase switch
    {
        ConnectionPhase.On => worker?.State ?? "connected",
        ConnectionPhase.Recovery => "restore",
        _ => Phase.ToString().ToLowerInvariant()
    };
}
