/*
 * Defines a sealed, message-only exception that any InvalidOperationException handler also
 * catches.
 */
namespace Jiaowu.Api.Infrastructure.Scheduling;

public sealed class SchedulePublishValidationException : InvalidOperationException
{
    public SchedulePublishValidationException(string message) : base(message)
    {
    }
}
