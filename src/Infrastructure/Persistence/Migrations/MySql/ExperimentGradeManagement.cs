using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Jiaowu.Api.Infrastructure.Persistence.Migrations.MySql
{
    public partial class ExperimentGradeManagement : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ExperimentGradeItemScores");

            migrationBuilder.DropTable(
                name: "ExperimentGradeItems");

            migrationBuilder.DropTable(
                name: "ExperimentGradeRecords");

            migrationBuilder.DropTable(
                name: "ExperimentGradeSheets");

            migrationBuilder.DropColumn(
                name: "SourceSnapshotAt",
                table: "GradeItems");

            migrationBuilder.DropColumn(
                name: "SourceType",
                table: "GradeItems");
        }
    }
}
