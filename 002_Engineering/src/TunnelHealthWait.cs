/*
 * Polls two caller-supplied checks, overall health and whether a peer session exists, until health
 * passes, a time budget runs out, or the token is cancelled. The first phase waits for a session
 * to appear. The second waits for health while reporting progress, and if the session drops there
 * it returns to the first phase. Both phase deadlines are clipped to one absolute cap, set to the
 * start time plus both budgets, so repeated drops cannot stretch the total wait. Clock and delay
 * come from Env so they can be swapped.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Bounded wait after a post-session-key refresh so the worker's local address can finish binding.</summary>
internal static class TunnelHealthWait
{
    /// <summary>
    /// Await never reads these constants; its budgets and poll interval come from its parameters.
    /// </summary>
    internal const int PeerSessionBudgetMs = 15000;
    internal const int PrivateAddressBudgetMs = 60000;
    internal const int PollMilliseconds = 600;
    internal const string FailureNone = "";
    internal const string FailureCoreNotConnected = "NETWORK_CORE_NOT_CONNECTED";
    internal const string FailurePrivateAddressPending = "PRIVATE_ADDRESS_PENDING";

    /// <summary>
    /// When returned, Healthy is true only with FailureNone; a false Healthy carries one of the two
    /// failure codes.
    /// </summary>
    internal sealed class Outcome
    {
        internal bool Healthy;
        internal string Failure = FailureNone;
    }

    internal sealed class Env
    {
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds, so deadlines follow a monotonic counter rather
        /// than the wall clock.
        /// </summary>
        internal Func<long> NowMs = () => Stopwatch.GetTimestamp() * 1000L / Stopwatch.Frequency;
        internal Func<int, CancellationToken, Task> Delay = (ms, ct) => Task.Delay(ms, ct);
    }

    /// <summary>
    /// Fills in defaults before starting: a null pendingText becomes a built-in message, a null env
    /// uses the real clock and Task.Delay, and a poll below 1 becomes 1 so polling never runs with
    /// a zero delay. Negative budgets are treated as zero inside AwaitCore.
    /// </summary>
    internal static Task<Outcome> Await(
        Func<Task<bool>> healthy,
        Func<Task<bool>> peerSessionPresent,
        Action<string> progress,
        string pendingText,
        int peerSessionBudgetMs,
        int privateAddressBudgetMs,
        int pollMilliseconds,
        CancellationToken cancellationToken = default(CancellationToken),
        Env env = null)
    {
        return AwaitCore(
            healthy,
            peerSessionPresent,
            progress,
            pendingText ?? "私有网络地址尚未就绪，正在等待主机恢复…",
            env ?? new Env(),
            peerSessionBudgetMs,
            privateAddressBudgetMs,
            pollMilliseconds < 1 ? 1 : pollMilliseconds,
            cancellationToken);
    }

    private static async Task<Outcome> AwaitCore(
        Func<Task<bool>> healthy,
        Func<Task<bool>> peerSessionPresent,
        Action<string> progress,
        string pendingText,
        Env env,
        int peerSessionBudgetMs,
        int privateAddressBudgetMs,
        int poll,
        CancellationToken cancellationToken)
    {
        Outcome outcome = new Outcome();
        long start = env.NowMs();
        // With budgets 15000 and 60000 and a start at 1000, the cap is 76000.
        long absoluteCap = start
            + Math.Max(0, peerSessionBudgetMs)
            + Math.Max(0, privateAddressBudgetMs);

        // Each worker failure enters as a fresh application attempt. Budgets cannot accumulate.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A drop at 70000 restarts this phase with a deadline of min(85000, 76000) = 76000,
            // not 85000.
            long sessionUntil = Math.Min(env.NowMs() + (peerSessionBudgetMs < 0 ? 0 : peerSessionBudgetMs), absoluteCap);
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The deadline is checked before health, so a zero budget returns
                // NETWORK_CORE_NOT_CONNECTED without ever calling healthy.
                if (env.NowMs() >= sessionUntil)
                {
                    outcome.Failure = FailureCoreNotConnected;
                    return outcome;
                }
                if (await healthy().ConfigureAwait(false))
                {
                    outcome.Healthy = true;
                    outcome.Failure = FailureNone;
                    return outcome;
                }
                if (!await peerSessionPresent().ConfigureAwait(false))
                {
                    // A cancelled token makes Task.Delay throw, so cancellation during a sleep
                    // surfaces as an exception, not an outcome.
                    await env.Delay(poll, cancellationToken).ConfigureAwait(false);
                    continue;
                }
                break;
            }

            // The address budget starts counting from when the session was first seen, not from
            // the overall start.
            long addressUntil = Math.Min(env.NowMs() + (privateAddressBudgetMs < 0 ? 0 : privateAddressBudgetMs), absoluteCap);
            bool peerSessionDropped = false;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (env.NowMs() >= addressUntil)
                {
                    outcome.Failure = FailurePrivateAddressPending;
                    return outcome;
                }
                if (await healthy().ConfigureAwait(false))
                {
                    outcome.Healthy = true;
                    outcome.Failure = FailureNone;
                    return outcome;
                }
                // Losing the session leaves this phase and returns to waiting for a session, so a
                // drop never counts as an address timeout.
                if (!await peerSessionPresent().ConfigureAwait(false))
                {
                    peerSessionDropped = true;
                    break;
                }
                outcome.Failure = FailurePrivateAddressPending;
                // Progress fires once per poll for as long as the session exists but health still
                // fails.
                if (progress != null) progress(pendingText);
                await env.Delay(poll, cancellationToken).ConfigureAwait(false);
            }
            if (!peerSessionDropped)
            {
                return outcome;
            }
            // After a drop, reaching the cap ends the retries as a core failure rather than an
            // address failure.
            if (env.NowMs() >= absoluteCap)
            {
                outcome.Failure = FailureCoreNotConnected;
                return outcome;
            }
        }
    }
}
