namespace Normero.Core.Infrastructure.Services
{
    /// <summary>
    /// Coalesces concurrent token refresh requests so only one browser OAuth call runs at a time.
    ///
    /// Pattern: a caller calls <see cref="TriggerRefreshIfIdle"/> to claim exclusive refresh ownership.
    /// All other callers call <see cref="WaitForRefreshAsync"/> and block until the owner calls
    /// <see cref="SignalRefreshComplete"/> or the timeout elapses.
    ///
    /// Implementation uses a binary SemaphoreSlim as the gate — one permit, one holder at a time.
    /// </summary>
    public static class TokenRefreshGate
    {
        // One permit: the caller that wins the semaphore owns the refresh cycle.
        // All others block in WaitForRefreshAsync with a timeout.
        private static SemaphoreSlim _gate = new(1, 1);
        // volatile used only as a fast-path read to avoid acquiring the semaphore
        // in the common case where no refresh is in progress.
        private static volatile int _refreshPending;

        /// <summary>
        /// Attempt to claim refresh ownership. Returns immediately.
        /// If no refresh is pending, takes the gate and requests a browser refresh.
        /// </summary>
        public static void TriggerRefreshIfIdle()
        {
            // Only the caller that moves the flag from 0 to 1 starts a browser refresh. Everyone
            // else returns without doing anything.
            if (Interlocked.CompareExchange(ref _refreshPending, 1, 0) == 0)
            {
                // We won the slot — take the permit without blocking.
                _gate.Wait(0);
                TokenValidationService.Instance.RequestBrowserRefresh();
            }
        }

        /// <summary>
        /// Wait until the current refresh completes (signalled by
        /// <see cref="SignalRefreshComplete"/>) or the timeout elapses.
        /// Returns true immediately when no refresh is pending.
        /// </summary>
        public static async Task<bool> WaitForRefreshAsync(TimeSpan timeout)
        {
            // A volatile read is enough here. A flag that is just now being set lets the caller
            // through without waiting.
            if (_refreshPending == 0)
                return true;
            // Await the semaphore with a timeout so callers never block indefinitely.
            // Pass the permit on at once so every other waiter wakes as well.
            var acquired = await _gate.WaitAsync(timeout).ConfigureAwait(false);
            if (acquired)
                try { _gate.Release(); } catch (SemaphoreFullException) { }
            return acquired;
        }

        /// <summary>
        /// Signal that the refresh cycle has finished (successfully or not).
        /// Releases the gate so blocked callers wake up.
        /// </summary>
        public static void SignalRefreshComplete()
        {
            // The flag is cleared before the release so woken waiters and new callers see that no
            // refresh is pending.
            Interlocked.Exchange(ref _refreshPending, 0);
            try { _gate.Release(); } catch (SemaphoreFullException) { /* already released by timeout path */ }
        }

        /// <summary>
        /// Clear the pending flag and restore the gate's single permit.
        /// </summary>
        public static void Reset()
        {
            Interlocked.Exchange(ref _refreshPending, 0);
            // Wait(0) followed by Release leaves exactly one permit whether the gate was free or
            // taken.
            _gate.Wait(0); // consume the permit if it is free
            try { _gate.Release(); } catch (SemaphoreFullException) { }
        }
    }
}
