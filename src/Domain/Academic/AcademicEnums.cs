/*
 * Declares the academic enums, each member pinned to an explicit number so reordering members or
 * adding new ones leaves existing values unchanged. Most start at 1, so default(T), which is 0,
 * names no member. AttendanceAppealStatus, EvaluationSetupStatus, Gender and
 * TeachingTaskStudentSource start at 0 instead, making 0 a named default. Several enums repeat the
 * same names and numbers, so a numeric cast between them maps each member to its same-named
 * member.
 */
namespace Jiaowu.Api.Domain.Academic;

public enum ApprovalStatus
{
    /// <summary>
    /// There is no 0 member, so an unassigned ApprovalStatus is 0 and fails Enum.IsDefined, which
    /// keeps it apart from Submitted.
    /// </summary>
    Submitted = 1,
    Approved = 2,
    Rejected = 3,
}

public enum AssessmentMethod
{
    Examination = 1,
    Assessment = 2,
}

public enum AttendanceAppealStatus
{
    /// <summary>
    /// None is 0, so a default-initialized value reads None without assignment.
    /// </summary>
    None = 0,
    Pending = 1,
    Approved = 2,
    Rejected = 3,
}

public enum AttendanceCheckInMethod
{
    Manual = 1,
    QrCode = 2,
    Location = 3,
}

public enum AttendanceSheetStatus
{
    Draft = 1,
    Submitted = 2,
}

public enum AttendanceStatus
{
    Present = 1,
    Absent = 2,
    Late = 3,
    Leave = 4,
    Excused = 5,
}

/// <summary>
/// Queued through Failed are 1 to 4 here and in the other five job status enums, so the same
/// integer means the same stage in each.
/// </summary>
public enum AutomaticScheduleJobStatus
{
    Queued = 1,
    Running = 2,
    Succeeded = 3,
    Failed = 4,
}

public enum ClassroomReservationStatus
{
    Submitted = 1,
    Approved = 2,
    Rejected = 3,
    Cancelled = 4,
}

/// <summary>
/// Draft is 1 here and Submitted is 2, one above Submitted = 1 in ApprovalStatus and
/// ClassroomReservationStatus, so equal numbers across these enums do not mean equal stages.
/// </summary>
public enum CourseAdjustmentStatus
{
    Draft = 1,
    Submitted = 2,
    Approved = 3,
    Rejected = 4,
}

public enum CourseAdjustmentType
{
    Reschedule = 1,
    Cancel = 2,
    Makeup = 3,
    Substitute = 4,
}

public enum CourseEnrollmentStatus
{
    Enrolled = 1,
    Withdrawn = 2,
    Waitlisted = 3,
    Cancelled = 4,
    Expired = 5,
}

public enum CourseNature
{
    GeneralRequired = 1,
    MajorRequired = 2,
    MajorElective = 3,
    GeneralElective = 4,
    Practice = 5,
}

public enum CourseSelectionRoundStatus
{
    Draft = 1,
    Open = 2,
    Closed = 3,
}

public enum CurriculumCourseType
{
    Required = 1,
    Elective = 2,
}

public enum CurriculumPlanStatus
{
    Draft = 1,
    Published = 2,
    Archived = 3,
}

public enum DegreeAwardBatchStatus
{
    Draft = 1,
    Published = 2,
}

/// <summary>
/// NotGranted is 1 and Granted is 2, so a default 0 is neither conclusion;
/// GraduationAuditConclusion uses the same 1 and 2 layout.
/// </summary>
public enum DegreeAwardConclusion
{
    NotGranted = 1,
    Granted = 2,
}

public enum EnrollmentType
{
    Normal = 1,
    Retake = 2,
}

public enum EvaluationSetupStatus
{
    /// <summary>
    /// Draft is 0 here, unlike Draft = 1 elsewhere, so every member sits one below its namesake in
    /// CourseSelectionRoundStatus: Open is 1 here but 2 there, and Closed is 2 here but 3 there.
    /// </summary>
    Draft = 0,
    Open = 1,
    Closed = 2,
}

