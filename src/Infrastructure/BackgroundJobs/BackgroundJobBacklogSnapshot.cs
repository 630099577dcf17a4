/*
 * Immutable record of background job counts per state, plus when the oldest unfinished job started
 * and its age.
 */
namespace Jiaowu.Api.Infrastructure.BackgroundJobs;

public sealed record BackgroundJobBacklogSnapshot(
    int Pending,
    int Publishing,
    int Published,
    int Processing,
    int ExpiredLeases,
    DateTime? OldestUnfinishedAt,
    double? OldestUnfinishedAgeSeconds);
