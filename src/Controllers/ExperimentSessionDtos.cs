/*
 * Request shapes for experiment sessions, whose DataAnnotations bound periods, capacity and note
 * length during model validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Jiaowu.Api.Controllers;

public sealed record ExperimentSessionRequest(Guid ClassroomId, DateOnly SessionDate, [Range(1, 30)] int StartPeriod, [Range(1, 30)] int PeriodCount, [Range(1, 10000)] int Capacity, [MaxLength(500)] string Notes);

/// <summary>
/// Required rejects only a null list, so an empty Items list still passes.
/// </summary>
public sealed record ExperimentSessionBatchRequest([Required] IReadOnlyList<ExperimentSessionBatchItem> Items);
