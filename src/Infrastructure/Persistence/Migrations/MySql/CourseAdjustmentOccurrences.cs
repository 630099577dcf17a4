/*
 * Extends the CourseAdjustments table with six nullable "Source" columns and a composite index
 * over SourceScheduleEntryId and SourceWeek, while Down drops the index and then each added
 * column.
 */
namespace Jiaowu.Api.Infrastructure.Persistence.Migrations.MySql;

using System;
using Microsoft.EntityFrameworkCore.Migrations;

public partial class CourseAdjustmentOccurrences : Migration {
  protected override void Up ( MigrationBuilder migrationBuilder ) {
    // All six columns are nullable, so existing adjustment rows stay valid and hold NULL without
    // any default value; Guids are stored as char(36) text.
    migrationBuilder.AddColumn<Guid>(
        name: "SourceClassroomId",
        table: "CourseAdjustments",
        type: "char(36)",
        nullable: true);

    // The MySQL date type keeps only the day part of the DateTime.
    migrationBuilder.AddColumn<DateTime>(
        name: "SourceDate",
        table: "CourseAdjustments",
        type: "date",
        nullable: true);

    migrationBuilder.AddColumn<int>(
        name: "SourcePeriodCount",
        table: "CourseAdjustments",
        type: "int",
        nullable: true);

    migrationBuilder.AddColumn<Guid>(
        name: "SourceScheduleEntryId",
        table: "CourseAdjustments",
        type: "char(36)",
        nullable: true);

    migrationBuilder.AddColumn<int>(
        name: "SourceStartPeriod",
        table: "CourseAdjustments",
        type: "int",
        nullable: true);

    migrationBuilder.AddColumn<int>(
        name: "SourceWeek",
        table: "CourseAdjustments",
        type: "int",
        nullable: true);

    // SourceScheduleEntryId leads the index, so queries filtering by that id alone, or by id and
    // week together, can use it.
    migrationBuilder.CreateIndex(
        name: "IX_CourseAdjustments_SourceScheduleEntryId_SourceWeek",
        table: "CourseAdjustments",
        columns: new [] {
          "SourceScheduleEntryId",
          "SourceWeek"
        });
  }

  protected override void Down ( MigrationBuilder migrationBuilder ) {
    // The index goes first, before the columns it covers, reversing Up's order.
    migrationBuilder.DropIndex(
        name: "IX_CourseAdjustments_SourceScheduleEntryId_SourceWeek",
        table: "CourseAdjustments");

    migrationBuilder.DropColumn(
        name: "SourceClassroomId",
        table: "CourseAdjustments");

    migrationBuilder.DropColumn(
        name: "SourceDate",
        table: "CourseAdjustments");

    migrationBuilder.DropColumn(
        name: "SourcePeriodCount",
        table: "CourseAdjustments");

    migrationBuilder.DropColumn(
        name: "SourceScheduleEntryId",
        table: "CourseAdjustments");

    migrationBuilder.DropColumn(
        name: "SourceStartPeriod",
        table: "CourseAdjustments");

    // Any values held in these columns are lost once Down runs.
    migrationBuilder.DropColumn(
        name: "SourceWeek",
        table: "CourseAdjustments");
  }
}
