/*
 * Works out which classrooms are already in use on one date and period span within a term, so a
 * reservation can be checked against them. The date is first turned into a teaching week and
 * weekday. Six sources are then queried in turn on the same context without change tracking:
 * published schedule entries, published exam sessions, exam rooms, makeup exam sessions, scheduled
 * experiment sessions, and approved reservations. Each query is filtered to the term, the date or
 * week, and overlapping periods, and every classroom id found goes into one set.
 */
using Jiaowu.Api.Domain.Academic;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Infrastructure.Timetables;

/// <summary>
/// Combines raw schedule/reservation feeds and applies <see cref="FreeClassroomRules"/> for a single reservation date and span.
/// </summary>
public sealed class ClassroomReservationAvailabilityService(Persistence.AppDbContext db)
{
    /// <summary>
    /// Every query treats periods as half-open ranges. For a request with startPeriod 3 and
    /// periodCount 2, an entry at period 4 with count 2 overlaps, since 4 &lt; 5 and 3 &lt; 6. An
    /// entry starting at period 5 does not, since 5 &lt; 5 fails. The set keeps each classroom
    /// once, even when several sources name it.
    /// </summary>
    public async Task<HashSet<Guid>> GetOccupiedClassroomIdsAsync(
        AcademicTerm term,
        DateOnly reservationDate,
        int startPeriod,
        int periodCount,
        Guid? excludedReservationId,
        CancellationToken cancellationToken)
    {
        var (week, dayOfWeek) = ResolveTeachingWeek(term, reservationDate);
        var occupied = new HashSet<Guid>();

        // The database query narrows schedule entries by weekday, week range and period overlap
        // only. The week pattern is checked in memory afterwards through FreeClassroomRules.
        var scheduleEntries = await db.ScheduleEntries.AsNoTracking()
            .Where(entry => entry.ClassroomId.HasValue
                && entry.SchedulePlan!.AcademicTermId == term.Id
                && entry.SchedulePlan.Status == SchedulePlanStatus.Published
                && entry.DayOfWeek == dayOfWeek
                && entry.StartWeek <= week
                && entry.EndWeek >= week
                && entry.StartPeriod < startPeriod + periodCount
                && startPeriod < entry.StartPeriod + entry.PeriodCount)
            .Select(entry => new { entry.ClassroomId, entry.WeekPattern, entry.StartPeriod, entry.PeriodCount })
            .ToListAsync(cancellationToken);
        foreach (var entry in scheduleEntries.Where(entry =>
                         FreeClassroomRules.MatchesWeek(entry.WeekPattern, week)
                         && FreeClassroomRules.PeriodsOverlap(startPeriod, periodCount, entry.StartPeriod, entry.PeriodCount)))
        {
            // The null-forgiving operator holds because the query kept only entries with a
            // classroom.
            occupied.Add(entry.ClassroomId!.Value);
        }

        var examSessionClassroomIds = await db.ExamSessions.AsNoTracking()
            .Where(session => session.ClassroomId.HasValue
                && session.ExamPlan!.AcademicTermId == term.Id
                && session.ExamPlan.Status == ExamPlanStatus.Published
                && session.ExamDate == reservationDate
                && session.StartPeriod < startPeriod + periodCount
                && startPeriod < session.StartPeriod + session.PeriodCount)
            .Select(session => session.ClassroomId!.Value)
            .ToListAsync(cancellationToken);
        occupied.UnionWith(examSessionClassroomIds);

        var examRoomClassroomIds = await db.ExamRooms.AsNoTracking()
            .Where(room => room.ExamPlan!.AcademicTermId == term.Id
                && room.ExamPlan.Status == ExamPlanStatus.Published
                && room.ExamDate == reservationDate
                && room.StartPeriod < startPeriod + periodCount
                && startPeriod < room.StartPeriod + room.PeriodCount)
            .Select(room => room.ClassroomId)
            .ToListAsync(cancellationToken);
        occupied.UnionWith(examRoomClassroomIds);

        var makeupClassroomIds = await db.MakeupExamSessions.AsNoTracking()
            .Where(session => session.ClassroomId.HasValue
                && session.MakeupExamPlan!.AcademicTermId == term.Id
                && session.MakeupExamPlan.Status == MakeupExamPlanStatus.Published
                && session.ExamDate == reservationDate
                && session.StartPeriod < startPeriod + periodCount
                && startPeriod < session.StartPeriod + session.PeriodCount)
            .Select(session => session.ClassroomId!.Value)
            .ToListAsync(cancellationToken);
        occupied.UnionWith(makeupClassroomIds);

        // Experiment sessions reach their term through the project's teaching task. They count
        // only while the session is Scheduled and the project is not Closed.
        var experimentClassroomIds = await db.ExperimentSessions.AsNoTracking()
            .Where(session => session.ExperimentProject!.TeachingTask!.AcademicTermId == term.Id
                && session.ExperimentProject.Status != ExperimentProjectStatus.Closed
                && session.Status == ExperimentSessionStatus.Scheduled
                && session.SessionDate == reservationDate
                && session.StartPeriod < startPeriod + periodCount
                && startPeriod < session.StartPeriod + session.PeriodCount)
            .Select(session => session.ClassroomId)
            .ToListAsync(cancellationToken);
        occupied.UnionWith(experimentClassroomIds);

        var reservationQuery = db.ClassroomReservations.AsNoTracking()
            .Where(reservation => reservation.AcademicTermId == term.Id
                && reservation.Status == ClassroomReservationStatus.Approved
                && reservation.ReservationDate == reservationDate
                && reservation.StartPeriod < startPeriod + periodCount
                && startPeriod < reservation.StartPeriod + reservation.PeriodCount);
        // Passing the id of an existing reservation lets it be checked again without it blocking
        // its own classroom.
        if (excludedReservationId.HasValue)
        {
            reservationQuery = reservationQuery.Where(reservation => reservation.Id != excludedReservationId.Value);
        }

        var reservationClassroomIds = await reservationQuery
            .Select(reservation => reservation.ClassroomId)
            .ToListAsync(cancellationToken);
        occupied.UnionWith(reservationClassroomIds);

        return occupied;
    }

    public static (int Week, int DayOfWeek) ResolveTeachingWeek(AcademicTerm term, DateOnly date)
    {
        // Shifts the term start back to the Monday of its week. Sunday (0) goes back (0+6)%7 = 6
        // days, and Monday (1) goes back 0.
        var termStartMonday = term.StartDate.AddDays(-(((int)term.StartDate.DayOfWeek + 6) % 7));
        // Week 1 is the week that contains the term start. If the term starts on a Wednesday, the
        // Monday after it is 7 days past termStartMonday, which gives week 2.
        var week = (date.DayNumber - termStartMonday.DayNumber) / 7 + 1;
        // Renumbers the .NET weekday so that Monday is 1 and Sunday is 7. For example, Sunday (0)
        // becomes ((0+6)%7)+1 = 7.
        var dayOfWeek = ((int)date.DayOfWeek + 6) % 7 + 1;
        return (week, dayOfWeek);
    }
}
