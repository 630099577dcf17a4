/*
 * Integration tests of the statistics reports, all run against one seeded data set and read as
 * JSON. Seed keeps its task in a static field, so the data is written once and every later call
 * awaits the same task; Get seeds first, then calls a report with a client of the given role and
 * college. Text, Row and Rows flatten JSON into space- and semicolon-joined strings, so each
 * assertion compares one line of expected figures. Calls with no cache flag or with useCache=true
 * are also checked against a fresh, uncached answer.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Jiaowu.Api.Domain.Academic;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Tests;

/// <summary>
/// One data set for every report: Alpha (major Math, Class A: S1 95 and S2 55 in Calc), Beta
/// (Bio, Class B: S3 80 in Cells) and Gamma (no course); active courses Calc, Algebra (Alpha) and
/// Cells (Beta), Old inactive; the Math plan links Calc, Cells and Old, the Bio plan Cells.
/// </summary>
public sealed class StatisticsTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    /// <summary>
    /// The first caller starts the seeding and the rest await it; a failed seed stays stored as a
    /// faulted task, so later tests fail on the same error.
    /// </summary>
    private static Task<(Guid Alpha, Guid Beta)>? seeded;

    private Task<(Guid Alpha, Guid Beta)> Seed() => seeded ??= api.Db(async db =>
    {
        var alpha = new College { Name = "Alpha" };
        var beta = new College { Name = "Beta" };
        var classA = new AdministrativeClass { Name = "Class A", Grade = 2024, Major = new Major { Name = "Math", College = alpha } };
        var classB = new AdministrativeClass { Name = "Class B", Grade = 2025, Major = new Major { Name = "Bio", College = beta } };
        var core = new CourseCategory { Name = "Core", Code = "K1", SortOrder = 1, IsEnabled = true };
        var other = new CourseCategory { Name = "Other", Code = "K2", SortOrder = 2, IsEnabled = true };
        // Codes are the upper-cased names, which the reports show as CALC and CELLS.
        Course Course(string name, College college, CourseCategory category, decimal credits, CourseNature nature, bool enabled = true) =>
            new() { Code = name.ToUpperInvariant(), Name = name, College = college, CourseCategory = category, Credits = credits, Nature = nature, IsEnabled = enabled };
        var calc = Course("Calc", alpha, core, 4, CourseNature.GeneralRequired);
        var cells = Course("Cells", beta, other, 2, CourseNature.MajorElective);
        // Old is disabled, so reports that count active courses leave it out although the Math
        // plan links it.
        var old = Course("Old", alpha, core, 3, CourseNature.MajorRequired, enabled: false);
        var term = new AcademicTerm { Name = "2025-2026-1" };
        // Each sheet is published and gets its own task in the one term.
        GradeSheet Sheet(Course course) => new()
        {
            Status = GradeSheetStatus.Published,
            TeachingTask = new TeachingTask { Name = course.Name, Course = course, AcademicTerm = term }
        };
        // The enrollment year is the class grade, so the students report sees intake years 2024
        // and 2025.
        GradeRecord Record(GradeSheet sheet, string number, AdministrativeClass administrativeClass, Gender gender, decimal score, decimal gradePoint) => new()
        {
            GradeSheet = sheet,
            Student = new Student { StudentNumber = number, Name = "Name " + number, AdministrativeClass = administrativeClass, Gender = gender, EnrollmentYear = administrativeClass.Grade, Status = StudentStatus.Active },
            TotalScore = score,
            GradePoint = gradePoint
        };
        var calcSheet = Sheet(calc);
        // Algebra has no records and no plan link, so it counts only in the course reports.
        db.AddRange(
            Course("Algebra", alpha, core, 3, CourseNature.MajorRequired),
            Record(calcSheet, "S1", classA, Gender.Male, 95, 4),
            Record(calcSheet, "S2", classA, Gender.Male, 55, 0),
            Record(Sheet(cells), "S3", classB, Gender.Female, 80, 3),
            new College { Name = "Gamma" },
            new CurriculumPlan { Major = classB.Major, Modules = [new CurriculumModule { Courses = [new() { Course = cells }] }] },
            new CurriculumPlan
            {
                Major = classA.Major,
                Modules = [new CurriculumModule { Courses = [new() { Course = calc }, new() { Course = cells }, new() { Course = old }] }]
            });
        await db.SaveChangesAsync();
        return (alpha.Id, beta.Id);
    });

    private async Task<JsonElement> Get(string report, string roles = "AcademicAdmin", Guid? collegeId = null)
    {
        await Seed();
        return await api.Client(roles, collegeId).GetFromJsonAsync<JsonElement>("api/statistics/" + report);
    }

    /// <summary>
    /// Numbers print in invariant culture with at most four decimals and no trailing zeros: 66.670
    /// becomes 66.67, 4.0 becomes 4 and 76.66666 becomes 76.6667.
    /// </summary>
    private static string Text(JsonElement value) =>
        value.ValueKind == JsonValueKind.Number ? value.GetDecimal().ToString("0.####", CultureInfo.InvariantCulture) : value.ToString();

    /// <summary>
    /// Values of one row are joined with spaces, and Rows joins rows with "; ", so an expected line
    /// reads like a small table.
    /// </summary>
    private static string Row(JsonElement row, params string[] names) => string.Join(" ", names.Select(name => Text(row.GetProperty(name))));

    private static string Rows(JsonElement rows, params string[] names) => string.Join("; ", rows.EnumerateArray().Select(row => Row(row, names)));

    [Fact]
    public async Task Course_reports_count_the_active_courses_by_college_category_and_plan()
    {
        var ratio = await Get("course-nature-ratio");
        var coverage = await Get("course-coverage?useCache=false");
        var distribution = await Get("category-distribution");
        var aggregate = await Get("aggregate?useCache=false");

        // Core is the required natures (Calc, Algebra), elective the elective ones (Cells).
        Assert.Equal("Alpha 2 2 0; Beta 1 0 1", Rows(ratio.GetProperty("items"), "collegeName", "totalCourses", "coreCourses", "electiveCourses"));
        // coreRatio 66.67 = 2 ÷ 3 × 100, rounded to two places.
        Assert.Equal("3 2 1 66.67", Row(ratio.GetProperty("summary"), "totalCourses", "coreCourses", "electiveCourses", "coreRatio"));
        // Two of the three colleges have an active course, giving 66.67; Gamma still appears in
        // the breakdown with 0.
        Assert.Equal("3 2 66.67", Row(coverage, "totalCourses", "collegesWithCourses", "coverageRate"));
        Assert.Equal("Alpha 2; Beta 1; Gamma 0", Rows(coverage.GetProperty("breakdown"), "collegeName", "courseCount"));
        // Only active plan courses count: Core holds Calc alone (4 credits, Old left out), while
        // Other holds Cells once but totals 4 credits because both plans link it.
        Assert.Equal("Core K1 1 4 4; Other K2 1 2 4",
            Rows((await Get("credit-completion")).GetProperty("items"), "categoryName", "categoryCode", "courseCount", "averageCredit", "totalCredits"));
        // Core's 7 credits are Calc 4 plus Algebra 3; plan links play no part in this report.
        Assert.Equal("Core 2 2 0 7; Other 1 0 1 2",
            Rows(distribution.GetProperty("items"), "categoryName", "courseCount", "coreCourses", "electiveCourses", "totalCredits"));
        Assert.Equal("3 2 1 66.67 2", Row(aggregate.GetProperty("courseStats"), "totalCourses", "coreCourses", "electiveCourses", "coreRatio", "collegesWithCourses"));
        // Two distinct active plan courses; the total 8 is Calc 4 plus Cells 2 in each of two
        // plans, and the average is 8 ÷ 3 links = 2.67.
        Assert.Equal("2 2.67 8", Row(aggregate.GetProperty("creditStats"), "coursesInPlan", "averageCredit", "totalCredits"));
        // Repeated cached calls must give exactly the text of the uncached answer.
        Assert.Equal(aggregate.GetRawText(), (await Get("aggregate")).GetRawText());
        Assert.Equal(aggregate.GetRawText(), (await Get("aggregate")).GetRawText());
    }

    [Fact]
    public async Task Course_reports_keep_to_their_filters()
    {
        var (alpha, beta) = await Seed();
        var bioPlan = await api.Db(db => db.CurriculumPlans.Where(x => x.Major.Name == "Bio").Select(x => x.Id).SingleAsync());
        var coverage = await Get($"course-coverage?collegeId={beta}");
        var aggregate = await Get($"aggregate?collegeId={beta}&majorInfoId={bioPlan}");

        // Alpha with nature filter 2 leaves one course.
        Assert.Equal("Alpha 1", Rows((await Get($"course-nature-ratio?collegeId={alpha}&nature=2")).GetProperty("items"), "collegeName", "totalCourses"));
        // Limited to Beta, coverage sees one course in one college: 100.
        Assert.Equal("1 1 100", Row(coverage, "totalCourses", "collegesWithCourses", "coverageRate"));
        Assert.Equal("Beta 1", Rows(coverage.GetProperty("breakdown"), "collegeName", "courseCount"));
        // The Bio plan links only Cells: 1 course of 2 credits.
        Assert.Equal("Other 1 2 2", Rows((await Get($"credit-completion?majorInfoId={bioPlan}")).GetProperty("items"), "categoryName", "courseCount", "averageCredit", "totalCredits"));
        // A category with no course of the college counts 0.
        Assert.Equal("Core 0; Other 1", Rows((await Get($"category-distribution?collegeId={beta}")).GetProperty("items"), "categoryName", "courseCount"));
        Assert.Equal("1 1", Row(aggregate.GetProperty("courseStats"), "totalCourses", "collegesWithCourses"));
        // The Bio plan counts Cells once, so average and total are both 2.
        Assert.Equal("1 2 2", Row(aggregate.GetProperty("creditStats"), "coursesInPlan", "averageCredit", "totalCredits"));
    }

    [Fact]
    public async Task Grade_record_reports_group_the_scored_records()
    {
        var (alpha, _) = await Seed();
        var fails = await Get("fail-distribution");
        var dashboard = await Get("dashboard");

        // Beta's single 80 passes (100, average 80); Alpha has 95 and 55, so one fail, 50 and
        // average 75.
        Assert.Equal("Beta 1 0 100 80; Alpha 2 1 50 75", Rows(await Get("pass-rate-by-dimension"), "name", "total", "fail", "passRate", "avgScore"));
        Assert.Equal("CELLS Cells 100; CALC Calc 50", Rows(await Get("pass-rate-by-dimension?dimension=course"), "name", "passRate"));
        Assert.Equal("Class B 100; Class A 50", Rows(await Get("pass-rate-by-dimension?dimension=class"), "name", "passRate"));
        // Only S2's 55 fails; its row carries Calc's 4 credits and S2's college, major and class.
        Assert.Equal(1, fails.GetProperty("totalFailCount").GetInt32());
        Assert.Equal("S2 Name S2 CALC Calc 55 4 Alpha Math Class A",
            Rows(fails.GetProperty("records"), "studentNo", "studentName", "courseCode", "courseName", "score", "credit", "college", "major", "class"));
        // Math's excellentRate 50 counts S1's 95 as excellent, while S3's 80 in Bio is not.
        Assert.Equal("Bio 1 80 1 100 0; Math 2 75 1 50 50",
            Rows(await Get("major-comparison"), "major", "studentCount", "avgScore", "passCount", "passRate", "excellentRate"));
        // Alpha alone: two students, pass and excellent rates 50 each, average 75.
        Assert.Equal("2 50 50 75", Row(await Get($"college/{alpha}/summary"), "totalStudents", "passRate", "excellentRate", "avgScore"));
        // Two of three records pass, shown to one decimal as 66.7.
        Assert.Equal("3 66.7 1 5.11", Row(dashboard.GetProperty("kpis"), "totalStudents", "passRate", "failCount", "avgGpa"));
        // The rate per major equals its average score: Bio 80, Math 75.
        Assert.Equal("Bio 80 1; Math 75 2", Rows(dashboard.GetProperty("majors"), "name", "rate", "students"));
        Assert.Equal(dashboard.GetRawText(), (await Get("dashboard?useCache=false")).GetRawText());
    }

    [Fact]
    public async Task Fail_distribution_counts_every_failing_record_and_lists_100()
    {
        // A separate factory keeps the 101 failing records out of the shared seeded data.
        await using var other = new ApiFactory();
        var college = await other.College();
        var student = await other.Student(college.Id);
        var sheet = await other.Add(new GradeSheet { TeachingTaskId = (await other.TeachingTask((await other.Course(college.Id)).Id, (await other.Term()).Id)).Id });
        await other.Db(db =>
        {
            // All 101 records belong to one student and score 50.
            db.AddRange(Enumerable.Range(0, 101).Select(_ => new GradeRecord { GradeSheetId = sheet.Id, StudentId = student.Id, TotalScore = 50 }));
            return db.SaveChangesAsync();
        });

        var fails = await other.Client("AcademicAdmin").GetFromJsonAsync<JsonElement>("api/statistics/fail-distribution");
        // The count covers all 101 records while the list stops at 100.
        Assert.Equal((101, 100), (fails.GetProperty("totalFailCount").GetInt32(), fails.GetProperty("records").GetArrayLength()));
    }

    [Fact]
    public async Task Grades_and_pass_rates_give_the_same_figures_with_and_without_the_cache()
    {
        var grades = await Get("grades?useCache=false");
        var passRates = await Get("pass-rates?useCache=false");

        // Scores 55, 80 and 95 fall into the first and the last two of five buckets; the grade
        // points 0, 3 and 4 give the same counts.
        Assert.Equal("1; 0; 0; 1; 1", Rows(grades.GetProperty("scoreDistribution"), "count"));
        Assert.Equal("1; 0; 0; 1; 1", Rows(grades.GetProperty("gpaDistribution"), "count"));
        // Pass rates here are fractions: Alpha passes 1 of 2.
        Assert.Equal("Alpha 2 0.5 75; Beta 1 1 80", Rows(grades.GetProperty("collegeComparison"), "collegeName", "totalRecords", "passRate", "averageScore"));
        Assert.Equal("Calc 2 75; Cells 1 80", Rows(grades.GetProperty("courseAnalysis"), "courseName", "recordCount", "averageScore"));
        // Average 230 ÷ 3 is shown as 76.7 and the pass rate 2 ÷ 3 as 0.6667.
        Assert.Equal("76.7 0.6667 3", Row(grades.GetProperty("summary"), "averageScore", "passRate", "totalCount"));
        Assert.Equal("0.6667 3", Row(passRates, "rate", "total"));
        Assert.Equal("Beta 1; Alpha 0.5", Rows(passRates.GetProperty("colleges"), "collegeName", "rate"));
        // Only Calc is listed as a hard course; everyone passes Cells.
        Assert.Equal("CALC Calc 2 0.5", Rows(passRates.GetProperty("hardCourses"), "courseCode", "courseName", "total", "rate"));
        // The trend's average keeps four decimals through Text: 76.6667.
        Assert.Equal("2025-2026-1 76.6667", Rows(passRates.GetProperty("trend"), "termName", "averageScore"));
        // The rows are sorted here because the server's order is not part of what is checked.
        Assert.Equal("GeneralRequired 2 0.5; MajorElective 1 1",
            string.Join("; ", passRates.GetProperty("courseNature").EnumerateArray().Select(x => Row(x, "nature", "total", "rate")).Order()));
        // The first cached call fills the cache, the second reads it.
        for (var call = 0; call < 2; call++)
        {
            Assert.Equal(grades.GetRawText(), (await Get("grades")).GetRawText());
            Assert.Equal(passRates.GetRawText(), (await Get("pass-rates?useCache=true")).GetRawText());
        }
    }

    [Fact]
    public async Task Students_report_counts_the_filtered_students_and_every_intake_year()
    {
        var students = await Get("students?useCache=true");
        var intake2025 = await Get("students?enrollmentYear=2025");

        Assert.Equal("Alpha 2; Beta 1", Rows(students.GetProperty("byCollege"), "collegeName", "count"));
        Assert.Equal("Class A 2024 Math 2; Class B 2025 Bio 1", Rows(students.GetProperty("byClass"), "className", "grade", "majorName", "count"));
        Assert.Equal("2024 2; 2025 1", Rows(students.GetProperty("byGrade"), "grade", "count"));
        // Sorted for the same reason: the gender order is left to the server.
        Assert.Equal("Female 1; Male 2", string.Join("; ", students.GetProperty("byGender").EnumerateArray().Select(x => Row(x, "gender", "count")).Order()));
        Assert.Equal("Active 3", Rows(students.GetProperty("byStatus"), "status", "count"));
        Assert.Equal(3, students.GetProperty("summary").GetProperty("total").GetInt32());
        // Filtering intake year 2025 leaves one student in the summary, while byYear still lists
        // every intake year.
        Assert.Equal(1, intake2025.GetProperty("summary").GetProperty("total").GetInt32());
        Assert.Equal("2024 2; 2025 1", Rows(intake2025.GetProperty("byYear"), "year", "count"));
    }

    [Fact]
    public async Task A_college_admin_is_held_to_the_own_college()
    {
        var (alpha, beta) = await Seed();

        // Alpha's admin sees Alpha's two records and two students without naming the college, and
        // naming the own college is accepted too.
        Assert.Equal(2, (await Get("grades", "CollegeAdmin", alpha)).GetProperty("summary").GetProperty("totalCount").GetInt32());
        Assert.Equal(2, (await Get($"pass-rates?collegeId={alpha}", "CollegeAdmin", alpha)).GetProperty("total").GetInt32());
        Assert.Equal(2, (await Get("students?useCache=true", "CollegeAdmin", alpha)).GetProperty("summary").GetProperty("total").GetInt32());
        // A Leader may filter on any college, here Beta's one student.
        Assert.Equal(1, (await Get($"students?collegeId={beta}", "Leader")).GetProperty("summary").GetProperty("total").GetInt32());
        // Naming another college gives 403 for each report.
        foreach (var report in new[] { "grades", "pass-rates", "students" })
        {
            var response = await api.Client("CollegeAdmin", alpha).GetAsync($"api/statistics/{report}?collegeId={beta}");
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        }
    }

    [Fact]
    public async Task Chart_reports_build_their_series_and_the_overview_joins_them()
    {
        var collegeCourse = await Get("college-course");
        var trend = (await Get("class-trend")).GetProperty("data").GetProperty("series");
        var distribution = (await Get("grade-distribution?useCache=false")).GetProperty("data");
        var overview = (await Get("dashboard-overview?includeTrend=false")).GetProperty("data");

        // Only passing records enter college-course.
        Assert.Equal("Alpha Calc 1 95; Beta Cells 1 80", Rows(collegeCourse.GetProperty("data"), "collegeName", "courseName", "studentCount", "averageScore"));
        // Class trend lists Class B first, unlike the grade distribution below.
        Assert.Equal("Class B Cells; Class A Calc", Rows(trend, "className", "courseName"));
        // Each trend series has one point at x 0 carrying the class average: Cells 80, Calc 75.
        Assert.Equal("0 80; 0 75", string.Join("; ", trend.EnumerateArray().Select(x => Rows(x.GetProperty("points"), "x", "y"))));
        Assert.Equal("Class A Calc; Class B Cells", Rows(distribution.GetProperty("series"), "className", "courseName"));
        // Calc's 55 and 95 fill the first and the last of five buckets.
        Assert.Equal("1; 0; 0; 0; 1", Rows(distribution.GetProperty("series")[0].GetProperty("points"), "y"));
        // With includeTrend=false the overview leaves its class trend null.
        Assert.Equal(JsonValueKind.Null, overview.GetProperty("classTrend").ValueKind);
        Assert.Equal(distribution.GetRawText(), overview.GetProperty("gradeDistribution").GetRawText());
        Assert.Equal(collegeCourse.GetProperty("data").GetRawText(), overview.GetProperty("collegeCourse").GetRawText());
        var cached = await Get("college-course");
        // The first call reports db as its source and the second cache, with the same data.
        Assert.Equal(("db", "cache"), (collegeCourse.GetProperty("source").GetString(), cached.GetProperty("source").GetString()));
        Assert.Equal(collegeCourse.GetProperty("data").GetRawText(), cached.GetProperty("data").GetRawText());
    }

    [Fact]
    public async Task Advanced_overview_ranks_by_the_pass_threshold()
    {
        var overview = (await Get("advanced-overview?useCache=false")).GetProperty("data");

        // Alpha's Calc has 2 records, 1 passed and 1 failed, for 50.
        Assert.Equal("Alpha Calc 2 1 1 50; Beta Cells 1 1 0 100",
            Rows(overview.GetProperty("passFailByCollegeCourse"), "collegeName", "courseName", "total", "passed", "failed", "passRate"));
        // The class ranking puts the lower pass rate first, the college ranking the higher.
        Assert.Equal("Class A 50; Class B 100", Rows(overview.GetProperty("classWeaknessRanking"), "className", "passRate"));
        Assert.Equal("Beta 100; Alpha 50", Rows(overview.GetProperty("collegePassRanking"), "collegeName", "passRate"));
        Assert.Equal("Alpha 1; Beta 0", Rows(overview.GetProperty("scholarshipEligibleCollegeProxy"), "collegeName", "eligibleProxy"));
        Assert.Equal("1; 0; 0; 1; 1", Rows(overview.GetProperty("gradeDistribution").GetProperty("buckets"), "y"));
        // With threshold 50, S2's 55 passes, so both colleges reach 100.
        Assert.Equal("Alpha 100; Beta 100",
            Rows((await Get("advanced-overview?passThreshold=50")).GetProperty("data").GetProperty("collegePassRanking"), "collegeName", "passRate"));
    }

    [Fact]
    public async Task Cache_diagnostics_lists_the_cached_statistics_keys_and_the_budget()
    {
        // The class-trend call fills a key built from the term id followed by two all segments.
        await Get("class-trend?academicTermId=" + Guid.Empty);
        var diagnostics = await Get("cache-diagnostics?pattern=stats:class-trend:*");

        Assert.Contains($"stats:class-trend:{Guid.Empty}:all:all", Rows(diagnostics.GetProperty("keys"), "keyName"));
        // The diagnostics report all as their group.
        Assert.Equal("all", diagnostics.GetProperty("group").GetString());
        Assert.True(diagnostics.GetProperty("budget").GetProperty("allowed").GetBoolean());
        // The usage estimate must be positive and at most 64 MiB, and the budget must allow
        // caching.
        Assert.InRange(diagnostics.GetProperty("budget").GetProperty("estimatedUsageBytes").GetInt64(), 1, 64L * 1024 * 1024);
    }
}
