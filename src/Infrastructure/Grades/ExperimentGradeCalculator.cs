using Jiaowu.Api.Domain.Academic;

namespace Jiaowu.Api.Infrastructure.Grades;

public static class ExperimentGradeCalculator
{
    /// <summary>
    /// A scoring scheme needs at least one item, item weights summing to 100 and a project
    /// contribution weight above 0.
    /// </summary>
    public static bool AreWeightsValid(decimal contributionWeight, decimal passScore, IReadOnlyCollection<ExperimentGradeItem> items) =>
        items.Count > 0 && items.Sum(x => x.Weight) == 100m && contributionWeight > 0;
}
