/*
 * Configures and starts the web API: controllers with JSON cycle handling, a PostgreSQL-backed
 * context, JWT bearer authentication with a student policy, and the application services.
 * Per-request services are scoped, while the clock, lock provider, cache and job queues are
 * singletons shared by requests and the two hosted workers. After building, the database schema is
 * created if absent, then the pipeline maps exceptions to problem responses, authenticates,
 * authorizes and routes to controllers.
 */
using System.Text;
using System.Text.Json.Serialization;
using Jiaowu.Api.Application;
using Jiaowu.Api.Application.Academic;
using Jiaowu.Api.Application.Common;
using Jiaowu.Api.Authorization;
using Jiaowu.Api.Infrastructure.Auth;
using Jiaowu.Api.Infrastructure.CourseSelection;
using Jiaowu.Api.Infrastructure.Caching;
using Jiaowu.Api.Domain.Time;
using Jiaowu.Api.Infrastructure.Persistence;
using Jiaowu.Api.Infrastructure.Scheduling;
using Jiaowu.Api.Infrastructure.Time;
using Jiaowu.Api.Infrastructure.Web;
using Jiaowu.Api.Services;
using Jiaowu.Api.Security;
using Jiaowu.Api.Services.Academic;
using Jiaowu.Api.Common;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);

// IgnoreCycles writes null where an entity graph loops back through its navigations, instead of
// throwing during serialization.
builder.Services.AddControllers()
    .AddJsonOptions(options => options.JsonSerializerOptions.ReferenceHandler = ReferenceHandler.IgnoreCycles);
builder.Services.AddDbContext<AppDbContext>(options =>
    options.UseNpgsql(builder.Configuration.GetConnectionString("Default")));

// Tokens carry "sub", "name", one "role" claim per role and an optional "college_id"; the claim
// names are kept as they are in the token.
var jwt = builder.Configuration.GetSection("Jwt");
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(options =>
    {
        options.MapInboundClaims = false;
        // Tokens must be signed with the UTF-8 bytes of Jwt:SigningKey and carry the configured
        // issuer and audience; NameClaimType and RoleClaimType make User.Identity.Name and role
        // checks read the unmapped "name" and "role" claims.
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidIssuer = jwt["Issuer"],
            ValidAudience = jwt["Audience"],
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt["SigningKey"]!)),
            NameClaimType = "name",
            RoleClaimType = "role"
        };
    });
builder.Services.AddAuthorization();
builder.Services.AddAuthorizationBuilder()
    .AddPolicy(AppAuthorization.StudentPolicy, policy => policy.RequireRole(RoleNames.Student));
builder.Services.AddHttpContextAccessor();
// One CurrentUserScope per request backs both interfaces below, so they share whatever it holds
// for that request.
builder.Services.AddScoped<CurrentUserScope>();
builder.Services.AddScoped<ICurrentUserDataScope>(services => services.GetRequiredService<CurrentUserScope>());
builder.Services.AddScoped<ICurrentUser>(services => services.GetRequiredService<CurrentUserScope>());
// A single SystemClock instance serves both clock interfaces.
builder.Services.AddSingleton<SystemClock>();
builder.Services.AddSingleton<IClock>(services => services.GetRequiredService<SystemClock>());
builder.Services.AddSingleton<IAppClock>(services => services.GetRequiredService<SystemClock>());
builder.Services.AddScoped<CurriculumService>();
builder.Services.AddScoped<ICurrentCampus, CurrentCampus>();
builder.Services.AddScoped<ISchoolScopeResolver, SchoolScopeResolver>();
builder.Services.AddScoped<IAcademicPlanningService, AcademicPlanningService>();
builder.Services.AddSingleton<IDistributedLockProvider, InProcessLockProvider>();
builder.Services.AddSingleton<ApplicationMemoryCache>();
builder.Services.AddScoped<CourseSelectionInProgressService>();
builder.Services.AddScoped<StudentCourseSelectionService>();
builder.Services.AddScoped<PlannedCourseImportWorkbookService>();
builder.Services.AddScoped<PlannedCourseImportSessionService>();
builder.Services.AddScoped<TeachingTaskManagementService>();
builder.Services.AddScoped<TeachingTaskCourseOptionsService>();
builder.Services.AddSingleton<IAppCache>(services => services.GetRequiredService<ApplicationMemoryCache>());
// The queues are singletons, so requests and the hosted workers registered below all see the same
// queue instance.
builder.Services.AddSingleton<AutomaticScheduleJobQueue>();
builder.Services.AddSingleton<SchedulePublishJobQueue>();
builder.Services.AddScoped<AutomaticScheduleJobProcessor>();
builder.Services.AddScoped<SchedulePublishJobProcessor>();
builder.Services.AddScoped<SchedulePlanPublisher>();
builder.Services.AddHostedService<AutomaticScheduleJobWorker>();
builder.Services.AddHostedService<SchedulePublishJobWorker>();

var app = builder.Build();

// The scope is needed because the context is scoped; EnsureCreated builds the database and tables
// from the model only when the database does not exist yet.
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();
}

// A service's ProblemException becomes ProblemDetails with its status code and message; any other
// exception is a 500 without details.
app.UseExceptionHandler(errors => errors.Run(async context =>
{
    // Any other exception leaves problem null, so the status falls back to 500 and Detail stays
    // null.
    var problem = context.Features.Get<IExceptionHandlerFeature>()?.Error as ProblemException;
    var status = problem?.StatusCode ?? StatusCodes.Status500InternalServerError;
    context.Response.StatusCode = status;
    await context.Response.WriteAsJsonAsync(
        new ProblemDetails { Title = ReasonPhrases.GetReasonPhrase(status), Detail = problem?.Message, Status = status },
        options: null, contentType: "application/problem+json");
}));
// Authentication must run before authorization so the policies see the user read from the bearer
// token.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

public partial class Program;
