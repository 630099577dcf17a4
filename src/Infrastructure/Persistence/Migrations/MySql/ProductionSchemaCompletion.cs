/*
 * Reverts the schema to its earlier shape. The Down method first drops the two foreign keys on
 * ExamSessions, then drops the dependent tables, then the ExamSessions indexes and columns. It
 * then re-adds the midterm columns, makes ClassroomId required again and restores the classroom
 * foreign key. Each step relies on the ones before it, so the order of calls matters.
 */
using System;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using MySql.EntityFrameworkCore.Metadata;

#nullable disable

namespace Jiaowu.Api.Infrastructure.Persistence.Migrations.MySql
{
    public partial class ProductionSchemaCompletion : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both ExamSessions foreign keys go first: RequiredBuildingId cannot be dropped while
            // a constraint uses it, and ClassroomId cannot be altered while one does.
            migrationBuilder.DropForeignKey(
                name: "FK_ExamSessions_Buildings_RequiredBuildingId",
                table: "ExamSessions");

            migrationBuilder.DropForeignKey(
                name: "FK_ExamSessions_Classrooms_ClassroomId",
                table: "ExamSessions");

            // A table listed earlier is dropped before any table listed later. Any table still
            // referenced by a foreign key from another table must come after that table in this
            // list, or MySQL refuses the drop.
            migrationBuilder.DropTable(
                name: "AttendanceRecords");

            migrationBuilder.DropTable(
                name: "CourseAdjustments");

            migrationBuilder.DropTable(
                name: "CourseExemptions");

            migrationBuilder.DropTable(
                name: "CourseSubstitutions");

            migrationBuilder.DropTable(
                name: "EvaluationScores");

            migrationBuilder.DropTable(
                name: "GradeItemScores");

            migrationBuilder.DropTable(
                name: "GradeModifications");

            migrationBuilder.DropTable(
                name: "MakeupExamAutoJobs");

            migrationBuilder.DropTable(
                name: "MakeupExamEnrollments");

            migrationBuilder.DropTable(
                name: "MakeupExamSessionInvigilators");

            migrationBuilder.DropTable(
                name: "Notifications");

            migrationBuilder.DropTable(
                name: "WarningRecords");

            migrationBuilder.DropTable(
                name: "WarningRules");

            migrationBuilder.DropTable(
                name: "AttendanceSheets");

            migrationBuilder.DropTable(
                name: "EvaluationDimensions");

            migrationBuilder.DropTable(
                name: "EvaluationRecords");

            migrationBuilder.DropTable(
                name: "GradeItems");

            migrationBuilder.DropTable(
                name: "DeferredExams");

            migrationBuilder.DropTable(
                name: "MakeupExamSessions");

            migrationBuilder.DropTable(
                name: "EvaluationSetups");

            migrationBuilder.DropTable(
                name: "MakeupExamPlans");

            // These indexes cover ExamDate and RequiredBuildingId, so they are removed before
            // those columns are dropped.
            migrationBuilder.DropIndex(
                name: "IX_ExamSessions_ExamPlanId_ExamDate",
                table: "ExamSessions");

            migrationBuilder.DropIndex(
                name: "IX_ExamSessions_RequiredBuildingId",
                table: "ExamSessions");

            migrationBuilder.DropColumn(
                name: "ExamDate",
                table: "ExamSessions");

            migrationBuilder.DropColumn(
                name: "PeriodCount",
                table: "ExamSessions");

            migrationBuilder.DropColumn(
                name: "RequiredBuildingId",
                table: "ExamSessions");

            migrationBuilder.DropColumn(
                name: "RequiredInvigilatorCount",
                table: "ExamSessions");

            migrationBuilder.DropColumn(
                name: "StartPeriod",
                table: "ExamSessions");

            // Dropping EnrollmentType discards its stored values for every enrollment row, and
            // reapplying the migration does not restore them.
            migrationBuilder.DropColumn(
                name: "EnrollmentType",
                table: "CourseEnrollments");

            // The column is non-nullable, so existing GradeSheets rows receive 0. decimal(5,1)
            // holds four integer digits and one decimal, so values range up to 9999.9, and a
            // weight such as 30.0 fits.
            migrationBuilder.AddColumn<decimal>(
                name: "MidtermWeight",
                table: "GradeSheets",
                type: "decimal(5,1)",
                precision: 5,
                scale: 1,
                nullable: false,
                defaultValue: 0m);

            // MidtermScore is nullable with no default, so every existing GradeRecords row gets
            // NULL.
            migrationBuilder.AddColumn<decimal>(
                name: "MidtermScore",
                table: "GradeRecords",
                type: "decimal(5,1)",
                precision: 5,
                scale: 1,
                nullable: true);

            // ClassroomId becomes required again. The default supplies a value for rows inserted
            // without one.
            migrationBuilder.AlterColumn<Guid>(
                name: "ClassroomId",
                table: "ExamSessions",
                type: "char(36)",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"),
                oldClrType: typeof(Guid),
                oldType: "char(36)",
                oldNullable: true);

            // The constraint is re-added only after the column change. With Restrict, a Classrooms
            // row cannot be deleted while an exam session still references it.
            migrationBuilder.AddForeignKey(
                name: "FK_ExamSessions_Classrooms_ClassroomId",
                table: "ExamSessions",
                column: "ClassroomId",
                principalTable: "Classrooms",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
