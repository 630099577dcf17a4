/*
 * Read and write shapes for curriculum plans: a plan DTO nests its modules and each module nests
 * its courses. The request records carry the ids that the curriculum service uses to find the plan
 * and module they change.
 */
using Jiaowu.Api.Domain.Academic;

namespace Jiaowu.Api.Application.Academic;

public sealed record CurriculumPlanDto(
    Guid Id,
    string Name,
    string Version,
    int EffectiveGrade,
    Guid MajorId,
    CurriculumPlanStatus Status,
    Guid CreatedBy,
    DateTimeOffset CreatedAt,
    IReadOnlyList<CurriculumModuleDto> Modules);

public sealed record CurriculumModuleDto(
    Guid Id,
    string Code,
    string Name,
    decimal RequiredCredits,
    int SortOrder,
    IReadOnlyList<CurriculumCourseDto> Courses);

/// <summary>
/// Code, name and credits are read from the linked course row, not stored on the plan entry.
/// </summary>
public sealed record CurriculumCourseDto(
    Guid Id,
    Guid CourseId,
    string CourseCode,
    string CourseName,
    decimal Credits,
    int RecommendedSemester,
    CurriculumCourseType Type,
    string? Notes);

public sealed record CloneCurriculumPlanRequestDto(Guid PlanId, string Name, string Version, int EffectiveGrade);

public sealed record AddCurriculumModuleRequestDto(Guid PlanId, string Code, string Name, decimal RequiredCredits, int SortOrder);

public sealed record AddCurriculumCourseRequestDto(
    Guid PlanId,
    Guid ModuleId,
    Guid CourseId,
    int RecommendedSemester,
    CurriculumCourseType Type,
    string? Notes);
