/*
 * Test doubles: a synchronization context that holds posted callbacks until Pump runs them on the
 * calling thread, and a downloader that always fails as rate-limited.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace ReelTray
{
    public class TestContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
        public override void Post(SendOrPostCallback callback, object state)
        {
            queue.Enqueue(() => callback(state));
        }
        public void Pump()
        {
            Action act;
            while (queue.TryDequeue(out act))
            {
                // Reinstalled before each callback so continuations it posts return to this queue,
                // which Pump keeps draining.
                SetSynchronizationContext(this);
                act();
            }
        }
    }
    public class RateDownloader : IDownloader
    {
        public async Task<DownloadResult> Run(Job j, Action<string> progress, CancellationToken token)
        {
            // Cancellation during this wait throws instead of returning the failure result.
            await Task.Delay(20, token);
            return new DownloadResult { Success = false, Detail = "HTTP Error 429 Too Many Requests" };
        }
    }
}
