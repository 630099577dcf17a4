namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// An entry of the experiment-type dictionary that a declaration may be marked with.
/// </summary>
public sealed class ExperimentType
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsEnabled { get; set; }
}
