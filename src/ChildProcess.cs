/*
 * Runs a helper program as a child process with standard input, output and error redirected as
 * UTF-8, and exposes those streams plus an exit-code task. Start builds the start info, and the
 * constructor captures the streams and begins waiting for exit at once, so every caller shares one
 * Exit task. Disposal closes input, gives the child three seconds to exit on its own and kills it
 * otherwise. It then awaits an optional drain task before disposing the streams and the process.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Fendebex;

sealed class ChildProcess : IAsyncDisposable
{
    readonly Process process;
    ChildProcess(Process process)
    {
        this.process = process;
        Input = process.StandardInput;
        Output = process.StandardOutput;
        Errors = process.StandardError;
        // Created once here, so IsRunning checks, outside observers and DisposeAsync all await the
        // same exit task.
        Exit = WaitAsync(process);
    }

    public StreamWriter Input { get; }
    public StreamReader Output { get; }
    public StreamReader Errors { get; }
    public bool IsRunning => !process.HasExited;
    public Task<int> Exit { get; }

    public static ChildProcess Start(string executable, params string[] arguments)
    {
        ProcessStartInfo info = new(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        foreach (string argument in arguments)
        {
            // ArgumentList passes each argument separately, so no quoting has to be built by hand.
            info.ArgumentList.Add(argument);
        }

        try
        {
            // A null result from Process.Start becomes an AppError; a Win32Exception is reported
            // with the file name and native error code.
            return new ChildProcess(Process.Start(info) ?? throw new AppError("Не удалось запустить компонент fendebex."));
        }
        catch (Win32Exception error)
        {
            throw new AppError($"Не удалось запустить {Path.GetFileName(executable)} ({error.NativeErrorCode}).");
        }
    }

    static async Task<int> WaitAsync(Process process)
    {
        await process.WaitForExitAsync().ConfigureAwait(false);
        return process.ExitCode;
    }

    public ValueTask DisposeAsync() => DisposeAsync(Task.CompletedTask);

    public async ValueTask DisposeAsync(Task drainOutput)
    {
        try
        {
            // Closing input signals end of input to the child; an IOException here is ignored so
            // shutdown continues.
            Input.Close();
        }
        catch (IOException)
        {
        }

        try
        {
            try
            {
                await Exit.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                try
                {
                    process.Kill();
                }
                catch (InvalidOperationException) when (process.HasExited)
                {
                }
                // Waits for the real exit after the kill, so the exit code is known before
                // cleanup.
                await Exit.ConfigureAwait(false);
            }

            // Drained after exit so readers finish before the streams are disposed below.
            await drainOutput.ConfigureAwait(false);
        }
        finally
        {
            Output.Dispose();
            Errors.Dispose();
            process.Dispose();
        }
    }
}
