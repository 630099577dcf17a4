/*
 * Records carry single sign-on account data: binding status, the login URL that starts binding,
 * and the password needed to unbind.
 */
using System.ComponentModel.DataAnnotations;

namespace Jiaowu.Api.Controllers;

internal sealed record SsoBindingTicket(string Subject, string ExternalUserName);

public sealed record SsoAccountResponse(
    bool Enabled,
    string ProviderDisplayName,
    bool IsBound,
    string CallbackUrl);

public sealed record SsoBindingStartResponse(string LoginUrl);

/// <summary>
/// Data-annotation validation requires Password and caps it at 100 characters.
/// </summary>
public sealed record SsoUnbindRequest([Required][MaxLength(100)] string Password);
