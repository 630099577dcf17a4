



/*
 * Builds a read model for one attendance sheet. It loads the sheet, its task and course, and each
 * student's record in one projection, and returns NotFound unless the sheet exists and its task is
 * found in AccessibleTasks(). It then enriches each record from this sheet's check-in attempts.
 * Approved course exemptions and deferred exams for the task block CanCheckIn. Device hashes from
 * successful attempts are checked against the last 24 hours of successful attempts on every sheet
 * to flag devices used by more than one student. Per-record risk flags then feed the sheet-level
 * CheckInStats.
 */
using Jiaowu.Api.Domain.Academic;



using Jiaowu.Api.Infrastructure.Persistence;




using Microsoft.AspNetCore.Mvc;


using Microsoft.EntityFrameworkCore;




namespace Jiaowu.Api.Controllers;



public sealed partial class AttendanceController : ControllerBase

{
    [HttpGet("sheets/{id:guid}")]

    public async Task<ActionResult> GetSheet(Guid id, CancellationToken cancellationToken)

    {

        // Records are ordered by student number inside the projection, so the returned Records
        // list keeps that order.
        var sheet = await dbContext.AttendanceSheets

            .AsNoTracking()

            .Where(x => x.Id == id)

            .Select(x => new

            {

                x.Id,

                x.TeachingTaskId,

                x.Name,

                x.AttendanceDate,

                x.Status,

                x.CheckInMethod,

                x.CheckInStartsAt,

                x.CheckInEndsAt,

                x.TargetLatitude,

                x.TargetLongitude,

                x.LocationRadiusMeters,

                x.Notes,

                x.SubmittedAt,

                x.TeachingTask.TaskNumber,

                TaskName = x.TeachingTask.Name,

                CourseCode = x.TeachingTask.Course.Code,

                CourseName = x.TeachingTask.Course.Name,

                Records = x.Records

                    .OrderBy(r => r.Student!.StudentNumber)

                    .Select(r => new

                    {

                        r.StudentId,

                        r.Student!.StudentNumber,

                        r.Student.Name,

                        ClassName = r.Student.AdministrativeClass!.Name,

                        r.Status,

                        r.Notes,

                        r.CheckInAt,

                        r.CheckedInMethod,

                        r.CheckInAccuracyMeters,

                        r.CheckInDistanceMeters

                    })

            })

            .FirstOrDefaultAsync(cancellationToken);

        if (sheet is null)

        {

            return NotFound();

        }



        // Access is checked only after the sheet is loaded, because the task ID comes from the
        // sheet. Both this case and a missing sheet return NotFound, so a caller cannot tell them
        // apart.
        if (!await AccessibleTasks()

            .AsNoTracking()

            .AnyAsync(x => x.Id == sheet.TeachingTaskId, cancellationToken))

        {

            return NotFound();

        }



        // Only Approved exemptions count; pending or rejected ones leave CanCheckIn unaffected.
        // Both sets are used only for the CanCheckIn test below.
        var exemptStudentIds = await dbContext.CourseExemptions

            .Where(e => e.TeachingTaskId == sheet.TeachingTaskId

                && e.Status == ApprovalStatus.Approved)

            .Select(e => e.StudentId)

            .ToHashSetAsync(cancellationToken);



        var deferredStudentIds = await dbContext.DeferredExams

            .Where(e => e.TeachingTaskId == sheet.TeachingTaskId

                && e.Status == ApprovalStatus.Approved)

            .Select(e => e.StudentId)

            .ToHashSetAsync(cancellationToken);

        var canManageTask = await CanManageTaskAsync(sheet.TeachingTaskId, cancellationToken);

        // Only a task manager viewing a Draft sheet gets true. The audit fields are returned
        // only then; this flag is passed to the client.
        var showAttemptDetails = sheet.Status == AttendanceSheetStatus.Draft

            && canManageTask;

        // Captured once so the 24-hour window and both IsCheckInOpen calls use the same instant,
        // and the per-record and sheet-level open states cannot disagree.
        var now = DateTime.UtcNow;

        // Every attempt for this sheet is loaded into memory; grouping, flag parsing and counting
        // below run on this list rather than in the database.
        var attempts = await dbContext.AttendanceCheckInAttempts

            .AsNoTracking()

            .Where(x => x.AttendanceSheetId == id)

            .Select(x => new

            {

                x.StudentId,

                x.CreatedAt,

                x.IsSuccessful,

                x.FailureCode,

                x.DeviceIdentifierHash,

                x.DevicePlatform,

                x.IpAddress,

                x.RiskFlags

            })

            .ToListAsync(cancellationToken);

        // Each student's attempts are sorted newest first, so FirstOrDefault below yields the
        // latest attempt and the latest successful one.
        var attemptsByStudent = attempts

            .GroupBy(x => x.StudentId)

            .ToDictionary(x => x.Key, x => x.OrderByDescending(a => a.CreatedAt).ToList());

        // Distinct hashes of successful attempts on this sheet, compared ordinally, which limits
        // the cross-sheet query below to these devices.
        var recentSuccessfulDeviceHashes = attempts

            .Where(x => x.IsSuccessful && x.DeviceIdentifierHash is not null)

            .Select(x => x.DeviceIdentifierHash!)

            .Distinct(StringComparer.Ordinal)

            .ToList();

        var deviceReuseCounts = new Dictionary<string, int>(StringComparer.Ordinal);

        // With no successful hashed attempts the query is skipped, deviceReuseCounts stays empty
        // and no record can be flagged SharedDevice.
        if (recentSuccessfulDeviceHashes.Count > 0)

        {

            // Counts distinct students per device hash over successful attempts in the last 24
            // hours on any sheet. Example: if students A and B both succeeded with hash H, H maps
            // to 2 and both are flagged; one student using H on several sheets gives 1 and no
            // flag.
            var reusedDevices = await dbContext.AttendanceCheckInAttempts

                .AsNoTracking()

                .Where(x => x.IsSuccessful

                    && x.CreatedAt >= now.AddHours(-24)

                    && x.DeviceIdentifierHash != null)

                .WhereIn(recentSuccessfulDeviceHashes, x => x.DeviceIdentifierHash!)

                .GroupBy(x => x.DeviceIdentifierHash!)

                .Select(x => new

                {

                    DeviceIdentifierHash = x.Key,

                    StudentCount = x.Select(a => a.StudentId).Distinct().Count()

                })

                .ToListAsync(cancellationToken);

            deviceReuseCounts = reusedDevices.ToDictionary(

                x => x.DeviceIdentifierHash,

                x => x.StudentCount,

                StringComparer.Ordinal);

        }

        var records = sheet.Records.Select(record =>

        {

            // A student with no attempts gets an empty list, so latestAttempt and
            // deviceIdentifierHash are null and all counts are zero.
            var studentAttempts = attemptsByStudent.GetValueOrDefault(record.StudentId) ?? [];

            var latestAttempt = studentAttempts.FirstOrDefault();

            // Only the newest successful attempt's device is used for HasDevice and the
            // shared-device test; older successful attempts on other devices are ignored.
            var deviceIdentifierHash = studentAttempts

                .FirstOrDefault(x => x.IsSuccessful)?.DeviceIdentifierHash;

            var isSharedDevice = deviceIdentifierHash is not null

                && deviceReuseCounts.GetValueOrDefault(deviceIdentifierHash) > 1;

            // RiskFlags is stored as a comma-separated string. Entries are split, trimmed,
            // stripped of empties, joined with SharedDevice when it applies, and deduplicated.
            // Example: "HighFrequency, RepeatedFailures" and "HighFrequency" give
            // ["HighFrequency", "RepeatedFailures"].
            var riskFlags = studentAttempts

                .Where(x => !string.IsNullOrEmpty(x.RiskFlags))

                .SelectMany(x => x.RiskFlags!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))

                .Concat(isSharedDevice ? new[] { "SharedDevice" } : Array.Empty<string>())

                .Distinct(StringComparer.Ordinal)

                .ToArray();

            // CanCheckIn needs an open check-in window, no recorded check-in, and no approved
            // exemption or deferral. CheckInAudit is null unless showAttemptDetails is set, but
            // the attempt counts and RiskFlags are always returned.
            return new

            {

                record.StudentId,

                record.StudentNumber,

                record.Name,

                record.ClassName,

                record.Status,

                record.Notes,

                record.CheckInAt,

                record.CheckedInMethod,

                record.CheckInAccuracyMeters,

                record.CheckInDistanceMeters,

                CanCheckIn = IsCheckInOpen(sheet.Status, sheet.CheckInMethod, sheet.CheckInStartsAt, sheet.CheckInEndsAt, now)

                    && record.CheckInAt is null

                    && !exemptStudentIds.Contains(record.StudentId)

                    && !deferredStudentIds.Contains(record.StudentId),

                HasDevice = deviceIdentifierHash is not null,

                CheckInAudit = showAttemptDetails ? new

                {

                    LastFailureCode = latestAttempt?.FailureCode,

                    LastDevicePlatform = latestAttempt?.DevicePlatform,

                    LastIpAddress = latestAttempt?.IpAddress,

                    DeviceStudentCount = deviceIdentifierHash is null ? 0 : deviceReuseCounts.GetValueOrDefault(deviceIdentifierHash),

                    SuccessfulAttemptCount = studentAttempts.Count(x => x.IsSuccessful)

                } : null,

                AttemptCount = studentAttempts.Count,

                FailedAttemptCount = studentAttempts.Count(x => !x.IsSuccessful),

                RiskFlags = riskFlags

            };
        }).ToList();

