/*
 * An Entity Framework Core migration that adds a nullable longtext column, RequiredBuildingIds, to
 * the MakeupExamSessions and ExamSessions tables, and drops both columns again when rolled back.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jiaowu.Api.Infrastructure.Persistence.Migrations.MySql
{
    public partial class AddRequiredBuildingIds : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing rows get null and no default value is
            // needed.
            migrationBuilder.AddColumn<string>(
                name: "RequiredBuildingIds",
                table: "MakeupExamSessions",
                type: "longtext",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "RequiredBuildingIds",
                table: "ExamSessions",
                type: "longtext",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops the columns, and any values stored in them are lost.
            migrationBuilder.DropColumn(
                name: "RequiredBuildingIds",
                table: "MakeupExamSessions");

            migrationBuilder.DropColumn(
                name: "RequiredBuildingIds",
                table: "ExamSessions");
        }
    }
}
