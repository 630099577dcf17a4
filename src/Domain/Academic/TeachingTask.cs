namespace Jiaowu.Api.Domain.Academic;

public sealed class TeachingTask
{
    public Guid Id { get; set; }
    public string TaskNumber { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public Guid AcademicTermId { get; set; }
    public AcademicTerm AcademicTerm { get; set; } = null!;
    public Guid CourseId { get; set; }
    public Course Course { get; set; } = null!;
    public TeachingTaskStatus Status { get; set; }
    public int Capacity { get; set; }
    public int StartWeek { get; set; }
    public int EndWeek { get; set; }
    public int WeeklyHours { get; set; }
    public ICollection<TeachingTaskTeacher> Teachers { get; set; } = [];
    public ICollection<TeachingTaskClass> Classes { get; set; } = [];
}
