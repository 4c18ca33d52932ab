using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace IxsaRa.AsyncTextures.Utils
{
    /// <summary>
    /// Synchronization primitive. Sends a pulse signal through the multiple threads that are waiting for it.
    /// Unlike Task Completation Source, the signal is reusable.
    /// </summary>
    internal class AsyncMonitor : IDisposable
    {
        /// <summary>
        /// Starts signalled with a count capped at one, so the first wait passes at once and pulses
        /// do not pile up.
        /// </summary>
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Send the pulse signal waiting or unblocking the threads waiting it. Non-blocking.
        /// </summary>
        public void Pulse()
        {
            // Pulsing an already signalled monitor is a no-op.
            try {
                _signal.Release();
            }
            catch (SemaphoreFullException) { }
        }

        /// <summary>
        /// Suspends the current thread until the pulse signal gets called.
        /// </summary>
        /// <returns></returns>
        public async Task WaitAsync(CancellationToken cancellationToken)
        {
            // Each pulse releases only one waiter.
            await _signal.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        public void Dispose()
        {
            _signal?.Dispose();
        }
    }

}
