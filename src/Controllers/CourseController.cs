/*
 * Admin-only HTTP endpoints for listing, reading, creating, updating and soft-deleting courses,
 * stored through the EF Core context. Reads load the college and prerequisite links, and hide rows
 * with `DeletedAt` set. Create and update first check that the college and every listed
 * prerequisite exist and are not deleted, and return 409 otherwise. Delete only stamps
 * `DeletedAt`. `ToResponse` turns an entity into the outgoing record, with prerequisites given as
 * IDs.
 */
using System.ComponentModel.DataAnnotations;
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Auth;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

[ApiController]
[Authorize(Roles = AppRoles.Admin)]
[Route("api/v1/courses")]
[Produces("application/json")]
[Tags("Academic")]
public sealed class CourseController(AppDbContext db) : ControllerBase
{
    [HttpGet]
    public async Task<ActionResult<PageResult<CourseResponse>>> GetAll(CancellationToken ct)
    {
        // Returns every non-deleted course in one list with no paging, ordered by `SortOrder` and
        // then by `Code`.
        var courses = await db.Courses.AsNoTracking().Include(x => x.College)
            .Include(x => x.PrerequisiteLinks).ThenInclude(x => x.Prerequisite)
            .Where(x => x.DeletedAt == null).OrderBy(x => x.SortOrder).ThenBy(x => x.Code)
            .ToListAsync(ct);
        var items = courses.Select(ToResponse).ToList();
        // The whole list is wrapped as one page. The last two arguments are 1 and the count,
        // floored at 1, so an empty result passes 1 rather than 0.
        return Ok(new PageResult<CourseResponse>(items, items.Count, 1, Math.Max(items.Count, 1)));
    }

    [HttpGet("{id:guid}")]
    public async Task<ActionResult<CourseResponse>> GetById(Guid id, CancellationToken ct)
    {
        var course = await db.Courses.AsNoTracking().Include(x => x.College)
            .Include(x => x.PrerequisiteLinks).ThenInclude(x => x.Prerequisite)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        // A soft-deleted course gives the same 404 as an ID that was never stored.
        return course is null || course.DeletedAt is not null ? NotFound() : ToResponse(course);
    }

    [HttpPost]
    public async Task<ActionResult<CourseResponse>> Create(
        [FromBody] CourseRequest request, CancellationToken ct)
    {
        // A college that is missing or soft-deleted is reported as 409 Conflict, not 400.
        if (!await db.Colleges.AnyAsync(x => x.Id == request.CollegeId && x.DeletedAt == null, ct))
        {
            return Conflict("College does not exist.");
        }

        // An omitted prerequisite list is treated as empty. The query below then matches nothing,
        // and the count check passes with zero.
        var prerequisiteIds = request.PrerequisiteCourseIds ?? Array.Empty<Guid>();
        var prerequisites = await db.Courses
            .Where(x => prerequisiteIds.Contains(x.Id) && x.DeletedAt == null)
            .ToListAsync(ct);
        // Any ID that matched no live course makes the counts differ. A repeated ID also fails:
        // for [A, A] the query returns one row, so 1 != 2 gives 409.
        if (prerequisites.Count != prerequisiteIds.Count)
        {
            return Conflict("Prerequisite course does not exist.");
        }

        var course = new Course
        {
            Code = request.Code,
            Name = request.Name,
            EnglishName = request.EnglishName,
            CollegeId = request.CollegeId,
            CourseCategoryId = request.CourseCategoryId,
            Credits = request.Credits,
            TotalHours = request.TotalHours,
            LectureHours = request.LectureHours,
            PracticeHours = request.PracticeHours,
            Nature = request.Nature,
            AssessmentMethod = request.AssessmentMethod,
            Description = request.Description,
            IsEnabled = request.IsEnabled,
            SortOrder = request.SortOrder
        };
        foreach (var prerequisite in prerequisites)
        {
            // The prerequisites were loaded with tracking, so each link points at an existing
            // tracked course and no new course rows are inserted.
            course.PrerequisiteLinks.Add(new CoursePrerequisite { Prerequisite = prerequisite });
        }

        db.Courses.Add(course);
        await db.SaveChangesAsync(ct);
        // The new course is read back without tracking, with the same includes as the read
        // endpoints, so the response reflects what was stored. `FirstAsync` expects the row, since
        // it was just saved.
        var created = await db.Courses.AsNoTracking().Include(x => x.College)
            .Include(x => x.PrerequisiteLinks).ThenInclude(x => x.Prerequisite)
            .FirstAsync(x => x.Id == course.Id, ct);
        // Responds 201 with a location built from `GetById` and the new ID.
        return CreatedAtAction(nameof(GetById), new { id = course.Id }, ToResponse(created));
    }

