using Jiaowu.Api.Controllers;
using Jiaowu.Api.Domain.Academic;

namespace Jiaowu.Api.Contracts.Experiments;

public sealed record ExperimentCatalogDto(
    Guid Id,
    string Code,
    string Name,
    ExperimentArrangementMode ArrangementMode,
    ExperimentProjectStatus Status,
    DateOnly StartDate,
    DateOnly EndDate,
    Guid AcademicTermId,
    string TaskNumber,
    string CourseCode,
    string CourseName);

/// <summary>
/// A declaration period with the caller's teaching tasks that have experiments in it.
/// </summary>
public sealed record ExperimentPeriodDto(Guid Id, ExperimentPeriodOption Period, IReadOnlyList<ExperimentPeriodTaskDto> TeachingTasks);

public sealed record ExperimentPeriodTaskDto(Guid TeachingTaskId, string TaskNumber, string CourseName, IReadOnlyList<string> ClassNames, int StudentCount);

public sealed record ExperimentRuleDto(decimal FormScoreMin, decimal FormScoreMax);

public sealed record ExperimentTypeOptionDto(Guid Id, string Name);

public sealed record SubmitExperimentDto(Guid ExperimentProjectId, Guid? ExperimentTypeId, decimal FormScore);

/// <summary>
/// A teacher's review: Result is Approved or Rejected; Score replaces the score carried in from
/// the form when given. Id picks one declaration of the student and course.
/// </summary>
public sealed record ReviewExperimentDto(Guid? Id, ApprovalStatus Result, decimal? Score, string? Comment);

public sealed record ExperimentRequestListItemDto(
    Guid Id,
    string SerialNumber,
    string StudentNumber,
    string StudentName,
    string ClassCode,
    string CourseCode,
    string ProjectName,
    CurriculumCourseType Category,
    string? ExperimentTypeName,
    decimal FormScore,
    decimal? Score,
    ApprovalStatus Status,
    DateTimeOffset CreatedAt);

public sealed record ExperimentRequestDetailDto(
    ExperimentRequestListItemDto Request,
    string Snapshot,
    string? ReviewComment,
    DateTimeOffset? ReviewedAt);

/// <summary>
/// The review form: the declared form score (①) and the score carried into the review (②, the
/// form score until a teacher edits it); the declaration's status is the review's result (③).
/// </summary>
public sealed record TeacherReviewDetailDto(ExperimentRequestDetailDto Declaration, decimal FormScore, decimal ReviewScore);
