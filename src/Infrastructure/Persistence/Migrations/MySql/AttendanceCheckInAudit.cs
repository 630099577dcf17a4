/*
 * Rolls back this migration on MySQL by dropping the AttendanceCheckInAttempts table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Jiaowu.Api.Infrastructure.Persistence.Migrations.MySql;

public partial class AttendanceCheckInAudit : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // All stored attempt rows are deleted with the table and cannot be recovered by this
        // rollback.
        migrationBuilder.DropTable(name: "AttendanceCheckInAttempts");
    }
}
