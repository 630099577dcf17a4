using Jiaowu.Api.Domain.Academic;

namespace Jiaowu.Api.Contracts;

/// <summary>
/// What a teaching task answer says about how the task was made.
/// </summary>
public static class TeachingTaskDto
{
    public const TeachingTaskProductionPath PublicCourseTaskProductionPath = TeachingTaskProductionPath.PublicCourseProduction;

    /// <summary>
    /// A public-course task made on its own, neither through public-course production nor from a
    /// normal task.
    /// </summary>
    public static bool IsLegacyStandalonePublicCourseTask(TeachingTask task) =>
        task.IsPublicCourseTask && task.SourceNormalTaskId is null && task.ProductionPath != PublicCourseTaskProductionPath;
}
