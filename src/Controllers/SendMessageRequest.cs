/*
 * Holds a message send request; validation requires Title and Content, capped at 200 and 20000
 * characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Jiaowu.Api.Controllers;

/// <summary>
/// Other parameters are optional, leaving RecipientMode as Scope and the rest null.
/// </summary>
public sealed record SendMessageRequest(
    [param: Required, StringLength(200)] string Title,
    [param: Required, StringLength(20000)] string Content,
    Guid? TeachingTaskId = null,
    MessageRecipientMode RecipientMode = MessageRecipientMode.Scope,
    MessageRecipientFilter? RecipientFilter = null,
    IReadOnlyCollection<Guid>? RecipientUserIds = null);
