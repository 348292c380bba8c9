namespace MelveVo.Plugin.Payments.WorldlinePayment.Helpers;

/// <summary>
/// Serialises per-order operations so they cannot interleave while reading, mutating and writing
/// back the same order data. Only effective within a single server instance.
/// </summary>
public static class WorldlineOrderLock
{
    private static readonly Dictionary<Guid, (SemaphoreSlim Semaphore, int Users)> Semaphores = new();

    public static async Task<IDisposable> LockAsync(Guid orderGuid, int timeoutMs = 30000)
    {
        SemaphoreSlim semaphore;
        lock (Semaphores)
        {
            semaphore = Semaphores.TryGetValue(orderGuid, out var gate) ? gate.Semaphore : new SemaphoreSlim(1, 1);
            Semaphores[orderGuid] = (semaphore, gate.Users + 1);
        }

        var entered = await semaphore.WaitAsync(timeoutMs);
        return new Releaser(orderGuid, semaphore, entered);
    }

    private sealed class Releaser : IDisposable
    {
        private readonly Guid orderGuid;
        private readonly SemaphoreSlim semaphore;
        private readonly bool entered;
        private bool disposed;

        public Releaser(Guid orderGuid, SemaphoreSlim semaphore, bool entered)
        {
            this.orderGuid = orderGuid;
            this.semaphore = semaphore;
            this.entered = entered;
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            if (entered)
            {
                semaphore.Release();
            }

            // Drop the gate once nobody is holding or waiting for it, otherwise every order guid that
            // ever touched the plugin would leak a semaphore for the lifetime of the app domain.
            lock (Semaphores)
            {
                var users = Semaphores[orderGuid].Users - 1;
                if (users == 0)
                    Semaphores.Remove(orderGuid);
                else
                    Semaphores[orderGuid] = (semaphore, users);
            }
        }
    }
}
