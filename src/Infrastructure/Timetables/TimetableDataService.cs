/*
 * Builds the timetable for one resource in a term and schedule plan: a student, a class cohort, a
 * teacher, or the signed-in member's own student record under PublicTick. GetScheduleAsync checks
 * login and data scope for the two student-facing types and resolves the term and plan. It loads
 * lessons through one of three EF Core filters, merges experiment sessions and published flexible
 * courses into the Student view only, then appends published exam sessions by a route chosen per
 * resource type. Experiment and exam rows pass through projection records before MapToEntryDto or
 * an inline mapping turns them into TimetableEntryDto. The result is TimetableData holding entries
 * sorted by week, day and period, plus the term, plan, slots, student, flexible courses and a
 * separate exam list.
 */
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Domain.Education;
using Jiaowu.Api.Infrastructure.DataPermissions;
using Jiaowu.Api.Infrastructure.Tenants;
using Jiaowu.Api.Infrastructure.TeachingTasks;
using Jiaowu.Api.Infrastructure.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Jiaowu.Api.Web.Endpoints.Timetable;
using Jiaowu.ScheduleConfiguration;

namespace Jiaowu.Api.Infrastructure.Timetables;

public sealed partial class TimetableDataService
{
    /// <summary>
    /// Intermediate shape for an experiment session joined to its project, teaching task, location
    /// and date. It is flattened into a TimetableEntryDto after the query runs, where SessionDate
    /// is turned into a weekday and a term week.
    /// </summary>
    private sealed record ExperimentSessionProjection(
        Guid Id,
        Guid ExperimentProjectId,
        string ProjectCode,
        string ProjectName,
        ExperimentArrangementMode ArrangementMode,
        Guid TeachingTaskId,
        string TaskNumber,
        string TaskName,
        string CourseCode,
        string CourseName,
        List<string> TeacherNames,
        List<string> ClassNames,
        string ClassroomName,
        string BuildingName,
        string CampusName,
        DateOnly SessionDate,
        int StartPeriod,
        int PeriodCount,
        string Notes,
        DateTime UpdatedAt);

