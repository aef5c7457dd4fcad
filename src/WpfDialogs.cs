/*
 * Builds WPF dialog pieces in code: a card of port, login and password editors for one local proxy
 * protocol, a details window, and helpers that apply the shared dialog theme. The details window
 * shows version info, looks up the public IP, checks for updates and sends diagnostics. Its three
 * async operations share one CancellationTokenSource that is cancelled when the window closes, and
 * each one checks it after awaiting so controls are not touched after close. While a diagnostics
 * send runs, a busy flag refuses any attempt to close the window.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using WpfBorder = System.Windows.Controls.Border;
using WpfGrid = System.Windows.Controls.Grid;

namespace Fendebex;

sealed class LocalProxyFields : WpfBorder
{
    /// <summary>
    /// Kept as a field because ShowFor toggles its visibility separately from the whole card.
    /// </summary>
    readonly TextBlock heading;
    readonly TextBox port = new();
    readonly TextBox username = new();
    readonly PasswordBox password = new();
    public LocalProxyFields(LocalProxyProtocol protocol, LocalProxy? current)
    {
        var label = AppSettings.ProtocolLabel(protocol);
        SetResourceReference(StyleProperty, "Card");
        var stack = new StackPanel();
        Child = stack;
        heading = new TextBlock { Text = label, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
        stack.Children.Add(heading);
        // With no current proxy the port falls back to the protocol's default and the login and
        // password start empty.
        port.Text = (current?.Port ?? AppSettings.DefaultPort(protocol)).ToString();
        username.Text = current?.Username ?? "";
        password.Password = current?.Password ?? "";
        // Appending the protocol label keeps the accessible names distinct when more than one card
        // is on screen.
        AutomationProperties.SetName(port, "Порт " + label);
        AutomationProperties.SetName(username, "Логин " + label);
        AutomationProperties.SetName(password, "Пароль " + label);
        // Port is narrower than login/password, while all edit boxes share one row.
        var editors = new WpfGrid();
        // The port column has a fixed 104 px width, and the two star columns split the remaining
        // width equally between login and password.
        editors.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
        editors.ColumnDefinitions.Add(new ColumnDefinition());
        editors.ColumnDefinitions.Add(new ColumnDefinition());
        Add("Порт", port, 0); Add("Логин", username, 1); Add("Пароль", password, 2);
        stack.Children.Add(editors);
        if (protocol == LocalProxyProtocol.Socks5)
        {
            var note = new TextBlock { Text = "Для подключения без авторизации оставь логин и пароль SOCKS5 пустыми.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 9, 0, 0) };
            note.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            stack.Children.Add(note);
        }
        // This local function captures editors; every field except the last column gets a 10 px
        // right margin, so there is a gap between fields but none at the right edge.
        void Add(string name, Control editor, int column)
        {
            editor.SetResourceReference(StyleProperty, "DialogInput");
            var field = MainWindow.Field(name, editor);
            field.Margin = new Thickness(0, 0, column == 2 ? 0 : 10, 0);
            WpfGrid.SetColumn(field, column); editors.Children.Add(field);
        }
    }
    /// <summary>
    /// When enabled is false the whole card collapses. The heading shows only when both is true,
    /// independent of enabled.
    /// </summary>
    public void ShowFor(bool enabled, bool both) { Visibility = enabled ? Visibility.Visible : Visibility.Collapsed; heading.Visibility = both ? Visibility.Visible : Visibility.Collapsed; }
    /// <summary>
    /// The boxes are read on every access. A port that is not an int, such as "80a" or an empty
    /// box, becomes 0, while "1080" gives 1080. No range check happens here.
    /// </summary>
    public LocalProxy Configuration => new(int.TryParse(port.Text, out var value) ? value : 0, username.Text, password.Password);
}

sealed class DetailsWindow : Window
{
    readonly DesktopController controller;
    readonly Button send, close;
    /// <summary>
    /// This is true for the whole of SendAsync, including its failure path, and OnClosing reads it
    /// to refuse closing.
    /// </summary>
    bool busy;
    /// <summary>
    /// The token is cancelled on Closed. The IP lookup and the update check receive it, while
    /// SendAsync only polls it after awaiting.
    /// </summary>
    readonly CancellationTokenSource checks = new();
    readonly TextBlock publicIP = new() { Text = "Публичный IP   Определяем…" };
    readonly TextBlock updateStatus = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock feedback = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
    public DetailsWindow(Window owner, DesktopController controller)
    {
        this.controller = controller;
        Owner = owner; Title = "Детали"; ShowInTaskbar = false; Width = 480; ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogTheme.Apply(this);
        var stack = new StackPanel { Margin = new Thickness(18) };
        stack.Children.Add(DialogTheme.Heading("Детали"));
        stack.Children.Add(new TextBlock { Text = $"Версия приложения   {DesktopServices.Version}\nСборка   {DesktopServices.Build}\nВерсия ОС   {DesktopServices.OS}", LineHeight = 22 });
        stack.Children.Add(publicIP);
        var updateCheck = new Button { Content = "Проверить обновления", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
        updateCheck.SetResourceReference(StyleProperty, "Action");
        var download = new Button { Content = "Скачать", Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Left };
        download.SetResourceReference(StyleProperty, "Action");
        // This is an async void event handler. CheckUpdateAsync catches the expected exception
        // types itself, so they do not escape into the dispatcher.
        updateCheck.Click += async (_, _) => await CheckUpdateAsync(updateCheck, download);
        download.Click += (_, _) =>
        {
            // Tag holds the URL set by CheckUpdateAsync, and a click does nothing if no string is
            // there. A shell-launch failure only updates the status text.
            if (download.Tag is string url) try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch (System.ComponentModel.Win32Exception) { updateStatus.Text = "Не удалось открыть страницу обновления."; }
        };
        stack.Children.Add(updateCheck); stack.Children.Add(updateStatus); stack.Children.Add(download);
        // The lookup starts once, when the window is loaded, and is not repeated.
        Loaded += async (_, _) => await ReadPublicIPAsync();
        Closed += (_, _) => checks.Cancel();
        var note = new TextBlock { Text = "В отчёт входят публичный IP без прокси fendebex и результаты проверки сети.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
        note.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        stack.Children.Add(note);
        stack.Children.Add(feedback);
        // IsCancel makes Esc activate this button.
        close = new Button { Content = "Готово", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Left };
        close.SetResourceReference(StyleProperty, "Action");
        send = MainWindow.MakeButton("Отправить диагностику", SendAsync);
        // Let the style's padding apply instead of the one the shared action buttons set.
        send.ClearValue(Control.PaddingProperty);
        send.SetResourceReference(StyleProperty, "SendAction");
        var actions = MainWindow.TwoColumns(close, send); actions.Margin = new Thickness(0, 14, 0, 0); stack.Children.Add(actions);
        Content = stack;
    }
    async Task ReadPublicIPAsync()
    {
        try
        {
            var address = await DesktopServices.PublicIPAsync(checks.Token);
            // The window may have closed during the await, so the label is written only if the
            // token is still live.
            if (!checks.IsCancellationRequested)
                publicIP.Text = "Публичный IP   " + (string.IsNullOrEmpty(address) ? "Не определён" : address);
        }
        catch (Exception error) when (error is AppError or IOException or System.Text.Json.JsonException or OperationCanceledException)
        {
            // Cancellation on close also lands in this catch, which is why the text is left alone
            // in that case.
            if (!checks.IsCancellationRequested) publicIP.Text = "Публичный IP   Не определён";
        }
    }
    async Task CheckUpdateAsync(Button button, Button download)
    {
        // Resets the state of any previous check: the download button is hidden and the check
        // button is disabled until this one finishes.
        button.IsEnabled = false; download.Visibility = Visibility.Collapsed; updateStatus.Text = "Проверяем обновления…";
        // The finally block re-enables the check button only while the window is open, on success
        // and failure alike.
        try
        {
            var update = await DesktopServices.CheckAsync(checks.Token);
            if (checks.IsCancellationRequested) return;
            updateStatus.Text = update is null ? "Установлена последняя версия" : "Доступна версия " + update.Version;
            // A null result means no update is available, so the download button stays hidden.
            if (update is { } available) { download.Tag = available.Url; download.Visibility = Visibility.Visible; }
        }
        catch (Exception error) when (error is AppError or IOException or System.Text.Json.JsonException or OperationCanceledException)
        {
            if (!checks.IsCancellationRequested) updateStatus.Text = "Не удалось проверить обновления";
        }
        finally { if (!checks.IsCancellationRequested) button.IsEnabled = true; }
    }
    async Task SendAsync()
    {
        // Disabling both buttons prevents a second send and a close through the buttons while this
        // one is in flight.
        busy = true; send.IsEnabled = close.IsEnabled = false;
        feedback.Visibility = Visibility.Collapsed;
        feedback.Text = "Собираем данные диагностики и ждём сервер…";
        feedback.Visibility = Visibility.Visible;
        try
        {
            // Data is collected first and then sent, and neither call gets the token, so the send
            // runs to completion. Closing is blocked by busy for that time.
            var receipt = await DesktopServices.SendAsync(await DesktopServices.CollectAsync(controller));
            if (checks.IsCancellationRequested) return;
            feedback.Text = $"Диагностика {receipt.Id} отправлена.";
        }
        catch (Exception error) when (error is AppError or IOException or System.Text.Json.JsonException or OperationCanceledException)
        { if (!checks.IsCancellationRequested) feedback.Text = Support.Diagnostic(); }
        finally
        {
            // The flag is cleared even when an unlisted exception propagates, so the window can
            // still be closed afterwards.
            busy = false;
            if (!checks.IsCancellationRequested) { send.IsEnabled = close.IsEnabled = true; }
        }
    }
    /// <summary>
    /// The base handlers run first, then a running send forces Cancel to true regardless of what
    /// they set, so the close is refused without a message.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e) { base.OnClosing(e); if (busy) e.Cancel = true; }
}

static class DialogTheme
{
    public static void Apply(Window window)
    {
        // The theme is merged into each dialog's own resources. If WindowTheme.xaml is missing
        // from the fendebex assembly, building the window fails here.
        window.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/fendebex;component/WindowTheme.xaml") });
        // The style is a dynamic reference, so it resolves from the dictionary merged on the line
        // above.
        window.SetResourceReference(FrameworkElement.StyleProperty, "FendebexWindow");
    }
    /// <summary>
    /// The heading text wraps, so long titles do not widen the fixed-width dialog.
    /// </summary>
    public static TextBlock Heading(string text) { var title = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }; title.SetResourceReference(FrameworkElement.StyleProperty, "DialogTitle"); return title; }
    /// <summary>
    /// Wraps any element in a border styled by the same "Card" resource that LocalProxyFields uses.
    /// </summary>
    public static WpfBorder Card(UIElement content) { var card = new WpfBorder { Child = content }; card.SetResourceReference(FrameworkElement.StyleProperty, "Card"); return card; }

}
