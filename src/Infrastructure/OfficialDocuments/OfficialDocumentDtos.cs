/*
 * Immutable records carrying the data for an official student document: issuer details, a student
 * snapshot, transcript rows with credit totals, and the generated bytes.
 */
using Jiaowu.Api.Domain.Academic;

namespace Jiaowu.Api.Infrastructure.OfficialDocuments;

/// <summary>
/// A null GradePointAverage lets a document carry no average.
/// </summary>
public sealed record OfficialDocumentSnapshot(
    string InstitutionName,
    string IssuingOffice,
    string DocumentNumber,
    OfficialDocumentType Type,
    DateTime IssuedAt,
    string IssuedByName,
    string? Purpose,
    OfficialStudentSnapshot Student,
    IReadOnlyList<OfficialTranscriptRow> Grades,
    decimal TotalCredits,
    decimal EarnedCredits,
    decimal? GradePointAverage);

public sealed record OfficialStudentSnapshot(
    string StudentNumber,
    string Name,
    string Gender,
    string CollegeName,
    string MajorName,
    string ClassName,
    int EnrollmentYear,
    DateOnly EnrollmentDate,
    string Status);

/// <summary>
/// A row can exist with no Score or GradePoint.
/// </summary>
public sealed record OfficialTranscriptRow(
    string AcademicTerm,
    string CourseCode,
    string CourseName,
    decimal Credits,
    decimal? Score,
    decimal? GradePoint,
    string ExamStatus);

/// <summary>
/// Record equality compares Content by array reference, so equal bytes in separate arrays compare
/// unequal.
/// </summary>
public sealed record GeneratedOfficialDocument(
    byte[] Content,
    string Sha256);
