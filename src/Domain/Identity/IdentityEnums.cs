/*
 * Client-type and data-scope enums; Web and Self are 0, their defaults.
 */
namespace Jiaowu.Api.Domain.Identity;

public enum AuthenticationClientType
{
    Web = 0,
    App = 1,
}

public enum DataScope
{
    Self = 0,
    Class = 1,
    College = 2,
    All = 3,
}
