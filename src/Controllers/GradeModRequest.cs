using System.ComponentModel.DataAnnotations;

namespace Jiaowu.Api.Controllers;

/// <summary>成绩修改申请。</summary>
public sealed record GradeModRequest(Guid GradeRecordId, decimal RequestedScore, [Required, MaxLength(500)] string Reason);
