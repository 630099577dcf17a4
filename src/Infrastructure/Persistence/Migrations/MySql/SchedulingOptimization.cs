/*
 * Applies an EF Core schema change for MySQL that makes a schedule entry's classroom optional and
 * adds three tables for scheduling rules: numbered time slots per academic term, one optional set
 * of constraints per teaching task, and a list of classrooms allowed for each task. The steps run
 * in order. The old classroom foreign key is dropped, the column is made nullable, the new tables
 * and their indexes are created, and the key is added back with a set-null delete rule. Identifier
 * columns are stored as char(36) text, and each new table is annotated with the utf8mb4 character
 * set.
 */
#nullable disable

namespace Jiaowu.Api.Infrastructure.Persistence.Migrations.MySql;

[global::Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(global::Jiaowu.Api.Infrastructure.Persistence.AppDbContext))]
[global::Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20260724111113_SchedulingOptimization")]
public partial class SchedulingOptimization : global::Microsoft.EntityFrameworkCore.Migrations.Migration
{
    /// <inheritdoc />
    protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // The constraint is removed first so that ClassroomId can be altered, and so that it can
        // be recreated at the end with a different delete rule.
        migrationBuilder.DropForeignKey(
            name: "FK_ScheduleEntries_Classrooms_ClassroomId",
            table: "ScheduleEntries");

        // Only nullability changes; the type stays char(36) and existing rows keep their values.
        // The set-null rule added at the end needs this column to accept null.
        migrationBuilder.AlterColumn<global::System.Guid>(
            name: "ClassroomId",
            table: "ScheduleEntries",
            type: "char(36)",
            nullable: true,
            oldClrType: typeof(global::System.Guid),
            oldType: "char(36)");

        // Holds one row per numbered period within a term; the schema does not check that EndTime
        // comes after StartTime.
        migrationBuilder.CreateTable(
            name: "ScheduleTimeSlots",
            columns: table => new
            {
                Id = table.Column<global::System.Guid>(type: "char(36)", nullable: false),
                AcademicTermId = table.Column<global::System.Guid>(type: "char(36)", nullable: false),
                PeriodNumber = table.Column<int>(type: "int", nullable: false),
                Name = table.Column<string>(type: "varchar(40)", maxLength: 40, nullable: false),
                StartTime = table.Column<global::System.TimeOnly>(type: "time", nullable: false),
                EndTime = table.Column<global::System.TimeOnly>(type: "time", nullable: false),
                IsActive = table.Column<bool>(type: "tinyint(1)", nullable: false),
                CreatedAt = table.Column<global::System.DateTime>(type: "datetime(6)", nullable: false),
                UpdatedAt = table.Column<global::System.DateTime>(type: "datetime(6)", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ScheduleTimeSlots", x => x.Id);
                // Deleting an academic term also deletes all of its time slots.
                table.ForeignKey(
                    name: "FK_ScheduleTimeSlots_AcademicTerms_AcademicTermId",
                    column: x => x.AcademicTermId,
                    principalTable: "AcademicTerms",
                    principalColumn: "Id",
                    onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);
            })
            .Annotation("MySQL:Charset", "utf8mb4");

        // Holds extra scheduling settings for a teaching task. Each nullable column is optional,
        // and the unique index created later allows at most one row per task.
        migrationBuilder.CreateTable(
            name: "TeachingTaskScheduleConstraints",
            columns: table => new
            {
                Id = table.Column<global::System.Guid>(type: "char(36)", nullable: false),
                TeachingTaskId = table.Column<global::System.Guid>(type: "char(36)", nullable: false),
                AvoidStackedPeriods = table.Column<bool>(type: "tinyint(1)", nullable: false),
                RequiredCampusId = table.Column<global::System.Guid>(type: "char(36)", nullable: true),
                RequiredBuildingId = table.Column<global::System.Guid>(type: "char(36)", nullable: true),
                PreferredWeekPattern = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true),
                PreferredPeriodMask = table.Column<int>(type: "int", nullable: true),
                ConsecutivePeriods = table.Column<int>(type: "int", nullable: true),
                CreatedAt = table.Column<global::System.DateTime>(type: "datetime(6)", nullable: false),
                UpdatedAt = table.Column<global::System.DateTime>(type: "datetime(6)", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_TeachingTaskScheduleConstraints", x => x.Id);
                // With Restrict, a building cannot be deleted while any constraint row still
                // refers to it through RequiredBuildingId.
                table.ForeignKey(
                    name: "FK_TeachingTaskScheduleConstraints_Buildings_RequiredBuildingId",
                    column: x => x.RequiredBuildingId,
                    principalTable: "Buildings",
                    principalColumn: "Id",
                    onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                // Campuses follow the same rule: a referenced campus blocks its own deletion until
                // the reference is cleared or the row is removed.
                table.ForeignKey(
                    name: "FK_TeachingTaskScheduleConstraints_Campuses_RequiredCampusId",
                    column: x => x.RequiredCampusId,
                    principalTable: "Campuses",
                    principalColumn: "Id",
                    onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                // Unlike the location keys, this one cascades, so deleting a teaching task also
                // removes its constraint row.
                table.ForeignKey(
                    name: "FK_TeachingTaskScheduleConstraints_TeachingTasks_TeachingTaskId",
                    column: x => x.TeachingTaskId,
                    principalTable: "TeachingTasks",
                    principalColumn: "Id",
                    onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);
            })
            .Annotation("MySQL:Charset", "utf8mb4");

        // Links teaching tasks to classrooms in a many-to-many relation with no other columns.
        migrationBuilder.CreateTable(
            name: "TeachingTaskAllowedClassrooms",
            columns: table => new
            {
                TeachingTaskId = table.Column<global::System.Guid>(type: "char(36)", nullable: false),
                ClassroomId = table.Column<global::System.Guid>(type: "char(36)", nullable: false)
            },
            constraints: table =>
            {
                // The composite key rejects a duplicate task and classroom pair. Because
                // TeachingTaskId leads the key, lookups by task are served by the key, and
                // ClassroomId gets its own index below.
                table.PrimaryKey("PK_TeachingTaskAllowedClassrooms", x => new { x.TeachingTaskId, x.ClassroomId });
                // Both keys cascade, so a link row disappears when either its classroom or its
                // task is deleted.
                table.ForeignKey(
                    name: "FK_TeachingTaskAllowedClassrooms_Classrooms_ClassroomId",
                    column: x => x.ClassroomId,
                    principalTable: "Classrooms",
                    principalColumn: "Id",
                    onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_TeachingTaskAllowedClassrooms_TeachingTasks_TeachingTaskId",
                    column: x => x.TeachingTaskId,
                    principalTable: "TeachingTasks",
                    principalColumn: "Id",
                    onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);
            })
            .Annotation("MySQL:Charset", "utf8mb4");

        // Unique over term and period, so a term cannot hold two slots with the same number. For
        // example, a second slot for term A with PeriodNumber 3 is rejected, while period 3 in
        // term B is accepted.
        migrationBuilder.CreateIndex(
            name: "IX_ScheduleTimeSlots_AcademicTermId_PeriodNumber",
            table: "ScheduleTimeSlots",
            columns: new[] { "AcademicTermId", "PeriodNumber" },
            unique: true);

        // Supports searches by classroom and the cascade check when a classroom is deleted, which
        // the composite key cannot serve because its leading column is TeachingTaskId.
        migrationBuilder.CreateIndex(
            name: "IX_TeachingTaskAllowedClassrooms_ClassroomId",
            table: "TeachingTaskAllowedClassrooms",
            column: "ClassroomId");

        // Indexes the building reference so that the Restrict check run on building deletion does
        // not scan the whole table.
        migrationBuilder.CreateIndex(
            name: "IX_TeachingTaskScheduleConstraints_RequiredBuildingId",
            table: "TeachingTaskScheduleConstraints",
            column: "RequiredBuildingId");

        // Serves the same purpose for the campus reference.
        migrationBuilder.CreateIndex(
            name: "IX_TeachingTaskScheduleConstraints_RequiredCampusId",
            table: "TeachingTaskScheduleConstraints",
            column: "RequiredCampusId");

        // The unique flag turns the task link into a one-to-one relation; a second constraint row
        // for the same task fails on insert.
        migrationBuilder.CreateIndex(
            name: "IX_TeachingTaskScheduleConstraints_TeachingTaskId",
            table: "TeachingTaskScheduleConstraints",
            column: "TeachingTaskId",
            unique: true);

        // Restores the key with SetNull, so deleting a classroom leaves its schedule entries in
        // place with ClassroomId set to null instead of blocking the delete.
        migrationBuilder.AddForeignKey(
            name: "FK_ScheduleEntries_Classrooms_ClassroomId",
            table: "ScheduleEntries",
            column: "ClassroomId",
            principalTable: "Classrooms",
            principalColumn: "Id",
            onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.SetNull);
    }
}
