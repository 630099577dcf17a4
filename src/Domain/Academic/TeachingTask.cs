/*
 * A teaching task runs one course in one term. It holds teachers, classes, schedules and allowed
 * rooms; capacity, hour figures and a week span; scheduling and student-source settings;
 * generation tags; public-course copy fields; and publication and audit times.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class TeachingTask
{
    /// <summary>
    /// The RuleTag of the tasks that public-course generation makes.
    /// </summary>
    public const string PublicCourseTag = "public-course";

    public Guid Id { get; set; }
    public string TaskNumber { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public Guid AcademicTermId { get; set; }
    public AcademicTerm AcademicTerm { get; set; } = null!;
    public Guid CourseId { get; set; }
    public Course Course { get; set; } = null!;
    public TeachingTaskStatus Status { get; set; }
    public ICollection<TeachingTaskTeacher> Teachers { get; set; } = [];
    public ICollection<TeachingTaskClass> Classes { get; set; } = [];
    public ICollection<TeachingTaskSchedule> Schedules { get; set; } = [];
    public ICollection<TeachingTaskAllowedClassroom> AllowedClassrooms { get; set; } = [];
    /// <summary>
    /// This capacity stands apart from ExpectedStudentCount and from the class snapshots, and this
    /// class does not compare them.
    /// </summary>
    public int Capacity { get; set; }
    public int StartWeek { get; set; }
    public int EndWeek { get; set; }
    public int WeeklyHours { get; set; }
    /// <summary>
    /// EffectiveWeeklyHours is stored beside WeeklyHours, and this class does not compute it.
    /// </summary>
    public int EffectiveWeeklyHours { get; set; }
    /// <summary>
    /// This is stored, not derived here from WeeklyHours and the week span. For example, 4 weekly
    /// hours over weeks 1 to 16 is not turned into 64 by this class.
    /// </summary>
    public int TotalHours { get; set; }
    public TeachingTaskSchedulingMode SchedulingMode { get; set; }
    public int ExpectedStudentCount { get; set; }
    public TeachingTaskStudentSource StudentSource { get; set; }
    public int ConcurrentClassCount { get; set; }
    public string? GenerationBatchCode { get; set; }
    /// <summary>
    /// Free-form and nullable. IsPublicCourseTask is a separate flag that this class does not set
    /// from RuleTag.
    /// </summary>
    public string? RuleTag { get; set; }
    public string? Notes { get; set; }
    public bool IsPublicCourseTask { get; set; }
    public TeachingTaskProductionPath ProductionPath { get; set; }
    public bool IsCopiedPublicCourseTask { get; set; }
    /// <summary>
    /// A bare nullable id, with no navigation property beside it.
    /// </summary>
    public Guid? SourceNormalTaskId { get; set; }
    /// <summary>
    /// IsEditable and EditMode are independent fields, and nothing here makes one follow the other.
    /// </summary>
    public bool IsEditable { get; set; }
    public PublicCourseCopiedTaskEditMode EditMode { get; set; }
    /// <summary>
    /// A bare id with no navigation, paired with PublishedAt; both stay null until they are set.
    /// </summary>
    public Guid? PublishedBy { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