        // CheckedInCount counts records that have CheckInAt set. HighFrequencyCount counts a
        // record once even when it carries both HighFrequency and RepeatedFailures.
        return Ok(new

        {

            Sheet = new

            {

                sheet.Id,

                sheet.TeachingTaskId,

                sheet.Name,

                sheet.AttendanceDate,

                sheet.Status,

                sheet.CheckInMethod,

                sheet.CheckInStartsAt,

                sheet.CheckInEndsAt,

                sheet.TargetLatitude,

                sheet.TargetLongitude,

                sheet.LocationRadiusMeters,

                IsCheckInOpen = IsCheckInOpen(sheet.Status, sheet.CheckInMethod, sheet.CheckInStartsAt, sheet.CheckInEndsAt, now),

                CheckedInCount = sheet.Records.Count(r => r.CheckInAt != null),

                sheet.Notes,

                sheet.SubmittedAt,

                sheet.TaskNumber,

                sheet.TaskName,

                sheet.CourseCode,

                sheet.CourseName,

                Records = records,

                CheckInStats = new

                {

                    RiskCount = records.Count(x => x.RiskFlags.Length > 0),

                    SharedDeviceCount = records.Count(x => x.RiskFlags.Contains("SharedDevice")),

                    HighFrequencyCount = records.Count(x => x.RiskFlags.Contains("HighFrequency")

                        || x.RiskFlags.Contains("RepeatedFailures"))

                }

            },

            ShowAttemptDetails = showAttemptDetails

        });
    }
}
