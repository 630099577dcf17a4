#nullable disable
using Microsoft.EntityFrameworkCore.Migrations;

namespace Jiaowu.Api.Infrastructure.Persistence.Migrations.MySql;

public partial class ExamArrangementJobs : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(name: "ExamArrangementJobs");
    }
}
