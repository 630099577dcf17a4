/*
 * Immutable record holding one schedule publish job's status, step counts, current step, error
 * text and timestamps; as a record, instances compare by value.
 */
using Jiaowu.Api.Domain.Academic;

namespace Jiaowu.Api.Controllers;

public sealed record SchedulePublishJobResponse(
    Guid Id, Guid SchedulePlanId,
    SchedulePublishJobStatus Status, int TotalSteps, int CompletedSteps,
    string? CurrentStep, string? ErrorMessage,
    DateTime CreatedAt, DateTime? StartedAt, DateTime? CompletedAt);
