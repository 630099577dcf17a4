/*
 * Serves the experiment grade sheet workflow over HTTP. Managers list sheets, create one per
 * published or closed experiment project, page through its student records, and edit the item
 * scheme and scores. Students read their own records from published sheets. Every manager endpoint
 * starts its query from ScopedSheets() or ScopedProjects(), not the raw DbSet. The status field
 * gates each write: Draft and Returned sheets accept edits, a Submitted sheet can be reviewed and
 * an Approved one published, as the flags returned by GetSheet spell out.
 */
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Auth;
using Jiaowu.Api.Infrastructure.Grades;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/experiment-grades")]
public sealed partial class ExperimentGradesController(
    AppDbContext db,
    ICurrentUserDataScope currentUserDataScope) : ControllerBase
{
    /// <summary>
    /// Role lists are comma-joined enum member names, the form Authorize(Roles) splits on, so
    /// renaming a CampusRole member changes the role string that is matched.
    /// </summary>
    private const string Managers = nameof(CampusRole.SuperAdmin) + ","
        + nameof(CampusRole.AcademicAdmin) + ","
        + nameof(CampusRole.CollegeAdmin) + ","
        + nameof(CampusRole.Teacher);

    private const string Reviewers = nameof(CampusRole.SuperAdmin) + ","
        + nameof(CampusRole.AcademicAdmin) + ","
        + nameof(CampusRole.CollegeAdmin);

    private const string Publishers = nameof(CampusRole.SuperAdmin) + ","
        + nameof(CampusRole.AcademicAdmin);

    [HttpGet("management")]
    [Authorize(Roles = Managers)]
    public async Task<ActionResult> GetManagement(
        [FromQuery] Guid? academicTermId,
        [FromQuery] ExperimentGradeSheetStatus? status,
        CancellationToken cancellationToken)
    {
        // The include chain loads everything the projection below reads, including the Items and
        // Records collections, so the counts are computed in memory after loading. AsNoTracking
        // fits because nothing is saved.
        var q = ScopedSheets().Include(x => x.ExperimentProject)
            .ThenInclude(x => x.TeachingTask).ThenInclude(x => x.Course)
            .Include(x => x.ExperimentProject.TeachingTask.AcademicTerm)
            .Include(x => x.ExperimentProject.TeachingTask.AcademicTerm.AcademicYear)
            .Include(x => x.ExperimentProject.TeachingTask.AcademicTerm.AcademicYear.Campus)
            .Include(x => x.ExperimentProject.TeachingTask.Teachers).ThenInclude(x => x.Teacher)
            .Include(x => x.Items).Include(x => x.Records)
            .AsNoTracking();
        // Both filters are optional, and with neither set every sheet ScopedSheets yields is
        // returned, newest first.
        if (academicTermId.HasValue)
            q = q.Where(x => x.ExperimentProject.TeachingTask.AcademicTermId == academicTermId.Value);
        if (status.HasValue)
            q = q.Where(x => x.Status == status.Value);

        var sheets = await q.OrderByDescending(x => x.CreatedAt)
            .ToListAsync(cancellationToken);
        // AcademicYear is read with ?. because it may be absent, giving null year and campus
        // names. Teacher names are joined with the Chinese enumeration comma, for example "张三、李四".
        // gradedRecordCount counts records with a TotalScore, and abnormalRecordCount counts those
        // with an AbnormalReason.
        return Ok(sheets.Select(sheet => new
        {
            id = sheet.Id,
            experimentProjectId = sheet.ExperimentProjectId,
            courseCode = sheet.ExperimentProject.TeachingTask.Course.Code,
            courseName = sheet.ExperimentProject.TeachingTask.Course.Name,
            experimentProjectName = sheet.ExperimentProject.Name,
            academicTermId = sheet.ExperimentProject.TeachingTask.AcademicTermId,
            academicYear = sheet.ExperimentProject.TeachingTask.AcademicTerm.AcademicYear?.Name,
            academicTerm = sheet.ExperimentProject.TeachingTask.AcademicTerm.Name,
            campus = sheet.ExperimentProject.TeachingTask.AcademicTerm.AcademicYear?.Campus.Name,
            teachers = string.Join("、", sheet.ExperimentProject.TeachingTask.Teachers.Select(x => x.Teacher.Name)),
            summary = sheet.ExperimentProject.Name,
            status = sheet.Status,
            submittedAt = sheet.SubmittedAt,
            reviewedAt = sheet.ReviewedAt,
            publishedAt = sheet.PublishedAt,
            returnReason = sheet.ReturnReason,
            contributionWeight = sheet.ContributionWeight,
            passScore = sheet.PassScore,
            itemCount = sheet.Items.Count,
            recordCount = sheet.Records.Count,
            gradedRecordCount = sheet.Records.Count(x => x.TotalScore.HasValue),
            abnormalRecordCount = sheet.Records.Count(x => x.AbnormalReason != null)
        }));
    }

    [HttpGet("mine")]
    [Authorize(Roles = nameof(CampusRole.Student))]
    public async Task<ActionResult> GetMine(CancellationToken cancellationToken)
    {
        // Matches records through Student.UserId to the signed-in user and keeps only Published
        // sheets, so drafts and sheets under review never reach students. The newest publication
        // comes first, and CreatedAt breaks ties between equal PublishedAt values.
        var records = await db.ExperimentGradeRecords
            .Include(x => x.ExperimentGradeSheet)
                .ThenInclude(x => x.ExperimentProject)
                .ThenInclude(x => x.TeachingTask)
                .ThenInclude(x => x.Course)
            .Include(x => x.ItemScores).ThenInclude(x => x.ExperimentGradeItem)
            .Where(x => x.Student.UserId == currentUserDataScope.UserId
                && x.ExperimentGradeSheet.Status == ExperimentGradeSheetStatus.Published)
            .OrderByDescending(x => x.ExperimentGradeSheet.PublishedAt)
            .ThenByDescending(x => x.ExperimentGradeSheet.CreatedAt)
            .AsNoTracking()
            .ToListAsync(cancellationToken);
        // Item scores are ordered by the item's DisplayOrder so students see them in the scheme's
        // order, each carrying its item weight for context.
        var rows = records.Select(x => new
        {
            sheetId = x.ExperimentGradeSheetId,
            experimentProjectId = x.ExperimentGradeSheet.ExperimentProjectId,
            teachingTaskId = x.ExperimentGradeSheet.ExperimentProject.TeachingTaskId,
            courseName = x.ExperimentGradeSheet.ExperimentProject.TeachingTask.Course.Name,
            experimentProjectName = x.ExperimentGradeSheet.ExperimentProject.Name,
            publishedAt = x.ExperimentGradeSheet.PublishedAt,
            totalScore = x.TotalScore,
            isPassed = x.IsPassed,
            participationStatus = x.ParticipationStatus,
            safetyViolation = x.SafetyViolation,
            abnormalReason = x.AbnormalReason,
            attemptNumber = x.AttemptNumber,
            submissionReference = x.SubmissionReference,
            submittedAt = x.SubmittedAt,
            isLate = x.IsLate,
            teacherComment = x.TeacherComment,
            itemScores = x.ItemScores.OrderBy(i => i.ExperimentGradeItem.DisplayOrder)
                .Select(i => new
                {
                    itemName = i.ExperimentGradeItem.Name,
                    score = i.Score,
                    weight = i.ExperimentGradeItem.Weight,
                    comment = i.Comment
                })
        }).ToList();
        return Ok(rows);
    }

    [HttpPost("sheets")]
    [Authorize(Roles = Managers)]
    public async Task<ActionResult> CreateSheet(
        [FromBody] ExperimentGradeSheetRequest request,
        CancellationToken cancellationToken)
    {
        // Weights are checked before any database work, so a malformed scheme fails with 400
        // without touching the store.
        var items = BuildItems(request.Items);
        if (!ExperimentGradeCalculator.AreWeightsValid(
                request.ContributionWeight,
                request.PassScore,
                items))
            return ValidationProblem("实验评分项至少设置一项、权重合计 100%，项目贡献权重应大于 0。");
        var project = await ScopedProjects()
            .Include(x => x.TeachingTask).ThenInclude(x => x.Teachers)
            .ThenInclude(x => x.Teacher)
            .FirstOrDefaultAsync(x => x.Id == request.ExperimentProjectId, cancellationToken);
        if (project is null) return NotFound();
        // The checks run in a fixed order, and each failure has its own status: missing or
        // out-of-scope project gives 404, wrong project status gives 409, no permission gives 403,
        // an existing sheet gives 409, and no participants gives 409.
        if (project.Status is not (ExperimentProjectStatus.Published or ExperimentProjectStatus.Closed))
            return ConflictProblem("只有已发布或已关闭实验项目可以建立成绩单。");
        if (!CanInitialize(project.TeachingTask)) return Forbid();
        // At most one sheet may exist per experiment project, and this lookup uses the unscoped
        // DbSet so a sheet outside the caller's scope still blocks a duplicate.
        if (await db.ExperimentGradeSheets.AnyAsync(
                x => x.ExperimentProjectId == project.Id, cancellationToken))
            return ConflictProblem("该实验项目已经建立成绩单。");
        var participants = await LoadParticipantsAsync(project, cancellationToken);
        if (participants.Count == 0) return ConflictProblem("实验项目当前没有可评分学生。");
        // Builds the whole graph in one insert. Each participant gets one record with an empty
        // score row per item, linked by the item's Id as read here, before SaveChanges. Three
        // students and four items, for example, give three records and twelve score rows.
        var sheet = new ExperimentGradeSheet
        {
            ExperimentProjectId = project.Id,
            ContributionWeight = request.ContributionWeight,
            PassScore = request.PassScore,
            Items = items,
            Records = participants.Select(participant => new ExperimentGradeRecord
            {
                StudentId = participant.StudentId,
                ExperimentSessionId = participant.SessionId,
                ItemScores = items.Select(item => new ExperimentGradeItemScore
                { ExperimentGradeItemId = item.Id }).ToList()
            }).ToList()
        };
        db.ExperimentGradeSheets.Add(sheet);
        await db.SaveChangesAsync(cancellationToken);
        // Answers 201 with an empty location and the new sheet id in the body.
        return Created(string.Empty, new IdResponse<Guid>(sheet.Id));
    }

    [HttpGet("sheets/{id:guid}")]
    [Authorize(Roles = Managers)]
    public async Task<ActionResult> GetSheet(
        Guid id,
        [FromQuery] int recordPage = 1,
        [FromQuery] int recordPageSize = 50,
        [FromQuery] string? studentKeyword = null,
        CancellationToken cancellationToken = default)
    {
        // A null or all-blank keyword becomes "", which the record queries treat as no filter.
        var filter = studentKeyword?.Trim() ?? "";
        // Out-of-range paging is corrected rather than rejected. Page 0 becomes 1, pageSize 5
        // becomes 10, and pageSize 500 becomes 200.
        recordPage = Math.Max(1, recordPage);
        recordPageSize = Math.Clamp(recordPageSize, 10, 200);
        var sheet = await ScopedSheets()
                .AsNoTracking()
            .Include(x => x.ExperimentProject.TeachingTask).ThenInclude(x => x.Course)
            .Include(x => x.ExperimentProject).ThenInclude(x => x.Sessions)
            .Include(x => x.ExperimentProject.Sessions).ThenInclude(x => x.Classroom)
            .Include(x => x.ExperimentProject.TeachingTask.Teachers).ThenInclude(x => x.Teacher)
            .Include(x => x.Items)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (sheet is null) return NotFound();
        // The total is counted with the same keyword predicate as the page query, so totalRecords
        // reflects the filtered set, not the whole sheet.
        int totalRecords = await db.ExperimentGradeRecords
            .CountAsync(x => x.ExperimentGradeSheetId == id
                && (filter == "" || x.Student.StudentNumber.Contains(filter)
                    || x.Student.Name.Contains(filter)),
                cancellationToken);
        // The keyword matches a substring of either the student number or the name. Paging skips
        // (page − 1) × size rows, so page 3 of size 50 starts at row 101.
        var records = await db.ExperimentGradeRecords
            .Where(x => x.ExperimentGradeSheetId == id
                && (filter == "" || x.Student.StudentNumber.Contains(filter)
                    || x.Student.Name.Contains(filter)))
            .Include(x => x.Student)
            .Include(x => x.ItemScores)
            .OrderBy(x => x.CreatedAt)
            // A sheet's records are saved together and share CreatedAt: the id keeps pages apart.
            .ThenBy(x => x.Id)
            .Skip((recordPage - 1) * recordPageSize)
            .Take(recordPageSize)
            .ToListAsync(cancellationToken);
        var recordIds = records.Select(x => x.Id);
        // Item scores for just this page's records are loaded in one query, and each record then
        // picks its own rows by record id in the response.
        var allItemScores = await db.ExperimentGradeItemScores
            .Where(x => recordIds.Contains(x.ExperimentGradeRecordId))
            .ToListAsync(cancellationToken);
        // Maps each session id to its 1-based position after sorting the project's sessions by
        // date, then start period. Sessions on the 1st and 8th get numbers 1 and 2, and two
        // sessions on the same day are ordered by StartPeriod. Records whose session id is null or
        // not in this map get null number and date.
        var sessionMap = sheet.ExperimentProject.Sessions
            .ToDictionary(
                x => x.Id,
                x => (
                    sessionNumber: sheet.ExperimentProject.Sessions.OrderBy(s => s.SessionDate).ThenBy(s => s.StartPeriod).ToList().IndexOf(x) + 1,
                    plannedDate: x.SessionDate.ToString("yyyy-MM-dd"),
                    title: x.Notes,
                    location: x.Classroom.Name
                ));
        // canSubmit is canManage combined with the pattern Draft or Returned, because `is` binds
        // the whole `or` pattern. canReview and canPublish both use CanReview and differ only in
        // the status they require.
        bool canManage = CanEdit(sheet.ExperimentProject.TeachingTask);
        return Ok(new
        {
            id = sheet.Id,
            experimentProjectId = sheet.ExperimentProjectId,
            courseCode = sheet.ExperimentProject.TeachingTask.Course.Code,
            courseName = sheet.ExperimentProject.TeachingTask.Course.Name,
            experimentProjectName = sheet.ExperimentProject.Name,
            contributionWeight = sheet.ContributionWeight,
            passScore = sheet.PassScore,
            status = sheet.Status,
            returnReason = sheet.ReturnReason,
            items = sheet.Items.OrderBy(x => x.DisplayOrder).Select(x => new
            {
                id = x.Id, name = x.Name, weight = x.Weight,
                isMandatory = x.IsMandatory, displayOrder = x.DisplayOrder
            }),
            recordPage = new
            {
                page = recordPage,
                pageSize = recordPageSize,
                items = records.Select(x => new
                {
                    id = x.Id,
                    studentId = x.StudentId,
                    studentName = x.Student.Name,
                    studentNumber = x.Student.StudentNumber,
                    sessionId = x.ExperimentSessionId,
                    sessionNumber = x.ExperimentSessionId is not null && sessionMap.ContainsKey(x.ExperimentSessionId.Value)
                        ? (int?)sessionMap[x.ExperimentSessionId.Value].sessionNumber : null,
                    sessionDate = x.ExperimentSessionId is not null && sessionMap.ContainsKey(x.ExperimentSessionId.Value)
                        ? sessionMap[x.ExperimentSessionId.Value].plannedDate : null,
                    participationStatus = x.ParticipationStatus,
                    safetyViolation = x.SafetyViolation,
                    totalScore = x.TotalScore,
                    isPassed = x.IsPassed,
                    abnormalReason = x.AbnormalReason,
                    attemptNumber = x.AttemptNumber,
                    submissionReference = x.SubmissionReference,
                    submittedAt = x.SubmittedAt,
                    isLate = x.IsLate,
                    teacherComment = x.TeacherComment,
                    itemScores = allItemScores.Where(score => score.ExperimentGradeRecordId == x.Id)
                        .Select(score => new
                        {
                            itemId = score.ExperimentGradeItemId,
                            score = score.Score,
                            comment = score.Comment
                        })
                })
            },
            totalRecords,
            submittedByMe = sheet.SubmittedBy == currentUserDataScope.UserId,
            reviewedByMe = sheet.ReviewedBy == currentUserDataScope.UserId,
            submittedAt = sheet.SubmittedAt,
            reviewedAt = sheet.ReviewedAt,
            publishedAt = sheet.PublishedAt,
            canManage,
            canSubmit = canManage && sheet.Status is ExperimentGradeSheetStatus.Draft
                or ExperimentGradeSheetStatus.Returned,
            canReview = CanReview(sheet.ExperimentProject.TeachingTask)
                && sheet.Status is ExperimentGradeSheetStatus.Submitted,
            canPublish = CanReview(sheet.ExperimentProject.TeachingTask)
                && sheet.Status is ExperimentGradeSheetStatus.Approved
        });
    }

    [HttpPut("sheets/{id:guid}/settings")]
    [Authorize(Roles = Managers)]
    public async Task<ActionResult> UpdateSettings(
        Guid id,
        [FromBody] ExperimentGradeSettingsRequest request,
        CancellationToken cancellationToken)
    {
        // The replacement scheme is validated the same way as on creation, before the sheet is
        // loaded.
        var replacementItems = BuildItems(request.Items);
        if (!ExperimentGradeCalculator.AreWeightsValid(
                request.ContributionWeight,
                request.PassScore,
                replacementItems))
            return ValidationProblem("实验评分项至少设置一项、权重合计 100%，项目贡献权重应大于 0。");
        // Items and each record's ItemScores are loaded tracked so the removals and resets below
        // are saved as changes.
        var sheet = await ScopedSheets()
            .Include(x => x.ExperimentProject).ThenInclude(x => x.TeachingTask)
            .ThenInclude(x => x.Teachers).ThenInclude(x => x.Teacher)
            .Include(x => x.Items)
            .Include(x => x.Records).ThenInclude(x => x.ItemScores)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (sheet is null) return NotFound();
        if (!CanEdit(sheet.ExperimentProject.TeachingTask)) return Forbid();
        // Only Draft or Returned sheets can change scheme. Once submitted, weights and items are
        // frozen.
        if (sheet.Status is not (
            ExperimentGradeSheetStatus.Draft
            or ExperimentGradeSheetStatus.Returned))
            return ConflictProblem("当前状态不能修改实验评分方案。");
        // Replacing the scheme discards all entered scores. Old items are removed, every record's
        // score rows are cleared and its total and pass flag reset to null, since they were
        // derived from the old items.
        sheet.ContributionWeight = request.ContributionWeight;
        sheet.PassScore = request.PassScore;
        db.ExperimentGradeItems.RemoveRange(sheet.Items);
        foreach (var record in sheet.Records)
        {
            record.ItemScores.Clear();
            record.TotalScore = null;
            record.IsPassed = null;
        }
        // Every record then gets a fresh empty score row for each new item, keeping the invariant
        // of one score row per record per item that UpdateRecords relies on.
        sheet.Items = replacementItems;
        foreach (var record in sheet.Records)
            foreach (var item in replacementItems)
                record.ItemScores.Add(new ExperimentGradeItemScore
                { ExperimentGradeItemId = item.Id });
        // One SaveChanges persists the removals, resets and inserts together.
        await db.SaveChangesAsync(cancellationToken);
        return NoContent();
    }

    [HttpPut("sheets/{id:guid}/records")]
    [Authorize(Roles = Managers)]
    public async Task<ActionResult> UpdateRecords(
        Guid id,
        [FromBody] ExperimentGradeRecordsRequest request,
        CancellationToken cancellationToken)
    {
        // Loads the sheet with tracked records and score rows, because scores are edited in place
        // and totals recalculated from them.
        var sheet = await ScopedSheets()
            .Include(x => x.ExperimentProject).ThenInclude(x => x.TeachingTask)
            .ThenInclude(x => x.Teachers).ThenInclude(x => x.Teacher)
            .Include(x => x.Items)
            .Include(x => x.Records).ThenInclude(x => x.ItemScores)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (sheet is null) return NotFound();
        if (!CanEdit(sheet.ExperimentProject.TeachingTask)) return Forbid();
        if (sheet.Status is not (
            ExperimentGradeSheetStatus.Draft
            or ExperimentGradeSheetStatus.Returned))
            return ConflictProblem("成绩单提交后不能继续修改。");
        // The whole request is checked first. Record ids must be unique and all belong to this
        // sheet, or nothing is applied.
        var records = sheet.Records.ToDictionary(x => x.Id);
        if (request.Records.Select(x => x.Id).Distinct().Count() != request.Records.Count
            || request.Records.Any(x => !records.ContainsKey(x.Id)))
            return ValidationProblem("包含无效或重复的实验成绩记录。");
        var itemIds = sheet.Items.Select(x => x.Id).ToHashSet();
        // Rows are validated and applied one at a time. If a later row fails, earlier rows are
        // already changed in memory, but returning before SaveChanges leaves the database
        // untouched.
        foreach (var row in request.Records)
        {
            // 尝试次数校验
            if (row.AttemptNumber is < 1 or > 20)
                return ValidationProblem("实验尝试次数应在 1—20 次之间。");
            // Within a row, item ids must be distinct and belong to the sheet, and every score
            // must pass ValidScore. Items left out of a row keep their current score and comment.
            if (row.ItemScores.Select(x => x.ExperimentGradeItemId).Distinct().Count() != row.ItemScores.Count
                || row.ItemScores.Any(x => !itemIds.Contains(x.ExperimentGradeItemId)
                    || !ValidScore(x.Score)))
                return ValidationProblem("包含无效、重复或超出 0—100 分的评分项。");
            var record = records[row.Id];
            record.ParticipationStatus = row.ParticipationStatus;
            record.SafetyViolation = row.SafetyViolation;
            record.AttemptNumber = row.AttemptNumber;
            record.SubmissionReference = Normalize(row.SubmissionReference);
            record.SubmittedAt = row.SubmittedAt;
            record.IsLate = row.IsLate;
            record.TeacherComment = Normalize(row.TeacherComment);
            // Indexes the record's score rows by item. The lookup below relies on each record
            // having a row for every sheet item, as CreateSheet and UpdateSettings set up. A
            // missing row would throw.
            var scores = record.ItemScores.ToDictionary(x => x.ExperimentGradeItemId);
            foreach (var scoreRequest in row.ItemScores)
            {
                var score = scores[scoreRequest.ExperimentGradeItemId];
                score.Score = scoreRequest.Score;
                score.Comment = Normalize(scoreRequest.Comment);
            }
            // The total and pass result are recomputed after the row's item scores are written, so
            // they always reflect the new values.
            Recalculate(sheet, record);
        }
        // All validated rows are saved in one SaveChanges, and the call answers 204.
        await db.SaveChangesAsync(cancellationToken);
        return NoContent();
    }
}
