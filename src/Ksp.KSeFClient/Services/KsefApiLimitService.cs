/*
 * Spaces calls by letting one caller at a time through a one-slot semaphore and, inside it,
 * delaying that caller until MinInterval has passed since the previous caller was let through.
 * Concurrent callers therefore proceed one after another, at least 100 ms apart.
 */
using Ksp.KSeFClient.Core;

namespace Ksp.KSeFClient
{
    public class KsefApiLimitService : IKsefApiLimitService
    {
        /// <summary>The minimum time between two consecutive KSeF calls.</summary>
        public static readonly TimeSpan MinInterval = TimeSpan.FromMilliseconds(100);

        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private DateTime last = DateTime.MinValue;

        public async Task WaitAsync(CancellationToken cancellationToken)
        {
            await gate.WaitAsync(cancellationToken);
            try
            {
                // Example: last at t, now at t+70 ms gives a 30 ms wait. On the first call last is
                // MinValue, so the difference is hugely negative and there is no delay.
                var wait = last + MinInterval - DateTime.UtcNow;
                if (wait > TimeSpan.Zero)
                    await Task.Delay(wait, cancellationToken);
                // Stamped after the delay, so the next interval counts from when this caller was
                // released, not from when its KSeF call finishes.
                last = DateTime.UtcNow;
            }
            finally
            {
                gate.Release();
            }
        }
    }
}
