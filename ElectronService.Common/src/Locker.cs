/*
 * Serializes callers through a one-slot semaphore, either blocking or async; each acquisition
 * returns a disposable whose Dispose frees the slot for the next waiter.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ElectronService.Common
{
    public class Locker
    {
        /// <summary>
        /// A count of one admits a single holder; it is not reentrant, so a second Lock on the same
        /// thread blocks until the first is disposed.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1);

        public IDisposable Lock()
        {
            semaphore.Wait();

            return new Unlocker(semaphore);
        }

        public async Task<IDisposable> LockAsync(CancellationToken cancellationToken)
        {
            await semaphore.WaitAsync(cancellationToken);

            return new Unlocker(semaphore);
        }

        private class Unlocker : IDisposable
        {
            private bool isDisposed;
            private readonly SemaphoreSlim semaphore;

            public Unlocker(SemaphoreSlim semaphore)
            {
                this.semaphore = semaphore;
            }

            public void Dispose()
            {
                // Guards against a double Dispose pushing the count above one.
                if (!isDisposed)
                {
                    isDisposed = true;

                    semaphore.Release();
                }
            }
        }
    }
}
