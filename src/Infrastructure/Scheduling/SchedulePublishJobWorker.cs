/*
 * Runs schedule publish jobs in the background, one at a time. At startup it reloads jobs left
 * Queued or Running in the database, resets their progress to Queued and re-enqueues them, because
 * the in-memory queue starts empty. It then reads ids from the queue and hands each one to a
 * processor resolved in a fresh DI scope. Failures are logged and the loop continues, and only
 * cancelling the stopping token ends it.
 */
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Infrastructure.Scheduling;

public sealed class SchedulePublishJobWorker : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly SchedulePublishJobQueue _queue;
    private readonly ILogger<SchedulePublishJobWorker> _logger;

    public SchedulePublishJobWorker(
        IServiceScopeFactory scopeFactory,
        SchedulePublishJobQueue queue,
        ILogger<SchedulePublishJobWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _queue = queue;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Recovery runs before the first read, and an exception here ends ExecuteAsync before any
        // job is processed.
        await RecoverInterruptedJobsAsync(stoppingToken);

        try
        {
            await foreach (var jobId in _queue.ReadAllAsync(stoppingToken))
            {
                try
                {
                    // A per-job scope gives each processor its own DbContext and scoped services,
                    // which are disposed after that job.
                    await using var scope = _scopeFactory.CreateAsyncScope();
                    var processor = scope.ServiceProvider
                        .GetRequiredService<SchedulePublishJobProcessor>();
                    await processor.ProcessAsync(jobId, stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // This rethrows only for shutdown, so the outer handler stops the loop, while
                    // other cancellations are logged like any other failure.
                    throw;
                }
                catch (Exception exc)
                {
                    _logger.LogError(
                        exc,
                        "Unexpected failure while dispatching schedule publish job {JobId}.",
                        jobId);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            _logger.LogInformation("Schedule publish job worker is stopping.");
        }
    }

    private async Task RecoverInterruptedJobsAsync(CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var jobs = await db.SchedulePublishJobs
            .Where(x => x.Status == SchedulePublishJobStatus.Queued ||
                        x.Status == SchedulePublishJobStatus.Running)
            .OrderBy(x => x.CreatedAt)
            .ToListAsync(cancellationToken);

        foreach (var job in jobs)
        {
            // A job found Running at startup is treated as interrupted and restarts from its first
            // step.
            job.Status = SchedulePublishJobStatus.Queued;
            job.ActiveAcademicTermId = job.AcademicTermId;
            // Progress returns to zero steps with the initial progress label, so a restarted job
            // does not show progress from the interrupted run.
            job.CompletedSteps = 0;
            job.CurrentStep = "等待后台检查";
            job.StartedAt = null;
            job.CompletedAt = null;
            job.ErrorMessage = null;
        }

        if (jobs.Count > 0)
        {
            // The save comes before enqueuing, so the processor sees the reset row.
            await db.SaveChangesAsync(cancellationToken);
        }

        foreach (var job in jobs)
        {
            _queue.Enqueue(job.Id);
        }

        if (jobs.Count > 0)
        {
            _logger.LogInformation(
                "Recovered {JobCount} queued or interrupted schedule publish jobs.",
                jobs.Count);
        }
    }
}
