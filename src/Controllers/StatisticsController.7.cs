using Jiaowu.Api.Extensions;
using Microsoft.AspNetCore.Authorization;
using Jiaowu.Api.Services;
using Microsoft.AspNetCore.Mvc;

namespace Jiaowu.Api.Controllers;

/// <summary>
/// 统计接口。
/// </summary>
/// <remarks>
/// 角色:SuperAdmin / AcademicAdmin / CollegeAdmin / Leader。
/// </remarks>
[ApiController]
[Authorize(Roles = "SuperAdmin,AcademicAdmin,CollegeAdmin,Leader")]
[Route("api/statistics")]
public sealed partial class StatisticsController : ControllerBase
{
}
