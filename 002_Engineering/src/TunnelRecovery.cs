/// <summary>Circuit-breaker policy for network-core recovery (no I/O).</summary>
internal static class TunnelRecovery
{
    /// <summary>
    /// Probe codes; FaultOf maps them to fault codes.
    /// </summary>
    internal const int ProbeOk = 0, ProbeUnreachable = 1, ProbeUnauthorized = 2, ProbeNotRunning = 3;
    /// <summary>
    /// Only AfterProbeWithLocalTunnel produces FaultHost; FaultOf never returns it.
    /// </summary>
    internal const int FaultNone = 0, FaultClient = 1, FaultLink = 2, FaultTrust = 3, FaultHost = 4;
    internal const int ActionHealthy = 0, ActionSkip = 1, ActionHold = 2, ActionRebuild = 3, ActionGiveUp = 4;
    /// <summary>
    /// Link failures must reach three in a row before a rebuild is considered, while a client fault
    /// engages at once.
    /// </summary>
    internal const int FailureThreshold = 3;
    internal const int MaxAttempts = 5;
    internal const int ProbeConnectTimeoutMs = 2500;
    internal const int ProbeReadTimeoutMs = 2500;
    internal const long ProbeIntervalMs = 30000, ProbeIntervalForegroundMs = 15000;

    /// <summary>
    /// Indexed by the attempt count after it is incremented, so the first rebuild waits 5000 ms
    /// before the next one and the fifth waits 90000 ms.
    /// </summary>
    internal static readonly long[] BackoffMs = { 0L, 5000L, 15000L, 45000L, 90000L };

    /// <summary>
    /// Any code other than 0, 2 or 3, including unknown values, maps to FaultLink.
    /// </summary>
    internal static int FaultOf(int probe)
    {
        if (probe == ProbeOk) return FaultNone;
        if (probe == ProbeNotRunning) return FaultClient;
        if (probe == ProbeUnauthorized) return FaultTrust;
        return FaultLink; // unreachable
    }

    /// <summary>
    /// Carries the new counter values along with the action. Nothing here keeps state, so the
    /// counters only advance if the next call receives them.
    /// </summary>
    internal sealed class Decision
    {
        internal int Action;
        internal int ConsecutiveFailures;
        internal int Attempts;
        internal int Fault;
        internal long NextAttemptAtMs;
    }

    /// <summary>
    /// A negative count gives 0, and a count past the table repeats the last entry, so 7 gives
    /// 90000.
    /// </summary>
    internal static long BackoffFor(int attempts)
    {
        if (attempts < 0) return 0;
        return attempts < BackoffMs.Length ? BackoffMs[attempts] : BackoffMs[BackoffMs.Length - 1];
    }

    /// <summary>Prefer a live loopback tunnel over a business-link failure.</summary>
    internal static Decision AfterProbeWithLocalTunnel(
        int probe,
        bool localTunnelHealthy,
        long nowMs,
        bool enabled,
        bool busy,
        int generation,
        int currentGeneration,
        int consecutiveFailures,
        int attempts,
        long nextAttemptAtMs)
    {
        // An unreachable business probe with a healthy local tunnel still counts as a failure
        // (capped at int.MaxValue) but never triggers a rebuild: it holds, or skips when busy, and
        // leaves attempts and the next-attempt time unchanged.
        if (probe == ProbeUnreachable && localTunnelHealthy && enabled && generation == currentGeneration)
        {
            return new Decision
            {
                Action = busy ? ActionSkip : ActionHold,
                ConsecutiveFailures = consecutiveFailures == int.MaxValue ? int.MaxValue : consecutiveFailures + 1,
                Attempts = attempts,
                Fault = FaultHost,
                NextAttemptAtMs = nextAttemptAtMs,
            };
        }
        return AfterProbe(probe, nowMs, enabled, busy, generation, currentGeneration,
            consecutiveFailures, attempts, nextAttemptAtMs);
    }

    internal static Decision AfterProbe(
        int probe,
        long nowMs,
        bool enabled,
        bool busy,
        int generation,
        int currentGeneration,
        int consecutiveFailures,
        int attempts,
        long nextAttemptAtMs)
    {
        // The decision starts with the incoming counters, so the early returns below hand them
        // back unchanged.
        Decision d = new Decision
        {
            ConsecutiveFailures = consecutiveFailures,
            Attempts = attempts,
            NextAttemptAtMs = nextAttemptAtMs,
        };

        // Being disabled is handled the same way as a stale generation.
        if (!enabled || generation != currentGeneration)
        {
            d.Action = ActionSkip; // stop→start race discards this probe; no fault recorded
            d.Fault = FaultNone;
            return d;
        }
        // Success clears the failure count, the attempt count and the backoff deadline.
        if (probe == ProbeOk)
        {
            d.Action = ActionHealthy;
            d.ConsecutiveFailures = 0;
            d.Attempts = 0;
            d.Fault = FaultNone;
            d.NextAttemptAtMs = 0L;
            return d;
        }

        int fault = FaultOf(probe);
        d.Fault = fault;
        // Giving up on a trust fault leaves both counters as they were.
        if (fault == FaultTrust)
        {
            d.Action = ActionGiveUp; // rebuilding would renew exactly the identity the host rejects
            return d;
        }
        int next = consecutiveFailures + 1;
        d.ConsecutiveFailures = next;
        // An unreachable probe with 1 prior failure gives 2 and holds; with 2 prior it reaches 3
        // and engages. A not-running probe engages on its first failure.
        bool engage = fault == FaultClient || next >= FailureThreshold;
        if (!engage)
        {
            d.Action = ActionHold;
            return d;
        }
        // Once five rebuilds have been spent, it gives up every time it engages, while the failure
        // count keeps rising.
        if (attempts >= MaxAttempts)
        {
            d.Action = ActionGiveUp;
            return d;
        }
        if (busy)
        {
            d.Action = ActionHold;
            return d;
        }
        // While the backoff deadline is still ahead, it holds and leaves attempts unchanged.
        if (nowMs < nextAttemptAtMs)
        {
            d.Action = ActionHold;
            return d;
        }

        // From attempts 0 this gives attempts 1 and a next attempt at now+5000. From 4 it gives 5
        // at now+90000, and the next engaging call then gives up.
        d.Action = ActionRebuild;
        d.Attempts = attempts + 1;
        d.NextAttemptAtMs = nowMs + BackoffFor(d.Attempts);
        return d;
    }

    /// <summary>
    /// True only when the VPN business link failed while the authority HTTPS
    /// endpoint also fails the socket-level probe: a pure host offline. In that
    /// case a rebuild cannot reconnect and would loop rebuild/restore forever
    /// against server_endpoint: none. When the management endpoint is reachable
    /// the host is alive (maintenance / IP filter), so we keep rebuilding.
    /// </summary>
    internal static bool HostOffline(bool businessProbeFailed, bool authorityEndpointReachable)
    {
        // A business link that has not failed never counts as offline, whatever the authority
        // endpoint does.
        return businessProbeFailed && !authorityEndpointReachable;
    }
}
