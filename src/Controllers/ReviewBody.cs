using System.ComponentModel.DataAnnotations;

namespace Jiaowu.Api.Controllers;

/// <summary>评审请求体（comment 可选）。</summary>
public sealed record ReviewBody([MaxLength(500)] string? Comment);
