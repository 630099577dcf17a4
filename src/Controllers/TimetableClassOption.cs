/*
 * Bundles an id, code, name, grade, major, college and published-timetable flag into one value.
 */
namespace Jiaowu.Api.Controllers;

/// <summary>
/// Records compare by value across all nine members.
/// </summary>
public sealed record TimetableClassOption(
    Guid Id,
    string Code,
    string Name,
    int Grade,
    Guid MajorId,
    string MajorName,
    Guid CollegeId,
    string CollegeName,
    bool HasPublishedTimetable);
