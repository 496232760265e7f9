/*
 * Runs a prepared process and returns its standard output only if the process exits with code zero
 * within a time budget and stays under a character cap. Standard output and standard error are
 * drained at the same time, and every failure is raised as ReadOnlyQueryException with a reason
 * code. Either reader can post its reason to a shared TaskCompletionSource, which lets Run stop
 * waiting early. On a timeout or a fault, the process is killed before the exception is thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Engineering.PersonalVpn {
    internal static class ReadOnlyCliQuery {
        internal const int BudgetMilliseconds = 4000;
        internal const int MaximumCharacters = 1048576;
        /// <summary>
        /// The first TrySetResult wins, so after a limit breach the catch block's generic code does
        /// not replace LOCAL_QUERY_OUTPUT_LIMIT.
        /// </summary>
        private static async Task<string> ReadBounded(StreamReader reader, int limit, TaskCompletionSource<string> fault) {
            var text = new StringBuilder();
            var buffer = new char[2048];
            try {
                while (true) {
                    var read = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    if (read == 0) return text.ToString();
                    // Comparing against limit - read avoids overflow in text.Length + read; with
                    // limit 1048576, length 1047000 and read 2048, the check is 1047000 > 1044528,
                    // so the read fails.
                    if (text.Length > limit - read) {
                        fault.TrySetResult("LOCAL_QUERY_OUTPUT_LIMIT");
                        throw new ReadOnlyQueryException("LOCAL_QUERY_OUTPUT_LIMIT");
                    }
                    text.Append(buffer, 0, read);
                }
            } catch { fault.TrySetResult("LOCAL_QUERY_FAILED"); throw; }
        }
        /// <summary>
        /// Returns true only if the process has exited and the combined read-and-wait task finishes
        /// within 2000 ms of the kill.
        /// </summary>
        private static async Task<bool> StopOwnedQuery(Process process, Task completion) {
            try {
                if (!process.HasExited) process.Kill();
            } catch {
                try { if (!process.HasExited) return false; }
                catch { return false; }
            }
            if ((await Task.WhenAny(completion, Task.Delay(2000)).ConfigureAwait(false)) != completion) {
                // Observes a later fault of the abandoned task so it does not go unobserved.
                completion.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                return false;
            }
            try { await completion.ConfigureAwait(false); } catch { }
            try { return process.HasExited; }
            catch { return false; }
        }
        internal static async Task<string> Run(ProcessStartInfo start, int budget = BudgetMilliseconds, int maximumCharacters = MaximumCharacters) {
            // Both streams must be redirected, because ReadBounded reads both of them.
            if (start == null || start.UseShellExecute || !start.RedirectStandardOutput || !start.RedirectStandardError || budget < 1 || maximumCharacters < 1) throw new ArgumentException("READONLY_QUERY_START_INVALID");
            using (var process = new Process { StartInfo = start }) {
                try { if (!process.Start()) throw new ReadOnlyQueryException("LOCAL_QUERY_FAILED"); }
                catch (ReadOnlyQueryException) { throw; }
                catch { throw new ReadOnlyQueryException("LOCAL_QUERY_FAILED"); }
                var fault = new TaskCompletionSource<string>();
                var stdout = ReadBounded(process.StandardOutput, maximumCharacters, fault);
                var stderr = ReadBounded(process.StandardError, maximumCharacters, fault);
                var wait = Task.Run(() => process.WaitForExit());
                var whole = Task.WhenAll(stdout, stderr, wait);
                var first = await Task.WhenAny(whole, fault.Task, Task.Delay(budget)).ConfigureAwait(false);
                if (first == whole) {
                    // When a reader has posted a reason, that reason is used instead of the
                    // generic failure code.
                    try { await whole.ConfigureAwait(false); }
                    catch { throw new ReadOnlyQueryException(fault.Task.IsCompleted ? fault.Task.Result : "LOCAL_QUERY_FAILED"); }
                    if (process.ExitCode != 0) throw new ReadOnlyQueryException("LOCAL_QUERY_FAILED");
                    return stdout.Result;
                }
                var reason = first == fault.Task ? await fault.Task.ConfigureAwait(false) : "LOCAL_QUERY_TIMEOUT";
                var contained = await StopOwnedQuery(process, whole).ConfigureAwait(false);
                // An unconfirmed stop replaces the timeout or fault reason.
                if (!contained) reason = "LOCAL_QUERY_CLEANUP_UNCONFIRMED";
                throw new ReadOnlyQueryException(reason);
            }
        }
    }
}
