/*
 * Builds the main window and its tray icon around a DesktopController. Clicks and radio choices
 * call the controller, and the controller's Changed event runs Refresh, which rewrites every
 * label, check state and enabled flag from the controller's properties. The key and local-proxy
 * dialogs get a Save delegate that calls the controller and returns its Error when saving fails.
 * An hourly timer, plus one call at startup, runs the update check, which keeps its state through
 * DesktopServices and announces a new version in a tray balloon. Closing only hides the window;
 * the tray's «Выход» shuts the app down, and only after the controller agrees.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Fendebex;

/// <summary>
/// The app's window, built in code like the dialogs. Closing it only hides it: the app lives in
/// the tray until «Выход».
/// </summary>
internal sealed class MainWindow : Window, IDisposable
{
    private readonly DesktopController controller;
    /// <summary>
    /// Created visible in the constructor. Refresh keeps its tooltip in step with the status,
    /// ExitAsync hides it before shutdown, and Dispose releases it.
    /// </summary>
    private readonly System.Windows.Forms.NotifyIcon tray;
    /// <summary>
    /// Looks every hour whether the update check is due; DesktopServices.CheckInterval decides.
    /// </summary>
    private readonly DispatcherTimer updates = new() { Interval = TimeSpan.FromHours(1) };
    /// <summary>
    /// Refresh fills these three text blocks and is the only code that writes them.
    /// </summary>
    private readonly TextBlock status = new() { FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock key = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock error = ErrorText();
    /// <summary>
    /// The connect/disconnect button. Its label is controller.ActionLabel, and Refresh disables it
    /// while the controller is busy or in a transitional phase.
    /// </summary>
    private readonly Button action;
    private readonly Button editKey;
    private readonly Button editLocal;
    /// <summary>
    /// GroupName makes WPF uncheck the sibling button. Refresh still sets both IsChecked values
    /// from the saved settings, so what is shown follows the settings whenever it runs, not the
    /// click alone.
    /// </summary>
    private readonly RadioButton systemProxy = new() { Content = "Системный прокси", GroupName = "proxy" };
    private readonly RadioButton localProxy = new() { Content = "Локальный прокси", GroupName = "proxy", Margin = new Thickness(0, 4, 0, 0) };
    private readonly RadioButton bebebe = new() { Content = "Bebebe", GroupName = "transport" };
    private readonly RadioButton arara = new() { Content = "Arara", GroupName = "transport", Margin = new Thickness(0, 4, 0, 0) };
    /// <summary>
    /// Cleared and rebuilt on every Refresh, with one row per host in VpnChecks.Hosts.
    /// </summary>
    private readonly StackPanel sites = new();
    private readonly TextBlock summary = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly Button check;
    /// <summary>
    /// Only ExitAsync sets this, just before shutdown. Until then OnClosing turns every close into
    /// a hide.
    /// </summary>
    private bool exiting;
    /// <summary>
    /// Stops a timer tick from starting a second update check while an earlier one is still
    /// awaiting the network.
    /// </summary>
    private bool checkingUpdate;

    public MainWindow(DesktopController controller)
    {
        this.controller = controller;
        Title = "fendebex";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // The label starts empty; the Refresh call at the end of the constructor fills it from
        // controller.ActionLabel.
        action = MakeButton("", controller.ToggleAsync);
        action.Margin = new Thickness(0, 12, 0, 0);
        editKey = new Button { Content = "Ключ", Padding = new Thickness(10, 3, 10, 3) };
        editKey.Click += (_, _) => EditKey();
        editLocal = new Button { Content = "Настроить локальный прокси", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(0, 6, 0, 0) };
        editLocal.Click += (_, _) => EditLocalProxy();
        systemProxy.Click += async (_, _) => await controller.SelectProxyAsync(ProxyMode.System);
        localProxy.Click += async (_, _) => await controller.SelectProxyAsync(ProxyMode.Local);
        bebebe.Click += async (_, _) => await controller.SelectTransportAsync(TransportMode.Bebebe);
        arara.Click += async (_, _) => await controller.SelectTransportAsync(TransportMode.Arara);
        check = new Button { Content = "Проверить сайты", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(0, 6, 0, 0) };
        // CheckVPN is not awaited here. Its results are read back from controller.Check the next
        // time Refresh runs.
        check.Click += (_, _) => controller.CheckVPN();
        var details = new Button { Content = "Детали", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 3, 10, 3) };
        // Opened modally, with this window as its owner.
        details.Click += (_, _) => new DetailsWindow(this, controller).ShowDialog();

        var root = new StackPanel { Margin = new Thickness(18) };
        root.Children.Add(status);
        var keyRow = TwoColumns(key, editKey);
        keyRow.Margin = new Thickness(0, 8, 0, 0);
        root.Children.Add(keyRow);
        root.Children.Add(error);
        root.Children.Add(action);
        root.Children.Add(Section("Режим", systemProxy, localProxy, editLocal));
        root.Children.Add(Section("Транспорт", bebebe, arara));
        root.Children.Add(Section("Проверка сайтов", sites, summary, check));
        var footer = TwoColumns(new TextBlock(), details);
        footer.Margin = new Thickness(0, 16, 0, 0);
        root.Children.Add(footer);
        // With SizeToContent.Height the window grows with its content. MaxHeight caps it 40 units
        // below the work area, and past that the ScrollViewer shows a scroll bar.
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = SystemParameters.WorkArea.Height - 40 };

        tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "fendebex",
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(),
            Visible = true,
        };
        tray.ContextMenuStrip.Items.Add("Открыть", null, (_, _) => ShowFromTray());
        // Exit goes through ExitAsync, so the controller can refuse and keep the app running.
        tray.ContextMenuStrip.Items.Add("Выход", null, async (_, _) => await ExitAsync());
        tray.DoubleClick += (_, _) => ShowFromTray();

        // Refresh is also called once directly, so the window shows the controller's current state
        // before any change is raised.
        controller.Changed += Refresh;
        Refresh();
        updates.Tick += async (_, _) => await CheckForUpdateAsync();
        updates.Start();
        // The startup call is discarded rather than awaited. It passes the same due-time test as
        // the timer ticks, so it only reaches the network when the interval has run out since the
        // last saved attempt.
        _ = CheckForUpdateAsync();
    }

    /// <summary>
    /// The colour is a local value, which a themed dialog clears for its own style.
    /// </summary>
    internal static TextBlock ErrorText() => new()
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brushes.Firebrick,
        Margin = new Thickness(0, 8, 0, 0),
        Visibility = Visibility.Collapsed,
    };

    /// <summary>
    /// Internal so the dialogs can use it too. The click handler awaits the given action.
    /// </summary>
    internal static Button MakeButton(string label, Func<Task> action)
    {
        var button = new Button { Content = label, Padding = new Thickness(14, 6, 14, 6), MinWidth = 75 };
        button.Click += async (_, _) => await action();
        return button;
    }

    /// <summary>
    /// The left column is star-sized and takes the remaining width, and the right column sizes to
    /// its content. A long key name therefore wraps on the left while the button keeps its width.
    /// Callers often override the default top margin of 12.
    /// </summary>
    internal static Grid TwoColumns(UIElement left, UIElement right)
    {
        var grid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Puts a caption above its editor, with 10 units below the pair. EditLocalProxy sets the
    /// margin to zero for its single protocol field.
    /// </summary>
    internal static FrameworkElement Field(string label, Control editor)
    {
        var field = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        field.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 4) });
        field.Children.Add(editor);
        return field;
    }

    private static StackPanel Section(string title, params UIElement[] children)
    {
        var section = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        section.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        foreach (UIElement child in children)
        {
            section.Children.Add(child);
        }
        return section;
    }

    /// <summary>
    /// Runs on every controller Changed event and reads everything from the controller, so the
    /// window never holds state of its own.
    /// </summary>
    private void Refresh()
    {
        status.Text = controller.Status;
        // A name from the controller wins. Without one, the label only says whether a key is
        // saved.
        key.Text = controller.KeyName is { } name ? "Ключ: " + name
            : controller.Settings.Key is null ? "Ключ не добавлен" : "Ключ добавлен";
        error.Text = controller.Error ?? "";
        error.Visibility = controller.Error is null ? Visibility.Collapsed : Visibility.Visible;
        action.Content = controller.ActionLabel;
        // The button is disabled while the controller is busy and during Loading, Connecting and
        // Disconnecting. In any other phase it follows Busy alone.
        action.IsEnabled = !controller.Busy
            && controller.Phase is not (ConnectionPhase.Loading or ConnectionPhase.Connecting or ConnectionPhase.Disconnecting);
        systemProxy.IsChecked = controller.Settings.Proxy == ProxyMode.System;
        localProxy.IsChecked = controller.Settings.Proxy == ProxyMode.Local;
        bebebe.IsChecked = controller.Settings.Transport == TransportMode.Bebebe;
        arara.IsChecked = controller.Settings.Transport == TransportMode.Arara;
        // A chained assignment that sets all six editors' enabled flag to CanEdit.
        editKey.IsEnabled = editLocal.IsEnabled = systemProxy.IsEnabled = localProxy.IsEnabled
            = bebebe.IsEnabled = arara.IsEnabled = controller.CanEdit;

        VpnChecks results = controller.Check;
        sites.Children.Clear();
        foreach (string host in VpnChecks.Hosts)
        {
            SiteResult? result = results.Result(host);
            var row = TwoColumns(new TextBlock { Text = host },
                new TextBlock { Text = result is null ? "—" : $"{result.Status}, {result.Duration}" });
            row.Margin = new Thickness(0, 2, 0, 0);
            sites.Children.Add(row);
        }
        // The first matching case wins: a running check, then no check yet, then the date with the
        // answered count. With three hosts answering, it reads «ответили 3 из» followed by the
        // number of hosts.
        summary.Text = results.Running ? "Проверяем сайты…"
            : results.Date is not { } date ? "Проверки ещё не было."
            : $"Проверка {date}: ответили {results.Answered} из {VpnChecks.Hosts.Length}."
                + (results.AllFast ? " Все сайты отвечают быстро." : "");
        // Sites can only be checked while connected and while no check is running.
        check.IsEnabled = controller.Connected && !results.Running;
        tray.Text = "fendebex: " + controller.Status;
    }

    private void EditKey()
    {
        var dialog = new FormDialog(this, "Ключ", "Сохранить");
        var input = new TextBox { Text = controller.Settings.Key ?? "" };
        dialog.AddField("Ссылка с ключом из бота", input);
        // Returns null when SaveKeyAsync succeeds; otherwise it returns the controller's Error
        // text.
        dialog.Save = async () => await controller.SaveKeyAsync(input.Text) ? null : controller.Error;
        dialog.ShowDialog();
    }

    private void EditLocalProxy()
    {
        var dialog = new FormDialog(this, "Локальный прокси", "Сохранить", useWindowTheme: true);
        // The items follow LocalProxyMode's order, so the index is the mode.
        var choice = new ComboBox { ItemsSource = new[] { "HTTP", "SOCKS5", "HTTP и SOCKS5" }, SelectedIndex = (int)controller.Settings.LocalMode };
        // The style is looked up as a resource reference, so it resolves from the dialog's theme
        // rather than being fixed here.
        choice.SetResourceReference(StyleProperty, "DialogInput");
        var protocol = Field("Протокол", choice);
        protocol.Margin = new Thickness(0);
        // Each block is prefilled from the saved settings for its protocol, which may be null.
        var http = new LocalProxyFields(LocalProxyProtocol.Http, controller.Settings.Local);
        var socks5 = new LocalProxyFields(LocalProxyProtocol.Socks5, controller.Settings.Socks5);
        void ShowFields()
        {
            var mode = (LocalProxyMode)choice.SelectedIndex;
            // The first argument hides the block when the mode leaves this protocol out. The
            // second is true only in Both mode.
            http.ShowFor(mode != LocalProxyMode.Socks5, mode == LocalProxyMode.Both);
            socks5.ShowFor(mode != LocalProxyMode.Http, mode == LocalProxyMode.Both);
        }
        // The blocks are reshown on each change of the choice, as well as once right away.
        choice.SelectionChanged += (_, _) => ShowFields();
        ShowFields();
        dialog.AddSection(DialogTheme.Card(protocol));
        dialog.AddSection(http);
        dialog.AddSection(socks5);
        dialog.Save = async () =>
        {
            var mode = (LocalProxyMode)choice.SelectedIndex;
            // The protocol the mode leaves out is passed as null. In Socks5 mode, for example, the
            // HTTP argument is null.
            bool saved = await controller.SaveLocalAsync(mode,
                mode != LocalProxyMode.Socks5 ? http.Configuration : null,
                mode != LocalProxyMode.Http ? socks5.Configuration : null);
            return saved ? null : controller.Error;
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Show alone does not restore a minimized window, so the state is reset to normal before
    /// Activate brings the window to the front.
    /// </summary>
    private void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    private async Task ExitAsync()
    {
        if (!await controller.ExitAsync())
        {
            // The controller's error tells why; Refresh has put it in the window.
            ShowFromTray();
            return;
        }
        // Set before Shutdown so OnClosing no longer turns the close into a hide.
        exiting = true;
        tray.Visible = false;
        Application.Current.Shutdown();
    }

    /// <summary>
    /// LastAttempt is saved before the check, so a failing check waits for the next interval like
    /// a successful one. Each version is announced once.
    /// </summary>
    private async Task CheckForUpdateAsync()
    {
        DesktopServices.UpdateState state = DesktopServices.LoadUpdateState();
        // If the last attempt was half an hour ago and the interval is longer, the call returns at
        // once. The flag also drops a call made while another is still in progress.
        if (checkingUpdate || DateTimeOffset.Now - state.LastAttempt < DesktopServices.CheckInterval)
        {
            return;
        }
        checkingUpdate = true;
        try
        {
            state = state with { LastAttempt = DateTimeOffset.Now };
            DesktopServices.SaveUpdateState(state);
            DesktopServices.Update? update = await DesktopServices.CheckAsync(CancellationToken.None);
            // A version already announced is skipped, so the same update raises only one balloon.
            if (update is not null && update.Version != state.NotifiedVersion)
            {
                // The balloon is shown for 10000 ms, that is ten seconds.
                tray.ShowBalloonTip(10000, "fendebex", $"Доступна версия {update.Version}. Скачать её можно в окне «Детали».",
                    System.Windows.Forms.ToolTipIcon.Info);
                // Saved from the state that already holds the new LastAttempt, so that value is
                // kept.
                DesktopServices.SaveUpdateState(state with { NotifiedVersion = update.Version });
            }
        }
        catch (Exception failure) when (failure is AppError or IOException or JsonException or OperationCanceledException)
        {
            // An error only skips this round.
        }
        finally
        {
            // Cleared in finally, so the flag is reset even when an exception outside the caught
            // list escapes.
            checkingUpdate = false;
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The base call runs first so Closing handlers still fire. Cancel then keeps the window
        // alive while it is hidden.
        base.OnClosing(e);
        if (!exiting)
        {
            e.Cancel = true;
            Hide();
        }
    }

    public void Dispose()
    {
        // The timer is stopped first, so no tick runs after the tray icon is disposed.
        updates.Stop();
        tray.Dispose();
    }
}
