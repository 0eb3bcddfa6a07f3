/*
 * Starts an executable without a window and with stdout and stderr redirected. Each non-null line
 * goes to the matching callback on a thread-pool thread. The returned task completes with the exit
 * code. Waiting happens on a pool thread, and cancellation kills the process if it is still
 * running.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace QualityDownloader.Utils
{
    public static class ProcessRunner
    {
        public static async Task<int> RunAsync(string exePath, string args, Action<string>? onStdOut = null, Action<string>? onStdErr = null, CancellationToken ct = default)
        {
            var psi = new ProcessStartInfo(exePath, args)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            using var proc = new Process { StartInfo = psi };

            proc.OutputDataReceived += (_, e) => { if (e.Data != null) onStdOut?.Invoke(e.Data); };
            proc.ErrorDataReceived += (_, e) => { if (e.Data != null) onStdErr?.Invoke(e.Data); };

            proc.Start();
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            var tcs = new TaskCompletionSource<int>();
            _ = Task.Run(() =>
            {
                ct.Register(() => { try { if (!proc.HasExited) proc.Kill(); } catch { } });
                // WaitForExit without a timeout also waits for the redirected streams to end, so
                // every line has been delivered before the exit code is set.
                proc.WaitForExit();
                tcs.TrySetResult(proc.ExitCode);
            });

            return await tcs.Task.ConfigureAwait(false);
        }
    }
}