public enum ExamArrangementJobStatus
{
    Queued = 1,
    Running = 2,
    Succeeded = 3,
    Failed = 4,
}

public enum ExamArrangementKind
{
    /// <summary>
    /// FormalExam and MakeupExam are 1 and 2 both here and in ExamPublishJobKind, so casting one
    /// kind to the other by number keeps the member name.
    /// </summary>
    FormalExam = 1,
    MakeupExam = 2,
}

public enum ExamPlanStatus
{
    Draft = 1,
    Published = 2,
    Archived = 3,
}

public enum ExamPublishJobKind
{
    FormalExam = 1,
    MakeupExam = 2,
}

public enum ExamPublishJobStatus
{
    Queued = 1,
    Running = 2,
    Succeeded = 3,
    Failed = 4,
}

public enum ExamSignInExportJobStatus
{
    Queued = 1,
    Running = 2,
    Succeeded = 3,
    Failed = 4,
}

public enum ExperimentArrangementMode
{
    Centralized = 1,
    SelfScheduled = 2,
}

public enum ExperimentBookingStatus
{
    Booked = 1,
    Cancelled = 2,
}

public enum ExperimentGradeItemKind
{
    Operation = 1,
    Report = 2,
    Result = 3,
    Defense = 4,
    Attendance = 5,
    Safety = 6,
    Other = 7,
}

public enum ExperimentGradeSheetStatus
{
    /// <summary>
    /// Members and numbers match GradeSheetStatus one for one, from Draft 1 through Returned 5.
    /// </summary>
    Draft = 1,
    Submitted = 2,
    Approved = 3,
    Published = 4,
    Returned = 5,
}

public enum ExperimentParticipationStatus
{
    Pending = 1,
    Completed = 2,
    Absent = 3,
    Excused = 4,
    Makeup = 5,
    Exempt = 6,
}

public enum ExperimentProjectStatus
{
    Draft = 1,
    Published = 2,
    Closed = 3,
}

public enum ExperimentSessionStatus
{
    Scheduled = 1,
    Cancelled = 2,
}

public enum Gender
{
    /// <summary>
    /// Unknown is 0, so a default-initialized Gender reads Unknown.
    /// </summary>
    Unknown = 0,
    Male = 1,
    Female = 2,
}

public enum GradeExamStatus
{
    Normal = 1,
    Absent = 2,
    Deferred = 3,
    Exempt = 4,
    Makeup = 5,
}

public enum GradeItemSourceType
{
    Manual = 1,
    ExperimentSummary = 2,
}

public enum GradeModificationStatus
{
    /// <summary>
    /// Rejected is 4, after Approved at 3, so sorting by number puts rejected requests last,
    /// whatever step they were rejected at.
    /// </summary>
    TeacherSubmitted = 1,
    CollegeApproved = 2,
    Approved = 3,
    Rejected = 4,
}

public enum GradeSheetStatus
{
    Draft = 1,
    Submitted = 2,
    Approved = 3,
    Published = 4,
    Returned = 5,
}

public enum GraduationAuditBatchStatus
{
    Draft = 1,
    Published = 2,
}

public enum GraduationAuditConclusion
{
    Ineligible = 1,
    Eligible = 2,
}

public enum GraduationClearanceBatchStatus
{
    Open = 1,
    Closed = 2,
}

public enum GraduationClearanceRecordStatus
{
    Pending = 1,
    Completed = 2,
    Waived = 3,
}

public enum MakeupExamAutoJobStatus
{
    Queued = 1,
    Running = 2,
    Succeeded = 3,
    Failed = 4,
}

public enum MakeupExamPlanStatus
{
    Draft = 1,
    Published = 2,
    Archived = 3,
}

public enum MakeupReason
{
    Failed = 1,
    Absent = 2,
    DeferredApproved = 3,
}

public enum MessageAudienceType
{
    School = 1,
    College = 2,
    TeachingTask = 3,
    Custom = 4,
}

