using System.ComponentModel.DataAnnotations;

namespace Jiaowu.Api.Controllers;

/// <summary>课程替代申请。</summary>
public sealed record SubstitutionRequest(Guid OriginalCourseId, Guid SubstituteCourseId, [Required, MaxLength(500)] string Reason);
