using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Jiaowu.Api.Infrastructure.Persistence;

#nullable disable

namespace Jiaowu.Api.Infrastructure.Persistence.Migrations.MySql
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260728122033_ExperimentManagement")]
    public partial class ExperimentManagement : Migration
    {
    }
}
