/*
 * Returns exam plans as flat summaries, optionally limited to one academic term, with non-managers
 * seeing only published plans and results sorted newest term first.
 */
using Jiaowu.Api.Domain.Academic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

public sealed partial class ExamsController : ControllerBase
{
    /// <summary>考试安排列表。登录即可看（已发布），管理者可看草稿。</summary>
    [HttpGet]
    public async Task<ActionResult> List(
        [FromQuery] Guid? academicTermId,
        CancellationToken cancellationToken)
    {
        var q = db.ExamPlans.AsNoTracking();
        // A null term id applies no term filter, so plans from every term are returned.
        if (academicTermId is not null)
            q = q.Where(x => x.AcademicTermId == academicTermId.Value);
        // Managers see every status, including drafts; everyone else sees only Published plans.
        if (!IsManager()) q = q.Where(x => x.Status == ExamPlanStatus.Published);

        // Orders by term start date, newest first, then by creation time within a term. The
        // projection reads only the listed columns and counts sessions without loading them.
        var list = await q.OrderByDescending(x => x.AcademicTerm.StartDate).ThenByDescending(x => x.CreatedAt)
            .Select(x => new
            {
                x.Id,
                x.Name,
                x.AcademicTermId,
                TermName = x.AcademicTerm.Name,
                TermIsCurrent = x.AcademicTerm.IsCurrent,
                TermIsArchived = x.AcademicTerm.IsArchived,
                x.Status,
                SessionCount = x.Sessions.Count,
                x.Notes,
                x.PublishedAt,
            })
            .ToListAsync(cancellationToken);
        // No matching plans still gives 200 with an empty array.
        return Ok(list);
    }
}
