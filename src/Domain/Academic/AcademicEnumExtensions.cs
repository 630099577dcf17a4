using System.Text.Json;

namespace Jiaowu.Api.Domain.Academic;

public static class AcademicEnumExtensions
{
    /// <summary>
    /// The member's name in snake_case, e.g. GeneralRequired gives "general_required"; it changes
    /// only when the member is renamed, not when numbers or labels do.
    /// </summary>
    public static string ToStableValue(this Enum value) => JsonNamingPolicy.SnakeCaseLower.ConvertName(value.ToString());

    public static string ToChinese(this CourseNature nature) => nature switch
    {
        CourseNature.GeneralRequired => "公共必修课",
        CourseNature.MajorRequired => "专业必修课",
        CourseNature.MajorElective => "专业选修课",
        CourseNature.GeneralElective => "公共选修课",
        CourseNature.Practice => "实践课",
        _ => nature.ToString()
    };
}