    /// <summary>
    /// resourceId means a student id for Student and a classroom id for ClassCohort. For any other
    /// type, PublicTick included, the lesson filter compares it with teacher ids. For Student and
    /// PublicTick the student argument is replaced by a loaded record; for other types it passes
    /// through to the result unchanged. allowUnpublishedPlan relaxes only the Student
    /// published-plan check. Failed checks throw AppException with 401, 404, 400 or 403.
    /// </summary>
    public async Task<TimetableData> GetScheduleAsync(
        TimetableResourceType resourceType,
        Guid resourceId,
        Guid? studentId,
        Guid? academicTermId,
        Guid? schedulePlanId,
        bool allowUnpublishedPlan,
        TimetableStudentDto? student,
        CancellationToken cancellationToken)
    {
        // Anonymous callers get 401 before the scope check. The student is loaded by resourceId,
        // with ClassroomName set to an empty string when the classroom row is not found, and an
        // unknown id gives 404.
        if (resourceType == TimetableResourceType.Student)
        {
            if (tenantContext.Membership is null) throw new AppException(StatusCodes.Status401Unauthorized, "学生课表必须登录后查看。");
            dataScopeResolver.RequireStudentScope(TimetableDataService.TimetableResources.ResourceStudent, scopeMode);
            student = await dbContext.Students.Where(x => x.Id == resourceId).Select(x => new TimetableStudentDto { Id = x.Id, StudentNumber = x.StudentNumber, Name = x.Name, ClassroomName = dbContext.Classrooms.Where(c => c.Id == x.ClassroomId).Select(c => c.Name).FirstOrDefault() ?? "" }).FirstOrDefaultAsync(cancellationToken) ?? throw new AppException(StatusCodes.Status404NotFound, "学生不存在。");
        }
        // PublicTick does not use resourceId to find the student. It checks scope against the
        // PublicCourse permission resource, then takes the student whose UserId equals the
        // signed-in member's, so a member with no bound student gets 404.
        if (resourceType == TimetableResourceType.PublicTick)
        {
            if (tenantContext.Membership is null) throw new AppException(StatusCodes.Status401Unauthorized, "请先登录。");
            dataScopeResolver.RequireStudentScope(new DataResourceDescriptor(DataPermissionResource.PublicCourse.Code, DataPermissionResource.PublicCourse.Name, DataPermissionResource.PublicCourse.CapabilityKinds.ToArray()), scopeMode);
            student = await dbContext.Students.Where(x => x.UserId == tenantContext.Membership.UserId).Select(x => new TimetableStudentDto { Id = x.Id, StudentNumber = x.StudentNumber, Name = x.Name, ClassroomName = dbContext.Classrooms.Where(c => c.Id == x.ClassroomId).Select(c => c.Name).FirstOrDefault() ?? "" }).FirstOrDefaultAsync(cancellationToken) ?? throw new AppException(StatusCodes.Status404NotFound, "请先绑定学生账号。");
        }
        var term = await GetTermAsync(academicTermId, cancellationToken);
        // An explicit plan id wins; otherwise the term's current plan is used. When a plan id is
        // resolved, its plan must belong to the same term, or the call fails with 400.
        var resolvedPlanId = schedulePlanId ?? term.CurrentPlanId;
        var plan = await GetPlanAsync(resolvedPlanId, cancellationToken);
        if (resolvedPlanId.HasValue && plan.AcademicTermId != term.Id) throw new AppException(StatusCodes.Status400BadRequest, "课程表与学期不匹配。");
        // Only the Student type refuses a plan that is not Published, and only when a plan was
        // found and allowUnpublishedPlan is false; the other types are not checked here.
        if (resourceType == TimetableResourceType.Student && plan is not null && !allowUnpublishedPlan && plan.Status != PublicationStatus.Published) throw new AppException(StatusCodes.Status403Forbidden, "课程表尚未发布。");
        // Slots are loaded once, used below to build the exam slot lookup, and returned in
        // TimetableData.
        var slots = await GetSlotsAsync(cancellationToken);
        // Kept as an IQueryable so it runs as a subquery inside the Student lesson query rather
        // than loading ids first. It keeps this term's selections for resourceId that are Selected
        // and not soft-deleted.
        var selectedTaskIds = dbContext.StudentCourseSelections.Where(x => x.AcademicTermId == term.Id && x.StudentId == resourceId && x.Status == SelectionStatus.Selected && !x.IsDeleted).Select(x => x.TeachingTaskId);
        // Lessons are filtered by term, not by plan. Student matches the selected task ids,
        // ClassCohort matches the task's classrooms, and every other type matches the lesson's
        // teacher assignments against resourceId. All three projections are identical: lookups
        // that find nothing become empty strings, the lesson week fills both week positions with
        // WeekPattern.All, and experiment fields are null with the flag false. A class label is
        // class name, space, grade name, class name again, so class "C2" in grade "G1" gives "C2
        // G1C2".
        var entries = resourceType == TimetableResourceType.Student ? await dbContext.Lessons.Where(x => x.AcademicTermId == term.Id).Where(x => selectedTaskIds.Contains(x.TeachingTaskId)).OrderBy(x => x.WeekNumber).ThenBy(x => x.DayOfWeek).ThenBy(x => x.PeriodNumber).Select(x => new TimetableEntryDto(x.Id, x.TeachingTaskId, x.TeachingTask.TaskNumber, x.TeachingTask.Name, x.TeachingTask.Course.Code, x.TeachingTask.Course.Name, dbContext.TaskTeachers.Where(t => t.TeachingTaskId == x.TeachingTaskId).Join(dbContext.Teachers, t => t.TeacherId, teacher => teacher.Id, (_, teacher) => teacher.Name).ToList(), x.TeachingTask.Classrooms.Join(dbContext.Classrooms, tc => tc.ClassroomId, c => c.Id, (_, c) => c.Name + " " + (dbContext.Grades.Where(y => y.Id == c.GradeId).Select(y => y.Name).FirstOrDefault() ?? "") + c.Name).ToList(), dbContext.Classrooms.Where(c => c.Id == x.ClassroomId).Select(c => c.Name).FirstOrDefault() ?? "", dbContext.Classrooms.Where(c => c.Id == x.ClassroomId).Join(dbContext.Buildings, c => c.BuildingId, b => b.Id, (c, b) => b.Name).FirstOrDefault() ?? "", dbContext.Classrooms.Where(c => c.Id == x.ClassroomId).Join(dbContext.Buildings, c => c.BuildingId, b => b.Id, (c, b) => b.CampusId).Join(dbContext.Campuses, cb => cb, p => p.Id, (_, p) => p.Name).FirstOrDefault() ?? "", x.DayOfWeek, x.PeriodNumber, x.PeriodCount, x.WeekNumber, x.WeekNumber, Jiaowu.Api.Domain.Academic.WeekPattern.All, x.Notes, x.TeachingTask.ExperimentRequired, x.TeachingTask.AssetRequirements, (DateOnly?)null, x.UpdatedAt, false, (Guid?)null, (string?)null, (string?)null, (DateOnly?)null, (ExperimentArrangementMode?)null, x.Kind, x.OccurrenceIndex)).ToListAsync(cancellationToken) : resourceType == TimetableResourceType.ClassCohort ? await dbContext.Lessons.Where(x => x.AcademicTermId == term.Id).Where(x => x.TeachingTask.Classrooms.Any(c => c.ClassroomId == resourceId)).OrderBy(x => x.WeekNumber).ThenBy(x => x.DayOfWeek).ThenBy(x => x.PeriodNumber).Select(x => new TimetableEntryDto(x.Id, x.TeachingTaskId, x.TeachingTask.TaskNumber, x.TeachingTask.Name, x.TeachingTask.Course.Code, x.TeachingTask.Course.Name, dbContext.TaskTeachers.Where(t => t.TeachingTaskId == x.TeachingTaskId).Join(dbContext.Teachers, t => t.TeacherId, teacher => teacher.Id, (_, teacher) => teacher.Name).ToList(), x.TeachingTask.Classrooms.Join(dbContext.Classrooms, tc => tc.ClassroomId, c => c.Id, (_, c) => c.Name + " " + (dbContext.Grades.Where(y => y.Id == c.GradeId).Select(y => y.Name).FirstOrDefault() ?? "") + c.Name).ToList(), dbContext.Classrooms.Where(c => c.Id == x.ClassroomId).Select(c => c.Name).FirstOrDefault() ?? "", dbContext.Classrooms.Where(c => c.Id == x.ClassroomId).Join(dbContext.Buildings, c => c.BuildingId, b => b.Id, (c, b) => b.Name).FirstOrDefault() ?? "", dbContext.Classrooms.Where(c => c.Id == x.ClassroomId).Join(dbContext.Buildings, c => c.BuildingId, b => b.Id, (c, b) => b.CampusId).Join(dbContext.Campuses, cb => cb, p => p.Id, (_, p) => p.Name).FirstOrDefault() ?? "", x.DayOfWeek, x.PeriodNumber, x.PeriodCount, x.WeekNumber, x.WeekNumber, Jiaowu.Api.Domain.Academic.WeekPattern.All, x.Notes, x.TeachingTask.ExperimentRequired, x.TeachingTask.AssetRequirements, (DateOnly?)null, x.UpdatedAt, false, (Guid?)null, (string?)null, (string?)null, (DateOnly?)null, (ExperimentArrangementMode?)null, x.Kind, x.OccurrenceIndex)).ToListAsync(cancellationToken) : await dbContext.Lessons.Where(x => x.AcademicTermId == term.Id).Where(x => x.TeacherAssignments.Any(t => t.TeacherId == resourceId)).OrderBy(x => x.WeekNumber).ThenBy(x => x.DayOfWeek).ThenBy(x => x.PeriodNumber).Select(x => new TimetableEntryDto(x.Id, x.TeachingTaskId, x.TeachingTask.TaskNumber, x.TeachingTask.Name, x.TeachingTask.Course.Code, x.TeachingTask.Course.Name, dbContext.TaskTeachers.Where(t => t.TeachingTaskId == x.TeachingTaskId).Join(dbContext.Teachers, t => t.TeacherId, teacher => teacher.Id, (_, teacher) => teacher.Name).ToList(), x.TeachingTask.Classrooms.Join(dbContext.Classrooms, tc => tc.ClassroomId, c => c.Id, (_, c) => c.Name + " " + (dbContext.Grades.Where(y => y.Id == c.GradeId).Select(y => y.Name).FirstOrDefault() ?? "") + c.Name).ToList(), dbContext.Classrooms.Where(c => c.Id == x.ClassroomId).Select(c => c.Name).FirstOrDefault() ?? "", dbContext.Classrooms.Where(c => c.Id == x.ClassroomId).Join(dbContext.Buildings, c => c.BuildingId, b => b.Id, (c, b) => b.Name).FirstOrDefault() ?? "", dbContext.Classrooms.Where(c => c.Id == x.ClassroomId).Join(dbContext.Buildings, c => c.BuildingId, b => b.Id, (c, b) => b.CampusId).Join(dbContext.Campuses, cb => cb, p => p.Id, (_, p) => p.Name).FirstOrDefault() ?? "", x.DayOfWeek, x.PeriodNumber, x.PeriodCount, x.WeekNumber, x.WeekNumber, Jiaowu.Api.Domain.Academic.WeekPattern.All, x.Notes, x.TeachingTask.ExperimentRequired, x.TeachingTask.AssetRequirements, (DateOnly?)null, x.UpdatedAt, false, (Guid?)null, (string?)null, (string?)null, (DateOnly?)null, (ExperimentArrangementMode?)null, x.Kind, x.OccurrenceIndex)).ToListAsync(cancellationToken);
        // Flexible courses and experiment sessions are merged only into the Student view.
        var shouldMergePublishedIntents = resourceType == TimetableResourceType.Student;
        // The PublicTick student id is captured before student is cleared, because the PublicTick
        // exam lookup further down still needs it.
        var publicTickStudentId = student?.Id;
        if (resourceType == TimetableResourceType.PublicTick)
        {
            // Clearing student means the PublicTick result does not carry the bound student record
            // in TimetableData.
            student = null;
        }

        // Published flexible courses for the term, resolved plan and resourceId are copied field
        // for field into FlexibleCourseDto. The last published lesson and experiment session ids
        // are turned into strings; non-Student views get an empty list.
        var flexibleCourses = shouldMergePublishedIntents ? (await flexibleCourseService.GetPublishedCoursesAsync(term.Id, resolvedPlanId, resourceId, cancellationToken)).Select(x => new FlexibleCourseDto { StableKey = x.StableKey, Title = x.Title, Subtitle = x.Subtitle, Kind = x.Kind, Status = x.Status, Source = x.Source, DayOfWeek = x.DayOfWeek, SlotPeriodNumber = x.SlotPeriodNumber, PeriodCount = x.PeriodCount, Backend = x.Backend, BindingStatus = x.BindingStatus, ExperimentRequired = x.ExperimentRequired, AssetRequirementCodes = x.AssetRequirementCodes, ActivityType = x.ActivityType, ApprovalStatus = x.ApprovalStatus, PublicationStatus = x.PublicationStatus, InputFingerprint = x.InputFingerprint, ConfigSnapshotHash = x.ConfigSnapshotHash, DraftVersion = x.DraftVersion, RequestTraceId = x.RequestTraceId, PublicTickGridVersion = x.PublicTickGridVersion, LessonId = x.LastPublishedTarget.LessonId?.ToString(), ExperimentSessionId = x.LastPublishedTarget.ExperimentSessionId.ToString() }).ToList() : [];
        // Each key is the lesson id string when present, else the experiment session id string,
        // with blank keys dropped. An experiment row is skipped when its preview key is in this
        // set. A preview key is "lesson:", then the lesson id or teaching task id, then ":" and
        // the planned start date packed as year*10000+month*100+day (month 9, day 2 adds 902), or
        // nothing when no planned date exists.
        var publishedIntentKeys = flexibleCourses.Select(x => x.LessonId ?? x.ExperimentSessionId).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!).ToHashSet();
        // Sessions in this term with a teaching task are joined to same-term projects of the
        // resolved plan (any plan when none) that are not Draft or have a version above 0.
        // Classroom and building are left joins. The query only runs for Student, so only the
        // participant check filters rows. The lesson is found through the session's first
        // experiment task, whose CourseScheduleId must equal a TeachingTaskLesson's
        // TeacherAssignmentId. The task id comes from that lesson, else the project, else the
        // project's first task class; rows resolving to Guid.Empty are dropped.
        var experimentEntries = shouldMergePublishedIntents ? await (from session in dbContext.ExperimentSessions.Where(x => x.AcademicTermId == term.Id && x.TeachingTaskId != null)
                                              join project in dbContext.ExperimentProjects.Where(x => x.AcademicTermId == term.Id && (resolvedPlanId == null || x.SchedulePlanId == resolvedPlanId) && (x.Status != ExperimentProjectStatus.Draft || x.Version > 0)) on session.ExperimentProjectId equals project.Id
                                              join classroom in dbContext.Classrooms on session.ClassroomId equals classroom.Id into classroomGroup
                                              from classroom in classroomGroup.DefaultIfEmpty()
                                              join building in dbContext.Buildings on session.BuildingId equals building.Id into buildingGroup
                                              from building in buildingGroup.DefaultIfEmpty()
                                              where resourceType == TimetableResourceType.Student ? student != null && dbContext.ExperimentParticipants.Any(p => p.ExperimentSessionId == session.Id && p.StudentId == student.Id) : resourceType == TimetableResourceType.ClassCohort ? project.TaskClasses.Any(c => c.ClassroomId == resourceId) : project.TaskTeachers.Any(t => t.TeacherId == resourceId)
                                              let task = dbContext.ExperimentTasks.FirstOrDefault(x => x.ExperimentSessionId == session.Id)
                                              let lesson = task == null || task.CourseScheduleId == null ? null : dbContext.TeachingTaskLessons.FirstOrDefault(x => x.TeacherAssignmentId == task.CourseScheduleId.Value)
                                              let forcedGridScheduleId = dbContext.SchedulePlans.Where(x => x.Id == resolvedPlanId).Select(x => x.ForcedGridScheduleId).FirstOrDefault()
                                              let teachingTaskId = lesson != null ? lesson.TeachingTaskId : (project.TeachingTaskId != null ? project.TeachingTaskId.Value : project.TaskClasses.Select(c => c.TeachingTaskId).FirstOrDefault())
                                              where resourceType != TimetableResourceType.ClassCohort || task != null && task.CourseScheduleId != null && task.CourseScheduleId == forcedGridScheduleId
                                              join teachingTask in dbContext.TeachingTasks on teachingTaskId equals teachingTask.Id
                                              orderby project.ArrangementMode, lesson != null ? lesson.WeekNumber : 0, lesson != null ? (int)lesson.DayOfWeek : 99, lesson != null ? lesson.PeriodNumber : 99
                                              where teachingTaskId != Guid.Empty
                                              let previewKey = "lesson:" + (lesson != null ? lesson.Id.ToString() : teachingTaskId.ToString()) + ":" + ((project.PlannedStartDate == null ? "" : (project.PlannedStartDate.Value.Year * 10000 + project.PlannedStartDate.Value.Month * 100 + project.PlannedStartDate.Value.Day).ToString()) ?? "manual")
                                              where !publishedIntentKeys.Contains(previewKey)
                                              select new ExperimentSessionProjection(
                                                  (lesson != null ? lesson.Id : previewKey.GetHashCode() > 0 ? Guid.Parse("ffffffff-0000-0000-0000-" + Math.Abs(previewKey.GetHashCode()).ToString("x12")) : session.Id),
                                                  project.Id,
                                                  project.Code,
                                                  project.Name,
                                                  project.ArrangementMode,
                                                  teachingTask.Id,
                                                  teachingTask.TaskNumber,
                                                  teachingTask.Name,
                                                  teachingTask.Course.Code,
                                                  teachingTask.Course.Name,
                                                  lesson != null ? dbContext.TeachingTaskTeachers.Where(x => x.TeachingTaskLessonId == lesson.Id).Select(x => x.Teacher.Name).ToList() : dbContext.TaskTeachers.Where(x => x.TeachingTaskId == teachingTask.Id || project.TaskTeachers.Any(t => t.TeacherId == x.TeacherId)).Select(x => x.Teacher.Name).ToList(),
                                                  dbContext.TeachingTaskClassrooms.Where(x => x.TeachingTaskId == teachingTask.Id).Join(dbContext.Classrooms, tc => tc.ClassroomId, c => c.Id, (_, c) => c.Name + " " + (dbContext.Grades.Where(y => y.Id == c.GradeId).Select(y => y.Name).FirstOrDefault() ?? "") + c.Name).ToList(),
                                                  classroom == null ? "待绑定教室" : classroom.Name,
                                                  building == null ? null : building.Name,
                                                  building == null ? null : dbContext.Campuses.Where(x => x.Id == building.CampusId).Select(x => x.Name).FirstOrDefault() ?? "",
                                                  project.PlannedStartDate ?? (lesson != null ? dbContext.ScheduleTerms.Where(t => t.Id == term.Id).Select(t => t.MondayDate.AddDays(((lesson.WeekNumber - 1) * 7) + ((int)lesson.DayOfWeek - 1))).FirstOrDefault() : DateOnly.FromDateTime(session.ScheduledStartAt ?? project.UpdatedAt)),
                                                  lesson != null ? lesson.PeriodNumber : 1,
                                                  lesson != null ? lesson.PeriodCount : 1,
                                                  session.ParticipantScope + " · " + session.ExecutionType,
                                                  session.UpdatedAt
                                              )).ToListAsync(cancellationToken) : [];
        // Each experiment row's Id is the linked lesson id. Without a lesson, it is a GUID whose
        // last 12 hex digits come from the preview key's hash when that hash is positive, else the
        // session id. SessionDate is the project's planned start date. Failing that, it is the
        // term Monday plus (week−1)*7 + (day−1) from the lesson, so week 3, day 3 is Monday plus
        // 16 days. Otherwise it is the date of ScheduledStartAt or the project's UpdatedAt.
        // Without a lesson the row starts at period 1 and spans 1 period.
        if (shouldMergePublishedIntents)
        {
            // The term Monday is read again from ScheduleTerms with the null-forgiving operator,
            // so a term absent from that set throws NullReferenceException here.
            var termMonday = (await dbContext.ScheduleTerms.FirstOrDefaultAsync(x => x.Id == term.Id, cancellationToken)) !.MondayDate;
            // Sunday, 0 in .NET DayOfWeek, becomes 7; other days keep 1–6. Week is days since the
            // term Monday divided by 7, plus 1: 16 days gives 2 + 1 = week 3. Integer division
            // truncates toward zero, so a date up to six days before that Monday also lands in
            // week 1. Rows carry the experiment flag true, project id, code and name, the session
            // date, the arrangement mode, and Lecture kind with occurrence 1.
            entries.AddRange(experimentEntries.Select(x => new TimetableEntryDto(x.Id, x.TeachingTaskId, x.TaskNumber, x.TaskName, x.CourseCode, x.CourseName, x.TeacherNames, x.ClassNames, x.ClassroomName, x.BuildingName, x.CampusName, (int)(x.SessionDate.DayOfWeek == DayOfWeek.Sunday ? DayOfWeek.Sunday : x.SessionDate.DayOfWeek) == 0 ? 7 : (int)x.SessionDate.DayOfWeek, x.StartPeriod, x.PeriodCount, ((x.SessionDate.DayNumber - termMonday.DayNumber) / 7) + 1, ((x.SessionDate.DayNumber - termMonday.DayNumber) / 7) + 1, WeekPattern.All, x.Notes, false, null, null, x.UpdatedAt, true, x.ExperimentProjectId, x.ProjectCode, x.ProjectName, x.SessionDate, x.ArrangementMode, ScheduleEntryKind.Lecture, 1)));
        }
        // Exam entries go into entries and also into this separate list, which TimetableData
        // returns on its own. Each list gets its own DTO instances from a second mapping pass.
        var examEntries = new List<TimetableEntryDto>();
        if (resourceType == TimetableResourceType.Student)
        {
            // Student exams are published sessions of this term and resolved plan (any plan when
            // none) that are manual makeups or tied to a teaching task. A seated candidate row for
            // the same teaching task must name this student, directly by StudentId or, when
            // StudentId is null, by matching student number. The task is left-joined only for
            // non-makeup sessions; makeups use "EXAM-" plus the session id and a "补考" label. A
            // start hour below 11 gives period 1, else 3 (10:59 → 1, 11:00 → 3). Every exam spans
            // 2 periods with empty teacher and class lists.
            var studentExamQuery = from session in dbContext.ExamSessions
                                    where session.AcademicTermId == term.Id && session.Status == ExamSessionStatus.Published &&
                                        (resolvedPlanId == null || session.SchedulePlanId == resolvedPlanId) &&
                                        (session.Mode == ExamSessionMode.ManualMakeup || session.TeachingTaskId != null) &&
                                        dbContext.ExamCandidates.Any(x => x.ExamSessionId == session.Id && x.SeatNumber != null && x.TeachingTaskId == session.TeachingTaskId && (x.StudentId == resourceId || (x.StudentId == null && !String.IsNullOrWhiteSpace(x.StudentNumber) && dbContext.Students.Any(student => student.Id == resourceId && student.StudentNumber == x.StudentNumber))))
                                    from task in dbContext.TeachingTasks.Where(x => session.Mode != ExamSessionMode.ManualMakeup && session.TeachingTaskId != null && x.Id == session.TeachingTaskId).DefaultIfEmpty()
                                    from classroom in dbContext.Classrooms.Where(x => x.Id == session.ClassroomId).DefaultIfEmpty()
                                    from building in dbContext.Buildings.Where(x => classroom != null && x.Id == classroom.BuildingId).DefaultIfEmpty()
                                    from campus in dbContext.Campuses.Where(x => building != null && x.Id == building.CampusId).DefaultIfEmpty()
                                    select new ExamSessionProjection(
                                        session.Id,
                                        session.TeachingTaskId ?? Guid.Empty,
                                        session.Mode == ExamSessionMode.ManualMakeup ? "EXAM-" + session.Id : task!.TaskNumber,
                                        session.Name + " 考试",
                                        session.Mode == ExamSessionMode.ManualMakeup ? session.Name + " · 补考" : task!.Course.Name,
                                        session.Mode == ExamSessionMode.ManualMakeup ? "补考" : null,
                                        new List<string>(),
                                        new List<string>(),
                                        classroom == null ? "待安排考场" : classroom.Name,
                                        building == null ? "" : building.Name,
                                        campus == null ? "" : campus.Name,
                                        session.ExamDate,
                                        session.StartTime.Hours < 11 ? 1 : 3,
                                        2,
                                        session.UpdatedAt
                                    );
            var studentExamSessions = await studentExamQuery.ToListAsync(cancellationToken);
            // ToDictionary throws if two slots share a period number; MapToEntryDto reads the
            // exam's start and end slots from this lookup.
            var slotLookup = slots.ToDictionary(x => x.PeriodNumber);
            entries.AddRange(studentExamSessions.Select(x => MapToEntryDto(x, slotLookup)));
            examEntries = studentExamSessions.Select(x => MapToEntryDto(x, slotLookup)).ToList();
        }
        else if (resourceType == TimetableResourceType.PublicTick)
        {
            // The exam sessions where the student has a seat, loaded first and sent as an IN list
            // below.
            var seatedSessionIds = await dbContext.ExamCandidates.Where(x => x.StudentId == publicTickStudentId && x.SeatNumber != null).Select(x => x.ExamSessionId).ToListAsync(cancellationToken);
            
            // Same projection and period rule as the Student query, but membership comes only from
            // the preloaded seated session ids of the bound student. There is no student-number
            // fallback and no check that the candidate's teaching task matches the session's.
            var query = from session in dbContext.ExamSessions
                        where session.AcademicTermId == term.Id && session.Status == ExamSessionStatus.Published &&
                              (resolvedPlanId == null || session.SchedulePlanId == resolvedPlanId) &&
                              (session.Mode == ExamSessionMode.ManualMakeup || session.TeachingTaskId != null) &&
                              seatedSessionIds.Contains(session.Id)
                        from task in dbContext.TeachingTasks.Where(x => session.Mode != ExamSessionMode.ManualMakeup && session.TeachingTaskId != null && x.Id == session.TeachingTaskId).DefaultIfEmpty()
                        from classroom in dbContext.Classrooms.Where(x => x.Id == session.ClassroomId).DefaultIfEmpty()
                        from building in dbContext.Buildings.Where(x => classroom != null && x.Id == classroom.BuildingId).DefaultIfEmpty()
                        from campus in dbContext.Campuses.Where(x => building != null && x.Id == building.CampusId).DefaultIfEmpty()
                        select new ExamSessionProjection(
                            session.Id,
                            session.TeachingTaskId ?? Guid.Empty,
                            session.Mode == ExamSessionMode.ManualMakeup ? "EXAM-" + session.Id : task!.TaskNumber,
                            session.Name + " 考试",
                            session.Mode == ExamSessionMode.ManualMakeup ? session.Name + " · 补考" : task!.Course.Name,
                            session.Mode == ExamSessionMode.ManualMakeup ? "补考" : null,
                            new List<string>(),
                            new List<string>(),
                            classroom == null ? "待安排考场" : classroom.Name,
                            building == null ? "" : building.Name,
                            campus == null ? "" : campus.Name,
                            session.ExamDate,
                            session.StartTime.Hours < 11 ? 1 : 3,
                            2,
                            session.UpdatedAt
                        );

            var examSessions = await query.ToListAsync(cancellationToken);
            var slotLookup = slots.ToDictionary(x => x.PeriodNumber);
            entries.AddRange(examSessions.Select(x => MapToEntryDto(x, slotLookup)));
            examEntries = examSessions.Select(x => MapToEntryDto(x, slotLookup)).ToList();
        }
        else
        {
            // Published exams for teacher or classroom
            var rosterTaskIds = resourceType == TimetableResourceType.ClassCohort
                ? dbContext.TeachingTaskClassrooms.Where(x => x.ClassroomId == resourceId).Select(x => x.TeachingTaskId)
                : dbContext.TeachingTaskTeachers.Where(x => x.TeacherId == resourceId).Select(x => x.TeachingTaskId);

            // Sessions are inner-joined to their teaching task, so sessions without one drop out;
            // classroom, building and campus are left joins that fall back to empty strings.
            // Teacher names cover all TaskTeachers of the session's task. With a null CohortTaskId
            // a class label is grade, class, space, class ("G1C2 C2"); otherwise it is class,
            // space, grade, class ("C2 G1C2"). The filters applied afterwards check term, status
            // and roster but not the plan.
            var examRawQuery = from session in dbContext.ExamSessions
                               from task in dbContext.TeachingTasks.Where(x => x.Id == session.TeachingTaskId)
                               from classroom in dbContext.Classrooms.Where(x => x.Id == session.ClassroomId).DefaultIfEmpty()
                               from building in dbContext.Buildings.Where(x => classroom != null && x.Id == classroom.BuildingId).DefaultIfEmpty()
                               from campus in dbContext.Campuses.Where(x => building != null && x.Id == building.CampusId).DefaultIfEmpty()
                               select new
                               {
                                   // The whole session entity is carried so the term, status and
                                   // roster filters can run after the projection, and so its name,
                                   // date, start time and UpdatedAt can be read once loaded.
                                   Session = session,
                                   TaskNumber = task.TaskNumber,
                                   TaskName = task.Name,
                                   CourseCode = task.Course.Code,
                                   CourseName = task.Course.Name,
                                   TeacherNames = dbContext.TaskTeachers.Where(t => t.TeachingTaskId == session.TeachingTaskId!.Value)
                                        .Join(dbContext.Teachers, t => t.TeacherId, teacher => teacher.Id, (_, teacher) => teacher.Name)
                                        .ToList(),
                                   ClassNames = task.CohortTaskId == null
                                        ? task.Classrooms.Join(dbContext.Classrooms, tc => tc.ClassroomId, c => c.Id, (_, c) => (dbContext.Grades.Where(y => y.Id == c.GradeId).Select(y => y.Name).FirstOrDefault() ?? "") + c.Name + " " + c.Name).ToList()
                                        : task.Classrooms.Join(dbContext.Classrooms, tc => tc.ClassroomId, c => c.Id, (_, c) => c.Name + " " + (dbContext.Grades.Where(y => y.Id == c.GradeId).Select(y => y.Name).FirstOrDefault() ?? "") + c.Name).ToList(),
                                   ClassroomName = classroom == null ? "" : classroom.Name,
                                   BuildingName = building == null ? "" : building.Name,
                                   CampusName = campus == null ? "" : campus.Name
                               };

            // Filter candidates to ensure the target resource actually has the student/class enrolled
            var rawResults = await examRawQuery
                .Where(x => x.Session.AcademicTermId == term.Id && x.Session.Status == ExamSessionStatus.Published && x.Session.TeachingTaskId != null)
                .Where(x => rosterTaskIds.Contains(x.Session.TeachingTaskId!.Value))
                .ToListAsync(cancellationToken);

            // Group by ExamSession.Id and merge teacher and class names
            var groupedExams = rawResults.GroupBy(x => x.Session.Id).Select(group =>
            {
                // Scalar fields come from the first row of the group, while teacher and class
                // names are the distinct union across every row with that session id.
                // TeachingTaskId is non-null because of the earlier filter, and the start period
                // follows the same hour rule: under 11 gives 1, otherwise 3, over 2 periods.
                var first = group.First();
                return new ExamSessionProjection(
                    first.Session.Id,
                    first.Session.TeachingTaskId!.Value,
                    first.TaskNumber,
                    first.Session.Name + " 考试",
                    first.CourseName,
                    null,
                    group.SelectMany(x => x.TeacherNames).Distinct().ToList(),
                    group.SelectMany(x => x.ClassNames).Distinct().ToList(),
                    first.ClassroomName,
                    first.BuildingName,
                    first.CampusName,
                    first.Session.ExamDate,
                    first.Session.StartTime.Hours < 11 ? 1 : 3,
                    2,
                    first.Session.UpdatedAt
                );
            }).ToList();

            var slotLookup = slots.ToDictionary(x => x.PeriodNumber);
            entries.AddRange(groupedExams.Select(x => MapToEntryDto(x, slotLookup)));
            examEntries = groupedExams.Select(x => MapToEntryDto(x, slotLookup)).ToList();
        }
        // Entries are sorted by week, day and period with a stable sort, so ties keep insertion
        // order: lessons, then experiment rows, then exams. The fifth value is true only for a
        // Student view of the term's current plan. When publicTickSettings.UsesAnimation accepts
        // the plan, its UpdatedAt becomes a 17-digit yyyyMMddHHmmssfff token; otherwise it is
        // null.
        return new TimetableData(term, plan, slots, entries.OrderBy(x => x.WeekNumber).ThenBy(x => x.DayOfWeek).ThenBy(x => x.PeriodNumber).ToList(), shouldMergePublishedIntents && plan is not null && plan.Id == term.CurrentPlanId, plan is not null && publicTickSettings.UsesAnimation(plan) ? plan.UpdatedAt.ToString("yyyyMMddHHmmssfff") : null, student, flexibleCourses, examEntries);
    }

    /// <summary>
    /// Turns an exam projection into a two-period Exam entry with Sunday mapped to 7. The start and
    /// end slots are StartPeriod and StartPeriod + 1, so 3 reads slots 3 and 4. Both week positions
    /// are 0, the session date fills both date positions, and the label is "考试" with occurrence 1.
    /// The last two values add each slot's time ticks divided by TicksPerDay, as whole days, to
    /// 0001-01-01; a missing slot adds 0.
    /// </summary>
    private static TimetableEntryDto MapToEntryDto(ExamSessionProjection x, Dictionary<int, TimetableSlotDto> slotLookup)
    {
        var dayOfWeek = (int)(x.SessionDate.DayOfWeek == DayOfWeek.Sunday ? DayOfWeek.Sunday : x.SessionDate.DayOfWeek);
        if (dayOfWeek == 0) dayOfWeek = 7;

        var slotStart = slotLookup.TryGetValue(x.StartPeriod, out var s) ? s : null;
        var slotEnd = slotLookup.TryGetValue(x.StartPeriod + 2 - 1, out var e) ? e : null;

        return new TimetableEntryDto(
            x.Id,
            x.TeachingTaskId,
            x.TaskNumber,
            x.TaskName,
            x.CourseCode,
            x.CourseName,
            x.TeacherNames,
            x.ClassNames,
            x.ClassroomName,
            x.BuildingName,
            x.CampusName,
            dayOfWeek,
            x.StartPeriod,
            2,
            0,
            0,
            WeekPattern.All,
            x.Notes,
            false,
            null,
            x.SessionDate,
            x.UpdatedAt,
            false,
            null,
            null,
            null,
            x.SessionDate,
            null,
            ScheduleEntryKind.Exam,
            1,
            "考试",
            new DateOnly(1, 1, 1).AddDays((int)(slotStart?.StartTime.ToTimeSpan().Ticks / TimeSpan.TicksPerDay ?? 0)),
            new DateOnly(1, 1, 1).AddDays((int)(slotEnd?.EndTime.ToTimeSpan().Ticks / TimeSpan.TicksPerDay ?? 0))
        );
    }

    /// <summary>
    /// Same mapping as MapToEntryDto, but from a grouping. Only the group's first projection is
    /// read, and its own teacher and class name lists are deduplicated; other members of the group
    /// do not contribute.
    /// </summary>
    private static TimetableEntryDto MapClassExamEntryDto(IGrouping<Guid, ExamSessionProjection> group, Dictionary<int, TimetableSlotDto> slotLookup)
    {
        var first = group.First();
        var dayOfWeek = (int)(first.SessionDate.DayOfWeek == DayOfWeek.Sunday ? DayOfWeek.Sunday : first.SessionDate.DayOfWeek);
        if (dayOfWeek == 0) dayOfWeek = 7;

        var slotStart = slotLookup.TryGetValue(first.StartPeriod, out var s) ? s : null;
        var slotEnd = slotLookup.TryGetValue(first.StartPeriod + 2 - 1, out var e) ? e : null;

        return new TimetableEntryDto(
            first.Id,
            first.TeachingTaskId,
            first.TaskNumber,
            first.TaskName,
            first.CourseCode,
            first.CourseName,
            first.TeacherNames.Distinct().ToList(),
            first.ClassNames.Distinct().ToList(),
            first.ClassroomName,
            first.BuildingName,
            first.CampusName,
            dayOfWeek,
            first.StartPeriod,
            2,
            0,
            0,
            WeekPattern.All,
            first.Notes,
            false,
            null,
            first.SessionDate,
            first.UpdatedAt,
            false,
            null,
            null,
            null,
            first.SessionDate,
            null,
            ScheduleEntryKind.Exam,
            1,
            "考试",
            new DateOnly(1, 1, 1).AddDays((int)(slotStart?.StartTime.ToTimeSpan().Ticks / TimeSpan.TicksPerDay ?? 0)),
            new DateOnly(1, 1, 1).AddDays((int)(slotEnd?.EndTime.ToTimeSpan().Ticks / TimeSpan.TicksPerDay ?? 0))
        );
    }
}
