/*
 * Runs either as a headless proxy worker, when the only argument is --watch-proxy, or as the
 * desktop app. The app keeps app.lock open exclusively until Run returns, so a second launch
 * cannot open it and exits; the worker never touches that lock.
 */
using System.IO;
using System.Text;
using System.Windows;

namespace Fendebex;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Proxy-only recovery worker: it must never take the app lock.
        if (args is ["--watch-proxy"])
            using (var input = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8))
            using (var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true })
                return SystemProxy.Watch(input, output);

        FileStream lease;
        try {
            Directory.CreateDirectory(SystemProxy.DataDirectory);
            lease = new FileStream(Path.Combine(SystemProxy.DataDirectory, "app.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        } catch (IOException exception) when ((exception.HResult & 0xffff) == 32) {
            MessageBox.Show("fendebex уже запущен. Открой его из области уведомлений.", "fendebex");
            return 0;
        } catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException) {
            MessageBox.Show("Не удалось открыть папку настроек fendebex.", "fendebex",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
        using (lease) {
            var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var controller = new DesktopController();
            using var window = new MainWindow(controller);
            // Initialization starts only once Run is dispatching, after the window exists.
            application.Startup += async (_, _) => await controller.InitializeAsync();
            return application.Run(window);
        }
    }
}
