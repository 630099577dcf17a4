/*
 * Runs one queued schedule-publish job: loads it by id, marks it Running, and has the publisher
 * validate the plan while each progress callback saves step counts on the same tracked job. In a
 * retriable transaction it reloads the job and plan, archives the term's other published plans,
 * publishes the draft and marks the job Succeeded, then evicts cached timetables. Shutdown
 * cancellation is logged and rethrown, leaving the job Running rather than Failed. Any other
 * exception is recorded through MarkFailedAsync.
 */
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Caching;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Jiaowu.Api.Infrastructure.Scheduling;

public sealed class SchedulePublishJobProcessor
{
    private AppDbContext db;
    private SchedulePlanPublisher publisher;
    private IAppCache cache;
    private ILogger<SchedulePublishJobProcessor> logger;

    public SchedulePublishJobProcessor(
        AppDbContext db,
        SchedulePlanPublisher publisher,
        IAppCache cache,
        ILogger<SchedulePublishJobProcessor> logger)
    {
        this.db = db;
        this.publisher = publisher;
        this.cache = cache;
        this.logger = logger;
    }

    public async Task ProcessAsync(Guid jobId, CancellationToken stoppingToken)
    {
        try
        {
            var job = await db.SchedulePublishJobs.FirstOrDefaultAsync(x => x.Id == jobId, stoppingToken);
            // Queued and Running jobs both pass, so a job left Running by an interrupted run
            // starts over from the beginning.
            if (job == null || job.Status is SchedulePublishJobStatus.Succeeded or SchedulePublishJobStatus.Failed)
            {
                return;
            }

            job.Status = SchedulePublishJobStatus.Running;
            job.StartedAt = DateTime.UtcNow;
            job.CompletedAt = null;
            job.CompletedSteps = 0;
            job.CurrentStep = "读取排课版本";
            job.ErrorMessage = null;
            // Saving here makes the Running state and reset progress visible before the long
            // validation begins.
            await db.SaveChangesAsync(stoppingToken);

            var workingPlan = await publisher.ValidateAsync(
                job.SchedulePlanId,
                async (completedSteps, currentStep, cancellationToken) =>
                {
                    // The callback changes the same tracked job instance, so each progress report
                    // is written as soon as it arrives.
                    job.CompletedSteps = completedSteps;
                    job.CurrentStep = currentStep;
                    await db.SaveChangesAsync(cancellationToken);
                },
                stoppingToken);

            // Only the id is carried into the transaction, because the change tracker is cleared
            // there and workingPlan would no longer be tracked.
            var publishedPlanId = workingPlan.Id;
            await db.ExecuteInRetriableTransactionAsync(async transaction =>
            {
                // Each run of this delegate re-reads the job and plan from the database instead of
                // reusing entities tracked by earlier steps.
                db.ChangeTracker.Clear();
                var publishJob = await db.SchedulePublishJobs
                    .FirstAsync(x => x.Id == jobId, stoppingToken);
                var publishPlan = await db.SchedulePlans
                    .FirstAsync(x => x.Id == publishedPlanId, stoppingToken);

                // A plan that is no longer Draft after validation ends the publish here; the
                // exception reaches the general catch, which marks the job Failed.
                if (publishPlan.Status != SchedulePlanStatus.Draft)
                {
                    throw new SchedulePublishValidationException("排课草稿状态已发生变化，请刷新后重试。");
                }

                var previousPublished = await db.SchedulePlans
                    .Where(x => x.Id != publishPlan.Id
                                && x.AcademicTermId == publishPlan.AcademicTermId
                                && x.Status == SchedulePlanStatus.Published)
                    .ToListAsync(stoppingToken);
                // Archiving the term's other Published plans in the same save leaves this plan as
                // the term's only Published one.
                foreach (var plan in previousPublished)
                {
                    plan.Status = SchedulePlanStatus.Archived;
                }

                publishPlan.Status = SchedulePlanStatus.Published;
                publishPlan.PublishedAt = DateTime.UtcNow;
                publishJob.Status = SchedulePublishJobStatus.Succeeded;
                publishJob.ActiveAcademicTermId = null;
                publishJob.CompletedSteps = publishJob.TotalSteps;
                publishJob.CurrentStep = "课表已发布";
                publishJob.CompletedAt = DateTime.UtcNow;

                await db.SaveChangesAsync(stoppingToken);
                await transaction.CommitAsync(stoppingToken);
            }, stoppingToken);

            // Eviction happens only after commit. If it throws, MarkFailedAsync finds the job
            // Succeeded and leaves it unchanged.
            await cache.RemoveByTagAsync("timetables", stoppingToken);
            logger.LogInformation(
                "Schedule publish job {JobId} published plan {SchedulePlanId}.",
                jobId,
                publishedPlanId);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // The filter only matches cancellation of the shutdown token; other cancellations fall
            // through and mark the job Failed.
            logger.LogInformation("Schedule publish job {JobId} was interrupted by application shutdown.", jobId);
            throw;
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Schedule publish job {JobId} failed.", jobId);
            await MarkFailedAsync(jobId, exception);
        }
    }

    private async Task MarkFailedAsync(Guid jobId, Exception exception)
    {
        // Clear pending changes from the failed attempt so only the failure fields below are
        // saved. A job already Succeeded was published before the failure and stays so.
        db.ChangeTracker.Clear();
        var job = await db.SchedulePublishJobs.FirstOrDefaultAsync(x => x.Id == jobId);
        if (job == null || job.Status == SchedulePublishJobStatus.Succeeded)
        {
            return;
        }

        // The innermost exception's message is kept, which is usually the specific cause when
        // errors are wrapped.
        var message = exception.GetBaseException().Message;
        job.Status = SchedulePublishJobStatus.Failed;
        job.ActiveAcademicTermId = null;
        job.CurrentStep = "检查未通过";
        // A 2500-character message is stored as its first 2000 characters; shorter ones are stored
        // whole.
        job.ErrorMessage = message.Length <= 2000 ? message : message[..2000];
        job.CompletedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }
}
