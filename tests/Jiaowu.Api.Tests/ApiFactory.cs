/*
 * Each factory instance points the connection string at a newly named database before the host
 * starts, so the program's startup creates a fresh schema there. Client mints bearer tokens from
 * the app's own Jwt settings, Db and Add run work in a new DI scope, and the row helpers chain Add
 * calls to build linked rows. DisposeAsync deletes the database, then shuts the host down.
 */
using System.Net.Http.Headers;
using System.Text;
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Npgsql;

namespace Jiaowu.Api.Tests;

/// <summary>
/// Hosts the API on a database of its own (created by the program's EnsureCreated, dropped on
/// dispose), signs tokens as the sign-in stand-in does, and builds the rows most tests need.
/// </summary>
public sealed class ApiFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// The name is random per instance, and xUnit builds one class fixture per test class, so test
    /// classes do not see each other's rows.
    /// </summary>
    private readonly string database = "jiaowu_test_" + Guid.NewGuid().ToString("N");

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureAppConfiguration((context, configuration) =>
        {
            // Host, credentials and other settings come from the configured string; only the
            // database name is replaced.
            var connection = new NpgsqlConnectionStringBuilder(context.Configuration.GetConnectionString("Default"))
            {
                Database = database
            };
            // Added after the app's own sources, this entry overrides ConnectionStrings:Default.
            configuration.AddInMemoryCollection([new("ConnectionStrings:Default", connection.ConnectionString)]);
        });

    /// <summary>
    /// roles is comma separated, so "Teacher,Student" yields a role claim with two values; sub is a
    /// new random id unless userId is given, so a token matches a Teacher or Student row's UserId
    /// only when that id is passed.
    /// </summary>
    public HttpClient Client(string roles, Guid? collegeId = null, Guid? userId = null)
    {
        // Reading the app's own configuration keeps issuer, audience and key identical to what the
        // JWT bearer handler validates.
        var jwt = Services.GetRequiredService<IConfiguration>().GetSection("Jwt");
        var claims = new Dictionary<string, object>
        {
            ["sub"] = (userId ?? Guid.NewGuid()).ToString(),
            ["name"] = "test user",
            ["role"] = roles.Split(',')
        };
        if (collegeId is not null)
        {
            claims["college_id"] = collegeId.Value.ToString();
        }

        var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = jwt["Issuer"],
            Audience = jwt["Audience"],
            Claims = claims,
            SigningCredentials = new SigningCredentials(
                new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt["SigningKey"]!)), SecurityAlgorithms.HmacSha256)
        });
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>
    /// Every call gets a new scope and so a new context, so nothing stays tracked between calls and
    /// the scope is disposed once the work completes.
    /// </summary>
    public async Task<T> Db<T>(Func<AppDbContext, Task<T>> work)
    {
        using var scope = Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    /// <summary>
    /// The same instance is returned after saving, now holding its key and the timestamps the save
    /// stamped, so later helpers can use row.Id.
    /// </summary>
    public Task<T> Add<T>(T row) where T : class => Db(async db =>
    {
        db.Add(row);
        await db.SaveChangesAsync();
        return row;
    });

    public Task<College> College(string name = "College") => Add(new College { Name = name });

    public async Task<Student> Student(Guid collegeId, StudentStatus status = StudentStatus.Active)
    {
        var major = await Add(new Major { CollegeId = collegeId });
        var administrativeClass = await Add(new AdministrativeClass { MajorId = major.Id });
        return await Add(new Student { AdministrativeClassId = administrativeClass.Id, Status = status });
    }

    public Task<Teacher> Teacher(Guid collegeId, TeacherStatus status = TeacherStatus.Active) =>
        Add(new Teacher { Name = "Teacher", CollegeId = collegeId, Status = status });

    public Task<AcademicTerm> Term(bool isCurrent = true) => Add(new AcademicTerm
    {
        Name = "2026-2027-1",
        StartDate = new DateOnly(2026, 9, 1),
        EndDate = new DateOnly(2027, 1, 15),
        IsCurrent = isCurrent,
        IsEnabled = true
    });

    public async Task<Course> Course(Guid collegeId, string code = "C001", int sortOrder = 0, bool isEnabled = true)
    {
        // Every course gets a new category of its own.
        var category = await Add(new CourseCategory { Name = "Category" });
        return await Add(new Course
        {
            Code = code,
            Name = "Course " + code,
            CollegeId = collegeId,
            CourseCategoryId = category.Id,
            Credits = 2,
            TotalHours = 32,
            Nature = CourseNature.MajorRequired,
            AssessmentMethod = AssessmentMethod.Examination,
            IsEnabled = isEnabled,
            SortOrder = sortOrder
        });
    }

    public Task<TeachingTask> TeachingTask(Guid courseId, Guid termId, TeachingTaskStatus status = TeachingTaskStatus.Published) =>
        Add(new TeachingTask { TaskNumber = "T001", Name = "Task", CourseId = courseId, AcademicTermId = termId, Status = status });

    /// <summary>
    /// The database is dropped first, while the host's services are still available to create the
    /// scope.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        await Db(db => db.Database.EnsureDeletedAsync());
        await base.DisposeAsync();
    }
}
