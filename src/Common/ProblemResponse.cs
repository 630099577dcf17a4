using Microsoft.AspNetCore.Mvc;

namespace Jiaowu.Api.Common;

public static class ProblemResponse
{
    /// <summary>
    /// A 400 ProblemDetails for a request that fails a check of the action itself.
    /// </summary>
    public static ActionResult Validation(string detail) =>
        new BadRequestObjectResult(new ProblemDetails { Title = "请求参数无效", Detail = detail, Status = StatusCodes.Status400BadRequest });
}
