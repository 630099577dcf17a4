/*
 * Request records for grade endpoints: weights with items, score records with exam status,
 * experiment-score import into one item, and review comments; annotations limit weights to 0
 * through 100, notes to 300 and comments to 500 characters.
 */
using System.ComponentModel.DataAnnotations;
using Jiaowu.Api.Domain.Academic;

namespace Jiaowu.Api.Controllers;

/// <summary>
/// Each weight is range-checked on its own; nothing here makes them sum to 100.
/// </summary>
public sealed record GradeWeightsRequest(
    [Range(typeof(decimal), "0", "100")] decimal RegularWeight,
    [Range(typeof(decimal), "0", "100")] decimal FinalWeight,
    IReadOnlyCollection<GradeItemRequest> Items);

public sealed record GradeRecordsRequest(IReadOnlyCollection<GradeRecordRequest> Records);

/// <summary>
/// Scores are nullable and have no range attribute.
/// </summary>
public sealed record GradeRecordRequest(
    Guid Id,
    decimal? RegularScore,
    decimal? FinalScore,
    IReadOnlyCollection<GradeItemScoreRequest> ItemScores,
    GradeExamStatus ExamStatus,
    [MaxLength(300)] string? Notes);

public sealed record GradeItemScoreRequest(Guid GradeItemId, decimal? Score);

public sealed record ImportExperimentScoresRequest(Guid GradeItemId);

public sealed record GradeReviewRequest([MaxLength(500)] string? Comment);
