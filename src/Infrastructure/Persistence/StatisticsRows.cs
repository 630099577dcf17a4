namespace Jiaowu.Api.Infrastructure.Persistence;

// The rows that the statistics SQL of StatisticsController.cs returns: keyless types registered in
// AppDbContext, each property named as a column alias of that SQL.

/// <summary>
/// course-nature-ratio: one college's active courses and how many are core or elective.
/// </summary>
public sealed class CourseNatureRatioRow<TId, TName, TCount>
{
    public TId CollegeId { get; set; } = default!;
    public TName CollegeName { get; set; } = default!;
    public TCount TotalCount { get; set; } = default!;
    public TCount CoreCount { get; set; } = default!;
    public TCount ElectiveCount { get; set; } = default!;
}

/// <summary>
/// course-coverage: one college's active courses.
/// </summary>
public sealed class CourseCoverageRow<TId, TName, TCount>
{
    public TId CollegeId { get; set; } = default!;
    public TName CollegeName { get; set; } = default!;
    public TCount CourseCount { get; set; } = default!;
}

/// <summary>
/// credit-completion: one course category's courses in the curriculum plans and their credits.
/// </summary>
public sealed class CreditCompletionRow<TName, TCode, TCount>
{
    public Guid CategoryId { get; set; }
    public TName CategoryName { get; set; } = default!;
    public TCode CategoryCode { get; set; } = default!;
    public TCount CourseCount { get; set; } = default!;
    public decimal AverageCredit { get; set; }
    public decimal TotalCredits { get; set; }
}

/// <summary>
/// category-distribution: one course category's active courses and their credits.
/// </summary>
public sealed class CategoryDistributionRow<TName, TCode, TCount>
{
    public Guid CategoryId { get; set; }
    public TName CategoryName { get; set; } = default!;
    public TCode CategoryCode { get; set; } = default!;
    public TCount CourseCount { get; set; } = default!;
    public TCount CoreCount { get; set; } = default!;
    public TCount ElectiveCount { get; set; } = default!;
    public decimal TotalCredits { get; set; }
}

/// <summary>
/// aggregate: the counts of all active courses.
/// </summary>
public sealed class AggregateCourseRow<TTotal, TCore, TElective, TColleges>
{
    public TTotal TotalCourses { get; set; } = default!;
    public TCore CoreCourses { get; set; } = default!;
    public TElective ElectiveCourses { get; set; } = default!;
    public TColleges CollegesWithCourses { get; set; } = default!;
}

/// <summary>
/// aggregate: the active courses in the curriculum plans and their credits.
/// </summary>
public sealed class AggregateCreditRow<TCount, TAverage, TTotal>
{
    public TCount CoursesInPlan { get; set; } = default!;
    public TAverage AverageCredit { get; set; } = default!;
    public TTotal TotalCredits { get; set; } = default!;
}