    [HttpPut("{id:guid}")]
    public async Task<ActionResult<CourseResponse>> Update(
        Guid id, [FromBody] CourseRequest request, CancellationToken ct)
    {
        // The course is loaded with tracking and with its links, so the assignments and the link
        // changes below are saved by `SaveChangesAsync`.
        var course = await db.Courses.Include(x => x.PrerequisiteLinks)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        if (course is null || course.DeletedAt is not null)
        {
            return NotFound();
        }

        if (!await db.Colleges.AnyAsync(x => x.Id == request.CollegeId && x.DeletedAt == null, ct))
        {
            return Conflict("College does not exist.");
        }

        var prerequisiteIds = request.PrerequisiteCourseIds ?? Array.Empty<Guid>();
        var prerequisites = await db.Courses
            .Where(x => prerequisiteIds.Contains(x.Id) && x.DeletedAt == null)
            .ToListAsync(ct);
        if (prerequisites.Count != prerequisiteIds.Count)
        {
            return Conflict("Prerequisite course does not exist.");
        }

        course.Code = request.Code;
        course.Name = request.Name;
        course.EnglishName = request.EnglishName;
        course.CollegeId = request.CollegeId;
        course.CourseCategoryId = request.CourseCategoryId;
        course.Credits = request.Credits;
        course.TotalHours = request.TotalHours;
        course.LectureHours = request.LectureHours;
        course.PracticeHours = request.PracticeHours;
        course.Nature = request.Nature;
        course.AssessmentMethod = request.AssessmentMethod;
        course.Description = request.Description;
        course.IsEnabled = request.IsEnabled;
        course.SortOrder = request.SortOrder;
        // The prerequisite set is replaced as a whole, not merged. An empty or omitted list in the
        // request leaves the course with no prerequisites.
        course.PrerequisiteLinks.Clear();
        foreach (var prerequisite in prerequisites)
        {
            course.PrerequisiteLinks.Add(new CoursePrerequisite { Prerequisite = prerequisite });
        }

        await db.SaveChangesAsync(ct);
        // The response comes from the tracked entity after the save, without reloading.
        return Ok(ToResponse(course));
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
    {
        var course = await db.Courses.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (course is null || course.DeletedAt is not null)
        {
            return NotFound();
        }

        // Soft delete: the row stays and is also disabled. Later GET, PUT or DELETE calls for it
        // return 404.
        course.DeletedAt = DateTimeOffset.UtcNow;
        course.IsEnabled = false;
        await db.SaveChangesAsync(ct);
        return NoContent();
    }

    /// <summary>
    /// Prerequisite IDs are read from the link rows' foreign keys, so the caller must have loaded
    /// `PrerequisiteLinks`, or the list comes out empty.
    /// </summary>
    private static CourseResponse ToResponse(Course course)
    {
        return new CourseResponse(
            course.Id,
            course.CollegeId,
            course.CourseCategoryId,
            course.Code,
            course.Name,
            course.EnglishName,
            course.Credits,
            course.TotalHours,
            course.LectureHours,
            course.PracticeHours,
            course.Nature,
            course.AssessmentMethod,
            course.Description,
            course.IsEnabled,
            course.SortOrder,
            [.. course.PrerequisiteLinks.Select(x => x.PrerequisiteCourseId)],
            course.CreatedAt,
            course.UpdatedAt);
    }
}

/// <summary>
/// Request body shared by create and update. Credits must be a decimal from 0.1 to 99 and
/// `TotalHours` at least 1. Each hours field is range-checked on its own.
/// </summary>
public sealed record CourseRequest(
    [Required, MaxLength(40)] string Code,
    [Required, MaxLength(100)] string Name,
    [MaxLength(150)] string? EnglishName,
    Guid CollegeId,
    Guid CourseCategoryId,
    [Range(typeof(decimal), "0.1", "99")] decimal Credits,
    [Range(1, 1000)] int TotalHours,
    [Range(0, 1000)] int LectureHours,
    [Range(0, 1000)] int PracticeHours,
    CourseNature Nature,
    AssessmentMethod AssessmentMethod,
    [MaxLength(1000)] string? Description,
    bool IsEnabled,
    int SortOrder,
    IReadOnlyCollection<Guid>? PrerequisiteCourseIds = null);

/// <summary>
/// Response shape for every course endpoint, with prerequisites given as course IDs and the two
/// audit timestamps included.
/// </summary>
public sealed record CourseResponse(
    Guid Id,
    Guid CollegeId,
    Guid CourseCategoryId,
    string Code,
    string Name,
    string? EnglishName,
    decimal Credits,
    int TotalHours,
    int LectureHours,
    int PracticeHours,
    CourseNature Nature,
    AssessmentMethod AssessmentMethod,
    string? Description,
    bool IsEnabled,
    int SortOrder,
    IReadOnlyCollection<Guid> PrerequisiteCourseIds,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
