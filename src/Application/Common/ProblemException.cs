namespace Jiaowu.Api.Application.Common;

/// <summary>
/// A refusal from a service: the exception handler in Program.cs answers it as ProblemDetails with
/// this status code and the message as its detail.
/// </summary>
public sealed class ProblemException(int statusCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}
