using System.Collections.Concurrent;

namespace Jiaowu.Api.Infrastructure.CourseSelection;

/// <summary>
/// A named lock: callers holding the same name run one at a time until they dispose the handle.
/// </summary>
public interface IDistributedLockProvider
{
    Task<IAsyncDisposable> AcquireAsync(string name, CancellationToken cancellationToken);
}

/// <summary>
/// The named lock of this one process (the program runs no Redis): one semaphore per name.
/// </summary>
public sealed class InProcessLockProvider : IDistributedLockProvider
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> locks = new();

    public async Task<IAsyncDisposable> AcquireAsync(string name, CancellationToken cancellationToken)
    {
        var semaphore = locks.GetOrAdd(name, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync(cancellationToken);
        return new Handle(semaphore);
    }

    private sealed class Handle(SemaphoreSlim semaphore) : IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            semaphore.Release();
            return ValueTask.CompletedTask;
        }
    }
}
