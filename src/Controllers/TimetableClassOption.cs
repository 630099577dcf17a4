using Jiaowu.Api.Configuration;
using Jiaowu.Api.Data;
using Jiaowu.Api.Data.Entities;
using Jiaowu.Api.Data.Seeding;
using Jiaowu.Api.Models;
using Jiaowu.Api.Services.Audit;
using Jiaowu.Api.Services.Authorization;
using Jiaowu.Api.Services.Timetables;
using Jiaowu.Api.Services.Timetables.Exporters;
using Jiaowu.Api.Services.Timetables.Importers;
using Jiaowu.Api.Services.Terms;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

/// <summary>
/// Class option for timetable pickers; as a positional record, two options are equal only when
/// every field matches, HasPublishedTimetable included.
/// </summary>
public sealed record TimetableClassOption(
    Guid Id,
    string Code,
    string Name,
    int Grade,
    Guid MajorId,
    string MajorName,
    Guid CollegeId,
    string CollegeName,
    bool HasPublishedTimetable);
