using Microsoft.AspNetCore.Mvc;

namespace Jiaowu.Api.Controllers;

/// <summary>
/// 统计接口。
/// </summary>
/// <remarks>
/// 角色:SuperAdmin / AcademicAdmin / CollegeAdmin / Leader。
/// </remarks>
public sealed partial class StatisticsController : ControllerBase
{
}
