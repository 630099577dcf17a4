using System.Text.Json;
using ClosedXML.Excel;
using Jiaowu.Api.Authentication;
using Jiaowu.Api.Contracts.Scheduling;
using Jiaowu.Api.Data;
using Jiaowu.Api.Infrastructure.CurrentSemesters;
using Jiaowu.Api.Infrastructure.Governance;
using Jiaowu.Api.Infrastructure.Notifications;
using Jiaowu.Api.Response;
using Jiaowu.Api.Infrastructure.Rbac;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Infrastructure.Scheduling;

/// <summary>
/// Derives from InvalidOperationException, so a handler catching the base type also catches this;
/// catch this type first to tell refusals apart.
/// </summary>
public sealed class SchedulePublishValidationException : InvalidOperationException
{
    public SchedulePublishValidationException(string message) : base(message)
    {
    }
}
