using Jiaowu.Api.Domain.Academic;

namespace Jiaowu.Api.Controllers;

/// <summary>
/// The items are kept in the order given; their weights must sum to 100.
/// </summary>
public sealed record ExperimentGradeItemRequest(string Name, ExperimentGradeItemKind Kind, decimal Weight, bool IsMandatory);

public sealed record ExperimentGradeSheetRequest(
    Guid ExperimentProjectId,
    decimal ContributionWeight,
    decimal PassScore,
    IReadOnlyList<ExperimentGradeItemRequest> Items);

public sealed record ExperimentGradeSettingsRequest(
    decimal ContributionWeight,
    decimal PassScore,
    IReadOnlyList<ExperimentGradeItemRequest> Items);

/// <summary>
/// A null score clears the item's score.
/// </summary>
public sealed record ExperimentGradeItemScoreRequest(Guid ExperimentGradeItemId, decimal? Score, string? Comment);

public sealed record ExperimentGradeRecordRequest(
    Guid Id,
    ExperimentParticipationStatus ParticipationStatus,
    bool SafetyViolation,
    int AttemptNumber,
    string? SubmissionReference,
    DateTimeOffset? SubmittedAt,
    bool IsLate,
    string? TeacherComment,
    IReadOnlyList<ExperimentGradeItemScoreRequest> ItemScores);

public sealed record ExperimentGradeRecordsRequest(IReadOnlyList<ExperimentGradeRecordRequest> Records);
