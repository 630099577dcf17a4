namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// One scoring item of an experiment grade sheet; the weights of a sheet's items sum to 100.
/// </summary>
public sealed class ExperimentGradeItem
{
    public Guid Id { get; set; }
    public Guid ExperimentGradeSheetId { get; set; }
    public string Name { get; set; } = string.Empty;
    public ExperimentGradeItemKind Kind { get; set; }
    public decimal Weight { get; set; }
    public bool IsMandatory { get; set; }
    public int DisplayOrder { get; set; }
}
