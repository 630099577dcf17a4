/*
 * Immutable request bodies for creating makeup exam sessions singly or in batch, enrolling
 * students and recording scores, with DataAnnotations attributes bounding values.
 */
using System.ComponentModel.DataAnnotations;

namespace Jiaowu.Api.Controllers;

/// <summary>
/// StartPeriod (1–30) and PeriodCount (1–6) are bounded separately, so nothing here limits their
/// sum.
/// </summary>
public sealed record CreateMakeupExamSessionRequest(
    Guid TeachingTaskId,
    Guid? ClassroomId,
    DateOnly ExamDate,
    [Range(1, 30)] int StartPeriod,
    [Range(1, 6)] int PeriodCount,
    Guid? RequiredBuildingId,
    IReadOnlyCollection<Guid> RequiredBuildingIds,
    [Range(1, 10)] int RequiredInvigilatorCount,
    IReadOnlyCollection<Guid> InvigilatorIds,
    [MaxLength(500)] string? Notes);

/// <summary>
/// Has no classroom or invigilator ids, unlike the single-session request.
/// </summary>
public sealed record CreateMakeupExamSessionsBatchRequest(
    [Required] IReadOnlyCollection<Guid> TeachingTaskIds,
    DateOnly ExamDate,
    [Range(1, 30)] int StartPeriod,
    [Range(1, 6)] int PeriodCount,
    Guid? RequiredBuildingId,
    IReadOnlyCollection<Guid> RequiredBuildingIds,
    [Range(1, 10)] int RequiredInvigilatorCount,
    [MaxLength(500)] string? Notes);

public sealed record EnrollStudentsRequest(
    [Required] Guid[] StudentIds);

/// <summary>
/// Range is inclusive, so both 0 and 100 are accepted.
/// </summary>
public sealed record RecordMakeupScoreRequest(
    Guid StudentId,
    [Range(0, 100)] decimal Score);
