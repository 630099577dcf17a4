/*
 * Runs automatic schedule jobs in the background, one at a time. At startup it takes jobs left
 * Queued or Running in the database, resets them to Queued and re-enqueues them, because the
 * in-memory queue starts empty. It then reads ids from the queue and hands each one to a processor
 * resolved in a fresh DI scope. A failing job is logged and the loop moves on, and only cancelling
 * the stopping token ends it.
 */
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Infrastructure.Scheduling;

public sealed class AutomaticScheduleJobWorker : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly AutomaticScheduleJobQueue _queue;
    private readonly ILogger<AutomaticScheduleJobWorker> _logger;

    public AutomaticScheduleJobWorker(
        IServiceScopeFactory scopeFactory,
        AutomaticScheduleJobQueue queue,
        ILogger<AutomaticScheduleJobWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _queue = queue;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Recovery finishes before the first read, and an exception here ends ExecuteAsync before
        // any queued job is processed.
        await RecoverInterruptedJobsAsync(stoppingToken);

        try
        {
            await foreach (var jobId in _queue.ReadAllAsync(stoppingToken))
            {
                try
                {
                    // Each job gets a new scope, so each processor gets its own DbContext and
                    // scoped services, which are disposed when the job ends.
                    await using var scope = _scopeFactory.CreateAsyncScope();
                    var processor = scope.ServiceProvider.GetRequiredService<AutomaticScheduleJobProcessor>();
                    await processor.ProcessAsync(jobId, stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // This rethrows only on shutdown, so the outer handler ends the loop. Any
                    // other cancellation falls through to the generic handler below.
                    throw;
                }
                catch (Exception exc)
                {
                    _logger.LogError(
                        exc,
                        "Unexpected failure while dispatching automatic schedule job {JobId}.",
                        jobId);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            _logger.LogInformation("Automatic schedule job worker is stopping.");
        }
    }

    private async Task RecoverInterruptedJobsAsync(CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var jobs = await db.AutomaticScheduleJobs
            .Where(x => x.Status == AutomaticScheduleJobStatus.Queued ||
                        x.Status == AutomaticScheduleJobStatus.Running)
            .OrderBy(x => x.CreatedAt)
            .ToListAsync(cancellationToken);

        foreach (var job in jobs)
        {
            // A job still Running at startup is treated as interrupted and starts over, so its
            // start, completion and error fields are cleared.
            job.Status = AutomaticScheduleJobStatus.Queued;
            job.ActiveSchedulePlanId = job.SchedulePlanId;
            job.StartedAt = null;
            job.CompletedAt = null;
            job.ErrorMessage = null;
        }

        if (jobs.Count > 0)
        {
            // The save happens before enqueuing, so the processor loads the reset Queued state and
            // not the stale row.
            await db.SaveChangesAsync(cancellationToken);
        }

        foreach (var job in jobs)
        {
            _queue.Enqueue(job.Id);
        }

        if (jobs.Count > 0)
        {
            _logger.LogInformation(
                "Recovered {JobCount} queued or interrupted automatic schedule jobs.",
                jobs.Count);
        }
    }
}
