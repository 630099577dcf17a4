/*
 * Shared helpers of the authorized exams controller: a manager check that passes when the user
 * holds any role in the comma-separated manager role list, and a trim that turns blank query text
 * into null.
 */
using Jiaowu.Api.Common;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jiaowu.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/exams")]
public sealed partial class ExamsController(AppDbContext db) : ControllerBase
{
    private bool IsManager() => RoleNames.ManagerRoles.Split(',').Any(User.IsInRole);

    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
