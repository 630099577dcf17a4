/*
 * Data shapes for scheduling experiment sessions: a validated batch item carrying a project id,
 * and a numbered period option within an academic term.
 */
using System.ComponentModel.DataAnnotations;

namespace Jiaowu.Api.Controllers;

public sealed record ExperimentSessionBatchItem(
    Guid ProjectId,
    Guid ClassroomId,
    DateOnly SessionDate,
    [Range(1, 30)] int StartPeriod,
    [Range(1, 30)] int PeriodCount,
    [Range(1, 10000)] int Capacity,
    [MaxLength(500)] string? Notes)
{
    /// <summary>
    /// Leaves out ProjectId and passes the other fields by position to the ExperimentSessionRequest
    /// constructor.
    /// </summary>
    public ExperimentSessionRequest ToSessionRequest() => new(
        ClassroomId,
        SessionDate,
        StartPeriod,
        PeriodCount,
        Capacity,
        Notes);
}

public sealed record ExperimentPeriodOption(
    Guid AcademicTermId,
    int PeriodNumber,
    string Name,
    string StartsAt,
    string EndsAt);
