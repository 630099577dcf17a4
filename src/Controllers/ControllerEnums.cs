/*
 * Two enums whose members carry explicit numbers from 1, so none is 0.
 */
namespace Jiaowu.Api.Controllers;

public enum MessageRecipientMode
{
    Scope = 1,
    Filtered = 2,
    Selected = 3,
}

public enum TeachingTaskBatchOperation
{
    Publish = 1,
    Delete = 2,
    Archive = 3,
    Unarchive = 4,
}