public enum NotificationCategory
{
    General = 1,
    Approval = 2,
    Schedule = 3,
    Grade = 4,
    Attendance = 5,
    CourseSelection = 6,
    Warning = 7,
}

public enum OfficialDocumentStatus
{
    Valid = 1,
    Invalidated = 2,
    Superseded = 3,
}

public enum OfficialDocumentType
{
    Transcript = 1,
    StudentStatusCertificate = 2,
}

public enum OtherExamBatchStatus
{
    Draft = 1,
    Published = 2,
}

public enum OtherExamMetricKind
{
    PassFail = 1,
    Level = 2,
    Score = 3,
}

public enum PlannedCourseImportSessionStatus
{
    Pending = 1,
    Applied = 2,
    Cancelled = 3,
}

/// <summary>
/// How a copied public-course task may be changed: AllowEdits also marks a generation as making
/// copies.
/// </summary>
public enum PublicCourseCopiedTaskEditMode
{
    AllowEdits = 1,
    AllowEditsAndDelete = 2,
}

public enum ScheduleEntryKind
{
    Lecture = 1,
    Experiment = 2,
}

public enum SchedulePlanStatus
{
    Draft = 1,
    Published = 2,
    Archived = 3,
}

public enum SchedulePublishJobStatus
{
    Queued = 1,
    Running = 2,
    Succeeded = 3,
    Failed = 4,
}

public enum StudentStatus
{
    Active = 1,
    Suspended = 2,
    Graduated = 3,
    Withdrawn = 4,
}

public enum StudentStatusChangeState
{
    /// <summary>
    /// Rejected is 5 and Cancelled is 6, both above Approved at 4, so any value above 4 is one of
    /// these two.
    /// </summary>
    Submitted = 1,
    CounselorApproved = 2,
    CollegeApproved = 3,
    Approved = 4,
    Rejected = 5,
    Cancelled = 6,
}

public enum StudentStatusChangeType
{
    Suspension = 1,
    Resumption = 2,
    Withdrawal = 3,
}

public enum TeacherCourseApplicationStatus
{
    Pending = 1,
    Approved = 2,
    Rejected = 3,
    Withdrawn = 4,
}

public enum TeacherStatus
{
    Active = 1,
    OnLeave = 2,
    Retired = 3,
    Departed = 4,
}

/// <summary>
/// How a task was made; unset (0) is a task made before production paths were recorded.
/// </summary>
public enum TeachingTaskProductionPath
{
    /// <summary>
    /// The only member is 1, and 0, the unset value, has no member, so Enum.IsDefined is false for
    /// 0 even though the type still holds it.
    /// </summary>
    PublicCourseProduction = 1,
}

public enum TeachingTaskSchedulingMode
{
    Standard = 1,
    Flexible = 2,
}

/// <summary>
/// Whether a teaching task has its teachers, or its classrooms: Missing when it has none.
/// </summary>
public enum TeachingTaskStaffingMatchStatus
{
    /// <summary>
    /// Missing is 1, not 0, so a default-initialized value is neither Missing nor Assigned.
    /// </summary>
    Missing = 1,
    Assigned = 2,
}

public enum TeachingTaskStatus
{
    Draft = 1,
    Published = 2,
    Closed = 3,
}

/// <summary>
/// Where a task's students come from: None (0) when no class brings any.
/// </summary>
public enum TeachingTaskStudentSource
{
    None = 0,
    SelectedClasses = 1,
}

public enum TermSeason
{
    Autumn = 1,
    Spring = 2,
    Summer = 3,
}

public enum WarningStatus
{
    Active = 1,
    Acknowledged = 2,
    Resolved = 3,
    Dismissed = 4,
}

public enum WarningType
{
    FailedCredits = 1,
    LowGPA = 2,
    Absenteeism = 3,
    GraduationDelay = 4,
}

public enum WeekPattern
{
    /// <summary>
    /// All is 1, so a default 0 names no pattern.
    /// </summary>
    All = 1,
    Odd = 2,
    Even = 3,
}
