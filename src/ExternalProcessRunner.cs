/*
 * Starts an external executable with no window and both output pipes redirected, then turns the
 * run into a result record instead of throwing. RunBinaryAsync collects standard output as raw
 * bytes, with a byte cap and an optional overall timeout. RunAsync collects it as text and reports
 * progress from key=value lines. Both read standard output and standard error at the same time, so
 * a child that fills one pipe is not left blocked. Both also register a cancellation callback that
 * kills the whole process tree, and both dispose the process in finally.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GlassVideoPlayer;

internal static class ExternalProcessRunner
{
    /// <summary>
    /// Returns the captured bytes only when the process exits normally, stays within
    /// maximumOutputBytes and is not cancelled. A timeout counts as cancellation, so the result has
    /// Cancelled=true rather than an error text.
    /// </summary>
    public static async Task<BinaryProcessRunResult> RunBinaryAsync(string fileName, string arguments, CancellationToken cancellationToken = default,
        int maximumOutputBytes = int.MaxValue, double overallTimeoutSeconds = 0)
    {
        // The linked source combines the caller's token with the optional timeout, and the
        // parameter is then replaced with it. Every later wait and read therefore stops on either
        // signal. A timeout of zero or less adds no deadline.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (overallTimeoutSeconds > 0) deadline.CancelAfter(TimeSpan.FromSeconds(overallTimeoutSeconds));
        cancellationToken = deadline.Token;
        Process? process = null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            process = new Process { StartInfo = new ProcessStartInfo
            {
                FileName = fileName, Arguments = arguments, CreateNoWindow = true, UseShellExecute = false,
                RedirectStandardError = true, RedirectStandardOutput = true
            } };
            // If Start reports false, there is no process to wait on, and the record keeps its
            // default exit code of -1.
            if (!process.Start()) return new BinaryProcessRunResult(false, Array.Empty<byte>(), "Внешний процесс не запустился.");
            // Killing the tree on cancellation also closes the pipes, which ends the pending
            // reads.
            using var cancellationRegistration = cancellationToken.Register(() => TryKill(process));
            using var output = new MemoryStream();
            // The copy runs alongside the exit wait and can kill the process itself when the cap
            // is exceeded.
            var outputTask = CopyLimitedAsync(process, output, maximumOutputBytes, cancellationToken);
            var errorTask = process.StandardError.ReadToEndAsync();
            var cancelled = false;
            try
            {
                await process.WaitForExitAsync(cancellationToken);
                await outputTask;
            }
            catch (OperationCanceledException)
            {
                // Once cancelled, the process is killed and awaited without a token so that
                // ExitCode can be read. A copy that ends with OperationCanceledException is
                // expected here and is swallowed.
                cancelled = true;
                TryKill(process);
                try
                {
                    await process.WaitForExitAsync();
                }
                catch { }
                try { await outputTask; } catch (OperationCanceledException) { }
            }
            var standardError = await errorTask;
            // IsCancellationRequested is checked again to catch cancellation that arrived after a
            // normal exit. The captured bytes are discarded in that case.
            if (cancelled || cancellationToken.IsCancellationRequested) return new BinaryProcessRunResult(false, Array.Empty<byte>(), standardError, true, process.ExitCode);
            // A false result means CopyLimitedAsync hit the cap and killed the process. The
            // partial bytes are dropped, and a fixed message replaces standard error.
            if (!outputTask.Result) return new BinaryProcessRunResult(false, Array.Empty<byte>(), "Внешний инструмент вернул слишком большое изображение.", false, process.ExitCode);
            return new BinaryProcessRunResult(process.ExitCode == 0, output.ToArray(), standardError, false, process.ExitCode);
        }
        catch (OperationCanceledException) { TryKill(process); return new BinaryProcessRunResult(false, Array.Empty<byte>(), string.Empty, true); }
        catch (Exception exception) { TryKill(process); return new BinaryProcessRunResult(false, Array.Empty<byte>(), UserFacingErrors.Describe(exception, "Не удалось получить изображение от внешнего инструмента.")); }
        finally { process?.Dispose(); }
    }

    public static async Task<ProcessRunResult> RunAsync(
        string fileName,
        string arguments,
        CancellationToken cancellationToken = default,
        IProgress<double>? progress = null,
        double expectedDurationMs = 0)
    {
        Process? process = null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                }
            };
            if (!process.Start()) return new ProcessRunResult(false, string.Empty, "Внешний процесс не запустился.");
            using var cancellationRegistration = cancellationToken.Register(() => TryKill(process));
            var standardOutput = new StringBuilder();
            // The reader gets no token and ends only when standard output closes, which the kill
            // on cancellation brings about.
            var outputTask = ReadOutputAsync(process.StandardOutput, standardOutput, progress, expectedDurationMs);
            var errorTask = process.StandardError.ReadToEndAsync();
            var cancelled = false;
            try
            {
                await process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
                TryKill(process);
                try
                {
                    await process.WaitForExitAsync();
                }
                catch { }
            }
            // Both readers are awaited even after cancellation, so any text captured before the
            // kill is still returned.
            await Task.WhenAll(outputTask, errorTask);
            if (cancelled || cancellationToken.IsCancellationRequested)
            {
                return new ProcessRunResult(false, standardOutput.ToString(), errorTask.Result, true, process.ExitCode);
            }
            // Line parsing caps progress at 0.95, so a full 1 is reported only here, after a zero
            // exit code.
            if (process.ExitCode == 0) progress?.Report(1);
            return new ProcessRunResult(process.ExitCode == 0, standardOutput.ToString(), errorTask.Result, false, process.ExitCode);
        }
        catch (OperationCanceledException)
        {
            TryKill(process);
            return new ProcessRunResult(false, string.Empty, string.Empty, true);
        }
        catch (Exception exception)
        {
            TryKill(process);
            return new ProcessRunResult(
                false,
                string.Empty,
                UserFacingErrors.Describe(exception, "Не удалось запустить внешний инструмент обработки видео."));
        }
        finally
        {
            process?.Dispose();
        }
    }

    /// <summary>
    /// Returns false as soon as one more chunk would pass maximumBytes, and kills the process at
    /// that point; otherwise it returns true at end of stream. For example, with a limit of 100, 80
    /// bytes already stored and a read of 30: 110 &gt; 100, so the 30 bytes are not written. The
    /// buffer matches the default size used by Stream.CopyTo.
    /// </summary>
    private static async Task<bool> CopyLimitedAsync(Process process, MemoryStream destination, int maximumBytes, CancellationToken cancellationToken)
    {
        var buffer = new byte[81920];
        int read;
        while ((read = await process.StandardOutput.BaseStream.ReadAsync(buffer, cancellationToken)) > 0)
        {
            if (destination.Length + read > maximumBytes)
            {
                TryKill(process);
                return false;
            }
            destination.Write(buffer, 0, read);
        }
        return true;
    }

    /// <summary>
    /// Keeps every line of output. It turns progress lines into a fraction only when a progress
    /// sink and a positive expected duration were given.
    /// </summary>
    private static async Task ReadOutputAsync(StreamReader reader, StringBuilder destination, IProgress<double>? progress, double expectedDurationMs)
    {
        while (await reader.ReadLineAsync() is { } line)
        {
            destination.AppendLine(line);
            if (progress is null || expectedDurationMs <= 0)
            {
                continue;
            }

            // The value after the first '=' is parsed as a TimeSpan. For example,
            // out_time=00:00:30.000000 with an expected 60000 ms reports 30000 / 60000 = 0.5.
            if (line.StartsWith("out_time=", StringComparison.OrdinalIgnoreCase) &&
                TimeSpan.TryParse(line[(line.IndexOf('=') + 1)..], CultureInfo.InvariantCulture, out var outputTime))
            {
                progress.Report(Math.Clamp(outputTime.TotalMilliseconds / expectedDurationMs, 0, .95));
            }
            else if (string.Equals(line, "progress=end", StringComparison.OrdinalIgnoreCase))
            {
                progress.Report(.95);
            }
        }
    }

    /// <summary>
    /// Kills the entire tree, so helper processes started by the tool stop as well. A null process,
    /// which happens when a failure occurs before creation, is ignored.
    /// </summary>
    private static void TryKill(Process? process)
    {
        if (process is null)
        {
            return;
        }

        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            // The process may already have exited between the check and the termination attempt.
        }
    }
}
