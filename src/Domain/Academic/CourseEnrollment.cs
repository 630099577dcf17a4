/*
 * A student's place in one course-selection offering, with its status and optional times for
 * enrolling, waitlisting and withdrawing.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class CourseEnrollment
{
    public Guid Id { get; set; }
    public Guid CourseSelectionOfferingId { get; set; }
    public CourseSelectionOffering CourseSelectionOffering { get; set; } = null!;
    public CourseEnrollmentStatus Status { get; set; }
    public Guid StudentId { get; set; }
    public Student Student { get; set; } = null!;
    /// <summary>
    /// Each of these three timestamps is nullable and set independently; CreatedAt is the only time
    /// that is always present.
    /// </summary>
    public DateTimeOffset? EnrolledAt { get; set; }
    public DateTimeOffset? WaitlistedAt { get; set; }
    public DateTimeOffset? WithdrawnAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
