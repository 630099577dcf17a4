/*
 * Immutable records that group the term, college, major and class options into one timetable
 * options response. Each option is identified by a Guid.
 */
using System;
using System.Collections.Generic;
using Jiaowu.Api.Domain.Academic;

namespace Jiaowu.Api.Controllers
{
    public sealed record TimetableOptionsResponse(
        IReadOnlyList<TimetableTermOption> Terms,
        IReadOnlyList<TimetableCollegeOption> Colleges,
        IReadOnlyList<TimetableMajorOption> Majors,
        IReadOnlyList<TimetableClassOption> Classes);

    /// <summary>
    /// The record does not check that StartDate precedes EndDate, or how the three flags relate to
    /// each other.
    /// </summary>
    public sealed record TimetableTermOption(
        Guid Id,
        string Name,
        string AcademicYear,
        TermSeason Season,
        DateOnly StartDate,
        DateOnly EndDate,
        bool IsCurrent,
        bool IsArchived,
        bool HasPublishedTimetable);

    public sealed record TimetableCollegeOption(
        Guid Id,
        string Code,
        string Name);

    /// <summary>
    /// CollegeId is a bare Guid; nothing here checks that it matches an entry in Colleges.
    /// </summary>
    public sealed record TimetableMajorOption(
        Guid Id,
        string Code,
        string Name,
        Guid CollegeId);
}
