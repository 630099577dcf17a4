namespace Jiaowu.Api.Contracts.Communications;

/// <summary>
/// A role a message can be sent to: its claim value and its label.
/// </summary>
public sealed record RoleOption(string Value, string Label);
