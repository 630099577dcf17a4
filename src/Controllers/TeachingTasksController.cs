/*
 * Generates one teaching task per selected administrative class for a general required or general
 * elective course in a given term, as one action of a partial API controller. The request is
 * checked in a fixed order: week range, enabled term and course, manage rights, hours, course
 * nature, college scope, then the class list. Inside one serializable transaction it then resolves
 * the active term and decides whether to publish. The selected classes are processed in code
 * order. When ReuseExistingTasks is set, a class already covered by a matching task is reported,
 * or its draft is published, instead of getting a new task. All changes are saved together, and
 * the response lists the copied tasks and the reuse outcomes.
 */
using System.Data;
using Jiaowu.Api.Contracts;
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Persistence;
using Jiaowu.Api.Infrastructure.Teaching;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

public sealed partial class TeachingTasksController : ControllerBase
{
    /// <summary>
    /// The route is relative to the controller's base route. Every failed check before the
    /// transaction returns without writing anything, and later checks rely on the term and course
    /// loaded by earlier ones.
    /// </summary>
    [HttpPost("by-courses/generate")]
    public async Task<ActionResult> GeneratePublicCourseTasks(
        [FromBody] PublicCourseTaskGenerationRequest request,
        CancellationToken cancellationToken)
    {
        // Equal start and end weeks are allowed and give a one-week task, whose WeekText then
        // names a single week.
        if (request.StartWeek > request.EndWeek)
        {
            return ValidationProblem("开始周不能晚于结束周。");
        }

        // A disabled term is treated the same as a missing one. The row is only read, so it is
        // loaded without change tracking.
        var term = await db.AcademicTerms.AsNoTracking().FirstOrDefaultAsync(
            x => x.Id == request.AcademicTermId && x.IsEnabled,
            cancellationToken);
        if (term is null)
        {
            return ValidationProblem("所选学期不存在或已停用。");
        }

        // As with the term, a disabled course is rejected with the same outcome as an unknown id.
        var course = await db.Courses.AsNoTracking().FirstOrDefaultAsync(
            x => x.Id == request.CourseId && x.IsEnabled,
            cancellationToken);
        if (course is null)
        {
            return ValidationProblem("所选课程不存在或已停用。");
        }

        // Rights are checked before the hours and nature checks, so a user who may not manage the
        // course gets Forbid rather than a validation message about it.
        if (!CanManage(course))
        {
            return Forbid();
        }

        // Hours are validated in Standard mode, the same mode stamped on every task created below.
        var scheduleProblem = TeachingTaskHours.Validate(
            course,
            request.StartWeek,
            request.EndWeek,
            request.WeeklyHours,
            TeachingTaskSchedulingMode.Standard);
        if (scheduleProblem is not null)
        {
            return ValidationProblem(scheduleProblem);
        }

        // Only the two general natures pass; any other nature is rejected even when every earlier
        // check succeeded.
        if (course.Nature is not (CourseNature.GeneralRequired or CourseNature.GeneralElective))
        {
            return ValidationProblem("批量合班生成仅用于公共必修课或公共选修课。");
        }

        // A null scope means no college restriction. Otherwise the course must belong to that
        // college, and the class query below is narrowed to majors in it.
        var scopedCollegeId = ScopedCollegeId();
        if (scopedCollegeId is not null && course.CollegeId != scopedCollegeId.Value)
        {
            return Forbid();
        }

        // Duplicates are removed so that the count comparison after the query is exact. For
        // example, ids [5, 5, 7] become [5, 7], and two classes must be found. A list that is
        // empty after this is rejected.
        var classIds = request.ClassIds.Distinct().ToArray();
        if (classIds.Length == 0)
        {
            return ValidationProblem("请至少选择一个行政班。");
        }

        // Students are included because active students are counted in memory for each class in
        // the loop. The college filter reaches the college through the class's major.
        var classesQuery = db.AdministrativeClasses
            .Where(x => x.IsEnabled)
            .WhereIn(classIds, x => x.Id)
            .Include(x => x.Major)
            .Include(x => x.Students)
            .AsQueryable();
        if (scopedCollegeId is not null)
        {
            classesQuery = classesQuery.Where(x => x.Major.CollegeId == scopedCollegeId.Value);
        }

        // Ordering by code fixes the order in which classes are processed, and so the order in
        // which task numbers are generated and outcomes are listed.
        var classes = await classesQuery.OrderBy(x => x.Code).ToListAsync(cancellationToken);
        // Any id that is unknown, disabled or outside the college scope drops out of the query. A
        // shorter list therefore rejects the whole request instead of generating tasks for a
        // subset. For example, [5, 7] with class 7 disabled returns 1 row against 2 ids.
        if (classes.Count != classIds.Length)
        {
            return ValidationProblem("存在无效或不在当前数据范围内的行政班。");
        }

        // Everything from here runs in one transaction at Serializable isolation, passed as the
        // last argument, so the reads of existing tasks and numbers and the inserts share one
        // consistent view. The lambda's result becomes the action's result.
        return await db.ExecuteInRetriableTransactionAsync(async transaction =>
        {
            // The active term is resolved from all enabled terms, ordered newest end date first
            // with ties broken by newer start date. The second element of the returned tuple is
            // not used.
            var (activeTerm, _) = AcademicContextResolver.ResolveActiveTerm(
                await db.AcademicTerms
                    .AsNoTracking()
                    .Where(x => x.IsEnabled)
                    .OrderByDescending(x => x.EndDate)
                    .ThenByDescending(x => x.StartDate)
                    .ToListAsync(cancellationToken));
            // This is false when no active term resolves, and then nothing in this call is
            // published.
            var isCurrentTerm = activeTerm is not null && activeTerm.Id == request.AcademicTermId;
            // The time is read once so that every task published by this request carries the same
            // timestamp.
            var nowUtc = DateTime.UtcNow;
            // Tasks are published only in the active term; another term gets drafts, as the
            // "planning" resultType reported at the end says.
            var shouldPublish = request.PublishToStudents && isCurrentTerm;
            // The set holds the numbers of every task for this term and course, of any status, and
            // compares them ignoring case. It is loaded once before the loop and passed to
            // GenerateUniqueTaskNumber for each new task.
            var existingNumbers = db.TeachingTasks
                .Where(x => x.AcademicTermId == request.AcademicTermId && x.CourseId == request.CourseId)
                .Select(x => x.TaskNumber)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Copy mode needs both the reuse flag and the AllowEdits edit mode. It changes the
            // lookup's copied-flag filter, IsCopiedPublicCourseTask, the Notes text, and how new
            // tasks are collected and returned.
            var generateExisting = request.ReuseExistingTasks && request.EditMode == PublicCourseCopiedTaskEditMode.AllowEdits;
            // New tasks collect here only in copy mode, and this same list is returned as
            // generatedTasks.
            var pendingTasks = new List<TeachingTask>();
            var reusedOutcomes = new List<object>();
            // Outside copy mode this ends up holding the last task created in the loop, or null if
            // none was created.
            TeachingTask? createdTask = null;
            foreach (var classItem in classes)
            {
                // Only Active students count. The same number goes into ExpectedStudentCount and
                // the class member snapshot.
                var studentCount = classItem.Students.Count(x => x.Status == StudentStatus.Active);
                TeachingTask? existing = null;
                // generateExisting implies ReuseExistingTasks, so the lookup runs exactly when
                // ReuseExistingTasks is set. Without it, every class gets a new task.
                if (generateExisting || request.ReuseExistingTasks)
                {
                    // One query per class. A match must be a draft or Published, in the same term and
                    // course, of GeneralRequired nature, have a copied flag equal to
                    // generateExisting, and already contain this class as a member. The first
                    // match is taken.
                    existing = await db.TeachingTasks
                        .Include(x => x.Schedules)
                        .Include(x => x.Classes)
                        .Where(x => (x.Status == TeachingTaskStatus.Draft || x.Status == TeachingTaskStatus.Published) &&
                                    x.AcademicTermId == request.AcademicTermId &&
                                    x.CourseId == request.CourseId &&
                                    x.IsCopiedPublicCourseTask == generateExisting &&
                                    x.Course.Nature == CourseNature.GeneralRequired &&
                                    x.Classes.Any(member => member.AdministrativeClassId == classItem.Id))
                        .FirstOrDefaultAsync(cancellationToken);
                    // The found task is loaded with tracking, so a status change in the publish
                    // branch below is written by the single SaveChangesAsync after the loop.
                    if (existing is not null)
                    {
                        // An existing task is published only if it is still a draft and this
                        // request publishes at all, which needs PublishToStudents and the active
                        // term.
                        var shouldPublishExisting = shouldPublish && existing.Status == TeachingTaskStatus.Draft;
                        // First case: a draft that stays a draft is reported unchanged, and no
                        // task is created for the class.
                        if (!shouldPublishExisting && existing.Status == TeachingTaskStatus.Draft)
                        {
                            // The outcome takes weeks, hours and schedules from the found task,
                            // not from the request. Class fields describe the class being
                            // processed, and expectedStudentCount is the current active count
                            // rather than the snapshot stored on the task.
                            reusedOutcomes.Add(new
                                {
                                    existing.Id,
                                    existing.TaskNumber,
                                    publicCourseTaskProductionPath = TeachingTaskDto.PublicCourseTaskProductionPath,
                                    productionPath = existing.ProductionPath,
                                    schedulingMode = existing.SchedulingMode.ToStableValue(),
                                    existing.SourceNormalTaskId,
                                    existing.IsCopiedPublicCourseTask,
                                    isLegacyStandalonePublicCourseTask = TeachingTaskDto.IsLegacyStandalonePublicCourseTask(existing),
                                    existing.AcademicTermId,
                                    existing.CourseId,
                                    course.Code,
                                    course.Name,
                                    course.Nature,
                                    courseNature = course.Nature.ToStableValue(),
                                    courseNatureLabel = course.Nature.ToChinese(),
                                    course.CollegeId,
                                    classId = classItem.Id,
                                    className = classItem.Name,
                                    expectedStudentCount = studentCount,
                                    classCount = 1,
                                    classIds = new[] { classItem.Id },
                                    classNames = new[] { classItem.Name },
                                    status = existing.Status.ToStableValue(),
                                    resultType = "reused",
                                    resultTypeLabel = "已存在",
                                    reason = "该班级已存在同课程、同学期的公共选修课教学任务，已按规则复用。",
                                    existing.StartWeek,
                                    existing.EndWeek,
                                    existing.WeeklyHours,
                                    existing.EffectiveWeeklyHours,
                                    existing.TotalHours,
                                    existing.ConcurrentClassCount,
                                    schedules = existing.Schedules.OrderBy(x => x.Weekday).ThenBy(x => x.StartPeriod).Select(x =>
                                        new
                                        {
                                            x.Id,
                                            x.Weekday,
                                            x.StartPeriod,
                                            x.EndPeriod,
                                            x.LessonCount,
                                            x.CampusId,
                                            x.CampusName,
                                            x.Building,
                                            x.Room,
                                            x.ClassroomId,
                                            x.ClassroomName,
                                            location = string.IsNullOrWhiteSpace(x.ClassroomName) ? x.Room : x.ClassroomName,
                                            x.Instructor,
                                            x.TeacherId,
                                            x.WeekText
                                        }),
                                    classes = existing.Classes.OrderBy(x => x.ClassNameSnapshot).Select(x =>
                                        new
                                        {
                                            x.AdministrativeClassId,
                                            x.ClassCodeSnapshot,
                                            x.ClassNameSnapshot,
                                            x.StudentCountSnapshot
                                        })
                                });
                            // Skipping to the next class here means no new task is built for this
                            // one.
                            continue;
                        }

                        // Any other found task is reported with its current status and no new task
                        // is created for the class.
                        if (!shouldPublishExisting || existing.Status != TeachingTaskStatus.Draft)
                        {
                            // In practice this branch is reached when the found task is already
                            // Published, because a draft that is not being published was handled
                            // just above.
                            reusedOutcomes.Add(new
                                {
                                    existing.Id,
                                    existing.TaskNumber,
                                    publicCourseTaskProductionPath = TeachingTaskDto.PublicCourseTaskProductionPath,
                                    productionPath = existing.ProductionPath,
                                    schedulingMode = existing.SchedulingMode.ToStableValue(),
                                    existing.SourceNormalTaskId,
                                    existing.IsCopiedPublicCourseTask,
                                    isLegacyStandalonePublicCourseTask = TeachingTaskDto.IsLegacyStandalonePublicCourseTask(existing),
                                    existing.AcademicTermId,
                                    existing.CourseId,
                                    course.Code,
                                    course.Name,
                                    course.Nature,
                                    courseNature = course.Nature.ToStableValue(),
                                    courseNatureLabel = course.Nature.ToChinese(),
                                    course.CollegeId,
                                    classId = classItem.Id,
                                    className = classItem.Name,
                                    expectedStudentCount = studentCount,
                                    classCount = 1,
                                    classIds = new[] { classItem.Id },
                                    classNames = new[] { classItem.Name },
                                    status = existing.Status.ToStableValue(),
                                    resultType = "reused",
                                    resultTypeLabel = "已存在",
                                    reason = "该班级已存在同课程、同学期的公共选修课教学任务，已按规则复用。",
                                    existing.StartWeek,
                                    existing.EndWeek,
                                    existing.WeeklyHours,
                                    existing.EffectiveWeeklyHours,
                                    existing.TotalHours,
                                    existing.ConcurrentClassCount,
                                    schedules = existing.Schedules.OrderBy(x => x.Weekday).ThenBy(x => x.StartPeriod).Select(x =>
                                        new
                                        {
                                            x.Id,
                                            x.Weekday,
                                            x.StartPeriod,
                                            x.EndPeriod,
                                            x.LessonCount,
                                            x.CampusId,
                                            x.CampusName,
                                            x.Building,
                                            x.Room,
                                            x.ClassroomId,
                                            x.ClassroomName,
                                            location = string.IsNullOrWhiteSpace(x.ClassroomName) ? x.Room : x.ClassroomName,
                                            x.Instructor,
                                            x.TeacherId,
                                            x.WeekText
                                        }),
                                    classes = existing.Classes.OrderBy(x => x.ClassNameSnapshot).Select(x =>
                                        new
                                        {
                                            x.AdministrativeClassId,
                                            x.ClassCodeSnapshot,
                                            x.ClassNameSnapshot,
                                            x.StudentCountSnapshot
                                        })
                                });
                            continue;
                        }
                        else
                        {
                            // Publishing sets the status and stamps the current user and the single
                            // timestamp taken for the whole request, so every task published by one
                            // call carries the same time.
                            existing.Status = TeachingTaskStatus.Published;
                            // GetUserId is called once for each draft published here.
                            existing.PublishedBy = GetUserId();
                            existing.PublishedAt = nowUtc;
                            // The status is reported as Published directly because the change
                            // exists only in memory until SaveChangesAsync runs.
                            reusedOutcomes.Add(new
                                {
                                    existing.Id,
                                    existing.TaskNumber,
                                    publicCourseTaskProductionPath = TeachingTaskDto.PublicCourseTaskProductionPath,
                                    productionPath = existing.ProductionPath,
                                    schedulingMode = existing.SchedulingMode.ToStableValue(),
                                    existing.SourceNormalTaskId,
                                    existing.IsCopiedPublicCourseTask,
                                    isLegacyStandalonePublicCourseTask = TeachingTaskDto.IsLegacyStandalonePublicCourseTask(existing),
                                    existing.AcademicTermId,
                                    existing.CourseId,
                                    course.Code,
                                    course.Name,
                                    course.Nature,
                                    courseNature = course.Nature.ToStableValue(),
                                    courseNatureLabel = course.Nature.ToChinese(),
                                    course.CollegeId,
                                    classId = classItem.Id,
                                    className = classItem.Name,
                                    expectedStudentCount = studentCount,
                                    classCount = 1,
                                    classIds = new[] { classItem.Id },
                                    classNames = new[] { classItem.Name },
                                    status = TeachingTaskStatus.Published.ToStableValue(),
                                    resultType = "reused",
                                    resultTypeLabel = "已存在",
                                    reason = "该班级已存在同课程、同学期的公共选修课教学任务，已按规则复用。",
                                    existing.StartWeek,
                                    existing.EndWeek,
                                    existing.WeeklyHours,
                                    existing.EffectiveWeeklyHours,
                                    existing.TotalHours,
                                    existing.ConcurrentClassCount,
                                    schedules = existing.Schedules.OrderBy(x => x.Weekday).ThenBy(x => x.StartPeriod).Select(x =>
                                        new
                                        {
                                            x.Id,
                                            x.Weekday,
                                            x.StartPeriod,
                                            x.EndPeriod,
                                            x.LessonCount,
                                            x.CampusId,
                                            x.CampusName,
                                            x.Building,
                                            x.Room,
                                            x.ClassroomId,
                                            x.ClassroomName,
                                            location = string.IsNullOrWhiteSpace(x.ClassroomName) ? x.Room : x.ClassroomName,
                                            x.Instructor,
                                            x.TeacherId,
                                            x.WeekText
                                        }),
                                    classes = existing.Classes.OrderBy(x => x.ClassNameSnapshot).Select(x =>
                                        new
                                        {
                                            x.AdministrativeClassId,
                                            x.ClassCodeSnapshot,
                                            x.ClassNameSnapshot,
                                            x.StudentCountSnapshot
                                        })
                                });
                            // The published draft counts as a reused outcome, not as a generated
                            // task.
                            continue;
                        }
                    }
                }

                // One task per class, so ConcurrentClassCount is 1 and Classes holds just
                // this class.
                var task = new TeachingTask
                {
                    TaskNumber = GenerateUniqueTaskNumber(existingNumbers),
                    AcademicTermId = request.AcademicTermId,
                    CourseId = request.CourseId,
                    Name = course.Name,
                    IsPublicCourseTask = true,
                    ProductionPath = TeachingTaskProductionPath.PublicCourseProduction,
                    IsCopiedPublicCourseTask = generateExisting,
                    SourceNormalTaskId = null,
                    IsEditable = generateExisting && request.EditMode == PublicCourseCopiedTaskEditMode.AllowEditsAndDelete,
                    EditMode = generateExisting ? request.EditMode : PublicCourseCopiedTaskEditMode.AllowEdits,
                    Status = shouldPublish ? TeachingTaskStatus.Published : TeachingTaskStatus.Draft,
                    PublishedBy = shouldPublish ? GetUserId() : null,
                    PublishedAt = shouldPublish ? nowUtc : null,
                    RuleTag = TeachingTask.PublicCourseTag,
                    StartWeek = request.StartWeek,
                    EndWeek = request.EndWeek,
                    WeeklyHours = request.WeeklyHours,
                    EffectiveWeeklyHours = request.WeeklyHours,
                    TotalHours = request.WeeklyHours * (request.EndWeek - request.StartWeek + 1),
                    SchedulingMode = TeachingTaskSchedulingMode.Standard,
                    ExpectedStudentCount = studentCount,
                    StudentSource = studentCount > 0 ? TeachingTaskStudentSource.SelectedClasses : TeachingTaskStudentSource.None,
                    ConcurrentClassCount = 1,
                    Notes = generateExisting
                        ? $"{PublicCourseRemarkTag}生成副本；来源：公选总览；原课程：{course.Code} {course.Name}"
                        : $"{PublicCourseRemarkTag}生成后可统一调整班级、教师、上课教室和课程安排",
                    Schedules = request.Schedules.Select(x => new TeachingTaskSchedule
                    {
                        Weekday = x.Weekday,
                        StartPeriod = x.StartPeriod,
                        EndPeriod = x.EndPeriod,
                        LessonCount = x.EndPeriod - x.StartPeriod + 1,
                        CampusId = x.CampusId,
                        CampusName = x.CampusName ?? string.Empty,
                        Building = x.Building ?? string.Empty,
                        Room = x.Room ?? string.Empty,
                        ClassroomId = x.ClassroomId,
                        ClassroomName = x.ClassroomName ?? string.Empty,
                        Instructor = x.Instructor ?? string.Empty,
                        TeacherId = null,
                        WeekText = request.StartWeek == request.EndWeek
                            ? $"第{request.StartWeek}周"
                            : $"第{request.StartWeek}-{request.EndWeek}周"
                    }).ToList(),
                    Classes =
                    [
                        new TeachingTaskClass
                        {
                            // The class code, name and active-student count are copied as values
                            // at generation time. The stored snapshot equals the task's
                            // ExpectedStudentCount.
                            AdministrativeClassId = classItem.Id,
                            ClassCodeSnapshot = classItem.Code,
                            ClassNameSnapshot = classItem.Name,
                            StudentCountSnapshot = studentCount
                        }
                    ]
                };
                // The new task takes its hours from the request. TotalHours is the weekly hours
                // times the inclusive week count, so 4 hours over weeks 1–16 gives 4 × 16 = 64.
                // Each schedule's LessonCount counts periods inclusively, so periods 3–4 give 2.
                // Null text fields become empty strings, and TeacherId starts null. With zero
                // active students, StudentSource is None.
                if (generateExisting)
                {
                    // In copy mode the task is only collected here and is handed to the context
                    // after the loop.
                    pendingTasks.Add(task);
                    continue;
                }

                // Outside copy mode, each task is added to the context as soon as it is built, so
                // every processed class gets its own inserted task.
                db.TeachingTasks.Add(task);
                createdTask = task;
            }

            // Copied tasks reach the context in one AddRange.
            if (generateExisting && pendingTasks.Count > 0)
            {
                // All copied tasks reach the context in one call, and only when at least one class
                // produced a task.
                db.TeachingTasks.AddRange(pendingTasks);
            }
            else if (createdTask is not null)
            {
                // This branch runs only outside copy mode and only when the loop created a task,
                // because createdTask is never set in copy mode.
                db.TeachingTasks.Add(createdTask);
            }

            // One save writes the new tasks and any published drafts together. The commit follows
            // the save, so a failure while saving leaves nothing committed.
            await db.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            // resultType depends only on whether the requested term is the active one, not on
            // PublishToStudents or on whether anything was published. generatedTasks lists new
            // tasks only in copy mode; otherwise it is an empty list even when tasks were created.
            return Ok(new
            {
                resultType = isCurrentTerm ? "published" : "planning",
                isCurrentTerm,
                generatedTasks = generateExisting ? pendingTasks : new List<TeachingTask>(),
                reusedTasks = reusedOutcomes
            });
        }, cancellationToken, IsolationLevel.Serializable);
    }
}
