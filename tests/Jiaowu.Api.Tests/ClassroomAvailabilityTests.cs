/*
 * Tests how free and occupied classrooms are worked out. It covers the pure rules for week
 * patterns and period spans, and the mapping of a calendar date to a teaching week and weekday. It
 * also covers the database query that gathers occupied rooms from schedules, exams, make-up exams,
 * experiments and reservations. The last test seeds one source per room, so the expected set of
 * occupied rooms shows which sources and statuses count.
 */
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Timetables;

namespace Jiaowu.Api.Tests;

public sealed class ClassroomAvailabilityTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    [Fact]
    public void Rules_match_week_patterns_and_half_open_period_spans()
    {
        // Week 3 is odd and week 4 is even. An undefined pattern value such as 9 matches no week.
        Assert.Equal([true, true, false, true, false], new[]
        {
            FreeClassroomRules.MatchesWeek(WeekPattern.All, 3), FreeClassroomRules.MatchesWeek(WeekPattern.Odd, 3),
            FreeClassroomRules.MatchesWeek(WeekPattern.Odd, 4), FreeClassroomRules.MatchesWeek(WeekPattern.Even, 4),
            FreeClassroomRules.MatchesWeek((WeekPattern)9, 4)
        });
        // A span is a start plus a count, read half-open. Periods 3-4 meet period 4, but [3,5)
        // ends where [5,6) begins, so those two do not overlap.
        Assert.True(FreeClassroomRules.PeriodsOverlap(3, 2, 4, 1));
        Assert.False(FreeClassroomRules.PeriodsOverlap(3, 2, 5, 1));
    }

    [Fact]
    public void Teaching_weeks_start_on_the_monday_of_the_term_start_and_days_run_monday_1_to_sunday_7()
    {
        // The term starts on a Wednesday, so week 1 begins on the Monday two days earlier, and
        // that Monday already counts as week 1 day 1. The Sunday after is week 1 day 7, and the
        // Thursday of the following week is week 2 day 4.
        var term = new AcademicTerm { StartDate = new DateOnly(2026, 9, 2) };

        Assert.Equal((1, 1), ClassroomReservationAvailabilityService.ResolveTeachingWeek(term, new DateOnly(2026, 8, 31)));
        Assert.Equal((1, 7), ClassroomReservationAvailabilityService.ResolveTeachingWeek(term, new DateOnly(2026, 9, 6)));
        Assert.Equal((2, 4), ClassroomReservationAvailabilityService.ResolveTeachingWeek(term, new DateOnly(2026, 9, 10)));
    }

    [Fact]
    public async Task Occupied_rooms_come_from_every_published_source_overlapping_the_date_and_periods()
    {
        var term = await api.Term();
        var task = await api.TeachingTask((await api.Course((await api.College()).Id)).Id, term.Id);
        var rooms = new List<Guid>();
        // Nine bare rooms, indexed 0-8, one for each occupancy case below.
        for (var i = 0; i < 9; i++)
        {
            rooms.Add((await api.Add(new Classroom { Building = new Building { Campus = new Campus() } })).Id);
        }

        // 2026-09-14 is the Monday of week 3; the request takes periods 3 and 4.
        var date = new DateOnly(2026, 9, 14);
        var schedule = await api.Add(new SchedulePlan { AcademicTermId = term.Id, Status = SchedulePlanStatus.Published });
        // Room 0 is taught every week in periods 4-5, which overlaps period 4. Room 1 is taught
        // only in even weeks, and week 3 is odd, so it stays free.
        foreach (var (room, pattern, start) in new[] { (0, WeekPattern.All, 4), (1, WeekPattern.Even, 3) })
        {
            await api.Add(new ScheduleEntry
            {
                SchedulePlanId = schedule.Id, TeachingTaskId = task.Id, ClassroomId = rooms[room], DayOfWeek = 1,
                StartWeek = 1, EndWeek = 16, WeekPattern = pattern, StartPeriod = start, PeriodCount = 2
            });
        }

        // Only an exam session of a Published plan counts; room 3's Draft plan leaves it free.
        foreach (var (room, status) in new[] { (2, ExamPlanStatus.Published), (3, ExamPlanStatus.Draft) })
        {
            await api.Add(new ExamSession
            {
                ExamPlan = new ExamPlan { AcademicTermId = term.Id, Status = status }, TeachingTaskId = task.Id, ClassroomId = rooms[room],
                ExamDate = date, StartPeriod = 3, PeriodCount = 1
            });
        }

        // The exam room's periods 1-3 reach period 3, so room 4 is occupied.
        await api.Add(new ExamRoom
        {
            ExamPlan = new ExamPlan { AcademicTermId = term.Id, Status = ExamPlanStatus.Published },
            ClassroomId = rooms[4], ExamDate = date, StartPeriod = 1, PeriodCount = 3
        });
        // The make-up exam's periods 4-5 overlap period 4, so room 5 is occupied.
        await api.Add(new MakeupExamSession
        {
            MakeupExamPlan = new MakeupExamPlan { AcademicTermId = term.Id, Status = MakeupExamPlanStatus.Published }, TeachingTaskId = task.Id,
            ClassroomId = rooms[5], ExamDate = date, StartPeriod = 4, PeriodCount = 2
        });
        // A scheduled session of a published experiment project in periods 3-4 occupies room 6.
        await api.Add(new ExperimentSession
        {
            ExperimentProject = new ExperimentProject { TeachingTaskId = task.Id, Status = ExperimentProjectStatus.Published },
            Status = ExperimentSessionStatus.Scheduled, ClassroomId = rooms[6], SessionDate = date, StartPeriod = 3, PeriodCount = 2
        });
        var reservations = new List<ClassroomReservation>();
        // Rooms 7 and 8 both get approved reservations for the same periods; room 7's reservation
        // is reservations[0].
        foreach (var room in new[] { 7, 8 })
        {
            reservations.Add(await api.Add(new ClassroomReservation
            {
                AcademicTermId = term.Id, ClassroomId = rooms[room], Status = ClassroomReservationStatus.Approved,
                ReservationDate = date, StartPeriod = 3, PeriodCount = 2
            }));
        }

        // Passing reservations[0].Id leaves that reservation out of the check, so room 7 stays
        // free while room 8 is occupied.
        var occupied = await api.Db(db => new ClassroomReservationAvailabilityService(db)
            .GetOccupiedClassroomIdsAsync(term, date, 3, 2, reservations[0].Id, CancellationToken.None));

        // Rooms 0, 2, 4, 5, 6 and 8 are occupied; rooms 1, 3 and 7 are free. Both sides are sorted
        // because the query's order is not asserted.
        Assert.Equal(new[] { 0, 2, 4, 5, 6, 8 }.Select(i => rooms[i]).Order(), occupied.Order());
    }
}
