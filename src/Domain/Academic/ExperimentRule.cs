namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// The platform's rule settings for experiment declarations: the range a declared form score
/// must lie in. One row; without it the defaults below hold.
/// </summary>
public sealed class ExperimentRule
{
    public Guid Id { get; set; }
    public decimal FormScoreMin { get; set; }
    public decimal FormScoreMax { get; set; } = 100;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
