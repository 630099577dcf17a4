/*
 * Runs caller work inside a database transaction through the context's execution strategy, so that
 * after a retriable failure the whole delegate, including opening the transaction, runs again. The
 * two overloads differ only in whether the operation returns a value. The transaction is passed to
 * the operation. Nothing here commits, so work the operation does not commit is rolled back when
 * the transaction is disposed.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Jiaowu.Api.Infrastructure.Persistence;

public static class RetriableTransactionExtensions
{
    public static Task<TResult> ExecuteInRetriableTransactionAsync<TResult>(
        this DbContext db,
        Func<IDbContextTransaction, Task<TResult>> operation,
        CancellationToken cancellationToken,
        IsolationLevel? isolationLevel = null)
    {
        // With a retrying strategy, EF Core accepts a user transaction only if it is begun inside
        // ExecuteAsync, as it is below.
        var strategy = db.Database.CreateExecutionStrategy();
        return strategy.ExecuteAsync(async () =>
        {
            // A null isolationLevel leaves the level to the provider's default.
            var transaction = isolationLevel is null
                ? await db.Database.BeginTransactionAsync(cancellationToken)
                : await db.Database.BeginTransactionAsync(isolationLevel.Value, cancellationToken);

            try
            {
                return await operation(transaction);
            }
            finally
            {
                if (transaction is not null)
                {
                    // Disposing in finally ends the transaction whether the operation returns or
                    // throws, before any retry opens a new one.
                    await transaction.DisposeAsync();
                }
            }
        });
    }

    public static Task ExecuteInRetriableTransactionAsync(
        this DbContext db,
        Func<IDbContextTransaction, Task> operation,
        CancellationToken cancellationToken,
        IsolationLevel? isolationLevel = null)
    {
        var strategy = db.Database.CreateExecutionStrategy();
        // Same flow as the generic overload, without a result.
        return strategy.ExecuteAsync(async () =>
        {
            var transaction = isolationLevel is null
                ? await db.Database.BeginTransactionAsync(cancellationToken)
                : await db.Database.BeginTransactionAsync(isolationLevel.Value, cancellationToken);

            try
            {
                await operation(transaction);
            }
            finally
            {
                if (transaction is not null)
                {
                    await transaction.DisposeAsync();
                }
            }
        });
    }
}
