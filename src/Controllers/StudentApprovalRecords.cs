/*
 * Declares immutable records for student approval requests: courses offered through teaching
 * tasks, published grade entries, course substitution requests with their review state, and an
 * exemption request.
 */
using System.ComponentModel.DataAnnotations;
using Jiaowu.Api.Domain.Academic;

namespace Jiaowu.Api.Controllers;

public sealed record StudentApprovalCourseOption(
    Guid TeachingTaskId,
    Guid CourseId,
    string TaskNumber,
    string CourseCode,
    string CourseName,
    decimal Credits,
    string AcademicTermName,
    IEnumerable<string> TeacherNames,
    bool HasPublishedSchedule,
    TeachingTaskSchedulingMode SchedulingMode);

/// <summary>
/// Score, grade point and publish time are nullable, so consumers must handle entries lacking them.
/// </summary>
public sealed record StudentApprovalGradeOption(
    Guid CourseId,
    string CourseCode,
    string CourseName,
    decimal Credits,
    decimal? TotalScore,
    decimal? GradePoint,
    GradeExamStatus ExamStatus,
    string AcademicTermName,
    string TaskNumber,
    DateTime? PublishedAt);

public sealed record StudentCourseSubstitutionRecord(
    Guid Id,
    ApprovalStatus Status,
    string Reason,
    string? ReviewComment,
    DateTime SubmittedAt,
    string OriginalCourseCode,
    string OriginalCourseName,
    string SubstituteCourseCode,
    string SubstituteCourseName);

/// <summary>
/// Reason must be non-empty and at most 500 characters, enforced only when model validation runs.
/// </summary>
public sealed record ExemptionRequest(
    Guid TeachingTaskId,
    [Required, MaxLength(500)] string Reason);
