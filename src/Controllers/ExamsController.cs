/*
 * Returns one exam plan with a filtered, paged list of its sessions, each enriched with exam
 * rooms, room invigilators and a roster count. Paging inputs are clamped and the allocation filter
 * is validated first. The plan header is then loaded, with non-managers limited to published
 * plans. The keyword and allocation filters narrow the session query, which is counted and then
 * paged. Separate queries load the plan's task ids, the room links for the page's sessions, room
 * details and room invigilators, and these are joined in memory through lookups.
 */
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Persistence;
using Jiaowu.Api.Infrastructure.Teaching;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

public sealed partial class ExamsController : ControllerBase
{
    [HttpGet("plans/{id:guid}")]
    public async Task<ActionResult> GetPlan(
        Guid id,
        [FromQuery] string? keyword,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 10,
        [FromQuery] string? allocation = null,
        CancellationToken cancellationToken = default)
    {
        page = Math.Max(1, page);
        // Page size is forced into 10..100, so 5 becomes 10 and 500 becomes 100; the default of 10
        // sits on the lower bound.
        pageSize = Math.Clamp(pageSize, 10, 100);
        keyword = Normalize(keyword);
        var normalizedAllocation = Normalize(allocation)?.ToLowerInvariant();
        // After Normalize and lower-casing, only "room", "invigilator" and "complete" are
        // accepted; a null value means no allocation filter.
        if (normalizedAllocation is not null and not ("room" or "invigilator" or "complete"))
        {
            return ValidationProblem("分配状态筛选值无效。");
        }

        var isManager = IsManager();
        // The publish check lives inside the query, so a non-manager asking for an unpublished
        // plan gets the same NotFound as for a missing id.
        var plan = await db.ExamPlans
            .AsNoTracking()
            .Where(x => x.Id == id && (isManager || x.Status == ExamPlanStatus.Published))
            .Select(x => new
            {
                x.Id,
                x.Name,
                x.AcademicTermId,
                TermName = x.AcademicTerm.Name,
                x.Status,
                x.Notes,
                x.PublishedAt,
                TotalSessionCount = x.Sessions.Count
            })
            .FirstOrDefaultAsync(cancellationToken);
        if (plan is null)
        {
            return NotFound();
        }

        var sessionsQuery = db.ExamSessions
            .AsNoTracking()
            .Where(x => x.ExamPlanId == id);

        if (keyword is not null)
        {
            // A session matches when the keyword is a substring of any one of the task number,
            // task name, course code or course name.
            sessionsQuery = sessionsQuery.Where(x =>
                x.TeachingTask.TaskNumber.Contains(keyword) ||
                x.TeachingTask.Name.Contains(keyword) ||
                x.TeachingTask.Course.Code.Contains(keyword) ||
                x.TeachingTask.Course.Name.Contains(keyword));
        }

        // "room" keeps sessions with neither room links nor a classroom. "invigilator" keeps
        // linked sessions where any linked room has too few invigilators, or unlinked sessions
        // whose own invigilators fall short. "complete" requires a room or classroom and every
        // requirement met. For example, with a required count of 2 and rooms holding 2 and 1
        // invigilators, the session matches "invigilator" but not "complete".
        sessionsQuery = normalizedAllocation switch
        {
            "room" => sessionsQuery.Where(x => !x.RoomLinks.Any() && x.ClassroomId == null),
            "invigilator" => sessionsQuery.Where(x =>
                (x.RoomLinks.Any() && x.RoomLinks.Any(link => link.ExamRoom.Invigilators.Count < x.RequiredInvigilatorCount)) ||
                (!x.RoomLinks.Any() && x.Invigilators.Count < x.RequiredInvigilatorCount)),
            "complete" => sessionsQuery.Where(x =>
                (x.RoomLinks.Any() || x.ClassroomId != null) &&
                ((x.RoomLinks.Any() && x.RoomLinks.All(link => link.ExamRoom.Invigilators.Count >= x.RequiredInvigilatorCount)) ||
                 (!x.RoomLinks.Any() && x.Invigilators.Count >= x.RequiredInvigilatorCount))),
            _ => sessionsQuery
        };

        var total = await sessionsQuery.CountAsync(cancellationToken);
        // An empty result still yields one page. With 25 sessions and a page size of 10, there are
        // 3 pages, and a requested page 7 is pulled back to 3. The clamped page is what the
        // response reports.
        var totalPages = Math.Max(1, (int)Math.Ceiling(total / (double)pageSize));
        page = Math.Min(page, totalPages);
        // The final Id tiebreak gives a total order, so Skip/Take pages neither overlap nor drop
        // sessions with equal date, period and task number.
        var rows = await sessionsQuery
            .OrderBy(item => item.ExamDate)
            .ThenBy(item => item.StartPeriod)
            .ThenBy(item => item.TeachingTask.TaskNumber)
            .ThenBy(item => item.Id)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(item => new
            {
                item.Id,
                item.TeachingTaskId,
                TaskNumber = item.TeachingTask.TaskNumber,
                TaskName = item.TeachingTask.Name,
                CourseCode = item.TeachingTask.Course.Code,
                CourseName = item.TeachingTask.Course.Name,
                item.ClassroomId,
                ClassroomName = item.Classroom != null ? item.Classroom.Name : null,
                BuildingName = item.Classroom != null ? item.Classroom.Building.Name : null,
                ClassroomCapacity = item.Classroom != null ? item.Classroom.Capacity : (int?)null,
                item.ExamDate,
                item.StartPeriod,
                item.PeriodCount,
                item.StartsAt,
                item.EndsAt,
                item.RequiredBuildingId,
                item.RequiredBuildingIds,
                RequiredBuildingName = item.RequiredBuilding != null ? item.RequiredBuilding.Name : null,
                item.RequiredInvigilatorCount,
                item.Notes,
                InvigilatorIds = item.Invigilators.Select(i => i.TeacherId),
                InvigilatorNames = item.Invigilators.Select(i => i.Teacher.Name)
            })
            .ToListAsync(cancellationToken);

        var sessionIds = rows.Select(x => x.Id).ToArray();
        // These task ids cover every session of the plan, ignoring keyword, allocation and paging.
        // A task appears once per session that uses it.
        var teachingTaskIds = await db.ExamSessions
            .AsNoTracking()
            .Where(x => x.ExamPlanId == id)
            .OrderBy(x => x.TeachingTaskId)
            .Select(x => x.TeachingTaskId)
            .ToListAsync(cancellationToken);
        // Only links for the current page's sessions are loaded. SeatCount counts just the seats
        // in that room assigned to that particular session.
        var examRoomSessionLinks = await db.ExamRoomSessions
            .AsNoTracking()
            .WhereIn(sessionIds, x => x.ExamSessionId)
            .Select(x => new
            {
                x.ExamRoomId,
                x.ExamSessionId,
                SeatCount = x.ExamRoom.Seats.Count(seat => seat.ExamSessionId == x.ExamSessionId)
            })
            .ToListAsync(cancellationToken);
        var roomIds = examRoomSessionLinks
            .Select(x => x.ExamRoomId)
            .Distinct()
            .ToArray();
        // SessionCount counts all of a room's session links, including sessions outside this page,
        // so IsShared reflects sharing across the whole data set.
        var roomRows = await db.ExamRooms
            .AsNoTracking()
            .WhereIn(roomIds, x => x.Id)
            .OrderBy(x => x.Classroom.Building.Name)
            .ThenBy(x => x.Classroom.Name)
            .ThenBy(x => x.Id)
            .Select(x => new
            {
                ExamRoomId = x.Id,
                x.ClassroomId,
                ClassroomName = x.Classroom.Name,
                BuildingName = x.Classroom.Building.Name,
                ClassroomCapacity = x.Classroom.Capacity,
                TotalSeatCount = x.Seats.Count,
                SessionCount = x.SessionLinks.Count
            })
            .ToListAsync(cancellationToken);
        // Ordering by teacher number, then name, fixes the order of each room's invigilator lists
        // below.
        var roomInvigilatorRows = await db.ExamRoomInvigilators
            .AsNoTracking()
            .WhereIn(roomIds, x => x.ExamRoomId)
            .OrderBy(x => x.Teacher.TeacherNumber)
            .ThenBy(x => x.Teacher.Name)
            .Select(x => new
            {
                x.ExamRoomId,
                x.TeacherId,
                TeacherName = x.Teacher.Name
            })
            .ToListAsync(cancellationToken);
        var linksByRoom = examRoomSessionLinks.ToLookup(x => x.ExamRoomId);
        var invigilatorsByRoom = roomInvigilatorRows.ToLookup(x => x.ExamRoomId);
        // Each room row is repeated once per linked session and keyed by session id. Rooms under a
        // session keep the building, classroom and id order from the room query. Id and name lists
        // are built from the same ordered rows, so equal positions refer to the same teacher.
        var roomsBySession = roomRows
            .SelectMany(x => linksByRoom[x.ExamRoomId], (x, link) => new
            {
                link.ExamSessionId,
                Room = new
                {
                    x.ExamRoomId,
                    x.ClassroomId,
                    x.ClassroomName,
                    x.BuildingName,
                    x.ClassroomCapacity,
                    x.TotalSeatCount,
                    link.SeatCount,
                    IsShared = x.SessionCount > 1,
                    InvigilatorIds = invigilatorsByRoom[x.ExamRoomId].Select(i => i.TeacherId).ToList(),
                    InvigilatorNames = invigilatorsByRoom[x.ExamRoomId].Select(i => i.TeacherName).ToList()
                }
            })
            .ToLookup(x => x.ExamSessionId, x => x.Room);
        // Roster rows are loaded only for the page's tasks, and each task's count is its number of
        // rows. Tasks with no rows get 0 through GetValueOrDefault below.
        var rosterCounts = (await TeachingTaskRosterQuery.LoadForTasksAsync(db, rows.Select(x => x.TeachingTaskId), cancellationToken))
            .GroupBy(x => x.TeachingTaskId)
            .ToDictionary(x => x.Key, x => x.Count());

        // A session with no room links gets an empty Rooms sequence, because a lookup returns an
        // empty group for a missing key.
        return Ok(new
        {
            plan.Id,
            plan.Name,
            plan.AcademicTermId,
            plan.TermName,
            plan.Status,
            plan.Notes,
            plan.PublishedAt,
            plan.TotalSessionCount,
            Total = total,
            Page = page,
            PageSize = pageSize,
            TeachingTaskIds = teachingTaskIds,
            Sessions = rows.Select(x => new
            {
                x.Id,
                x.TeachingTaskId,
                x.TaskNumber,
                x.TaskName,
                x.CourseCode,
                x.CourseName,
                x.ClassroomId,
                x.ClassroomName,
                x.BuildingName,
                x.ClassroomCapacity,
                x.ExamDate,
                x.StartPeriod,
                x.PeriodCount,
                x.StartsAt,
                x.EndsAt,
                x.RequiredBuildingId,
                x.RequiredBuildingIds,
                x.RequiredBuildingName,
                x.RequiredInvigilatorCount,
                x.Notes,
                x.InvigilatorIds,
                x.InvigilatorNames,
                Rooms = roomsBySession[x.Id],
                RosterCount = rosterCounts.GetValueOrDefault(x.TeachingTaskId)
            })
        });
    }
}
