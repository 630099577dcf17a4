using Jiaowu.Api.Domain.Academic;

namespace Jiaowu.Api.Infrastructure.Teaching;

public static class TeachingTaskHours
{
    /// <summary>
    /// Null when the weeks and weekly hours fit the course, else the message for the client. The
    /// scheduled hours (weekly hours times the inclusive week count) must equal the course's
    /// regular hours (total less practice) in Standard mode and may not exceed them otherwise.
    /// </summary>
    public static string? Validate(Course course, int startWeek, int endWeek, int weeklyHours, TeachingTaskSchedulingMode mode)
    {
        if (startWeek < 1 || endWeek < startWeek)
        {
            return "教学周范围无效。";
        }

        if (weeklyHours <= 0)
        {
            return "周学时必须大于 0。";
        }

        var scheduledHours = weeklyHours * (endWeek - startWeek + 1);
        var regularHours = course.TotalHours - course.PracticeHours;
        if (mode == TeachingTaskSchedulingMode.Standard ? scheduledHours != regularHours : scheduledHours > regularHours)
        {
            return $"周学时 × 周数 = {scheduledHours}，与课程理论学时 {regularHours} 不符。";
        }

        return null;
    }
}
