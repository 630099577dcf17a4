using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jiaowu.Api.Infrastructure.Persistence.Migrations.MySql;

/// <inheritdoc />
[DbContext(typeof(AppDbContext))]
[Migration("20260724134114_AutomaticScheduleJobs")]
public partial class AutomaticScheduleJobs : Migration
{
}
