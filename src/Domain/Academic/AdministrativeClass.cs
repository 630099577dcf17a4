namespace Jiaowu.Api.Domain.Academic;

public sealed class AdministrativeClass
{
    public Guid Id { get; set; }
    public Guid MajorId { get; set; }
    public Major Major { get; set; } = null!;
}
