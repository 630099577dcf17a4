/*
 * Extends the AttendanceSheets and AttendanceRecords tables on MySQL with check-in settings for
 * each sheet and check-in results for each record. Up adds seven sheet columns, six record columns
 * and a unique index on the sheet token. Down removes the index first and then all thirteen
 * columns, discarding any data stored in them. Entity Framework applies the class through its
 * migrations history, so Up runs once per database and Down runs only when migrating back past
 * this entry.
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
    /// <summary>
    /// The attribute ties this migration to AppDbContext, and the id string in the next attribute
    /// sets its place in the order Entity Framework uses when deciding which migrations are
    /// pending.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20260726022634_AttendanceCheckIn")]
    public class AttendanceCheckIn : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-null, it needs a default: every row already in
            // AttendanceSheets gets the value 1 when the column is added.
            migrationBuilder.AddColumn<int>(
                name: "CheckInMethod",
                table: "AttendanceSheets",
                type: "int",
                nullable: false,
                defaultValue: 1);

            // Existing rows get null here; the utf8mb4 annotation sets the column's character set,
            // and the 64 limit caps a token at that many characters.
            migrationBuilder.AddColumn<string>(
                name: "CheckInToken",
                table: "AttendanceSheets",
                type: "varchar(64)",
                maxLength: 64,
                nullable: true)
                .Annotation("MySql:CharSet", "utf8mb4");

            migrationBuilder.AddColumn<DateTime>(
                name: "CheckInStartsAt",
                table: "AttendanceSheets",
                type: "datetime(6)",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "CheckInEndsAt",
                table: "AttendanceSheets",
                type: "datetime(6)",
                nullable: true);

            // decimal(10,7) leaves three integer digits and seven fractional ones, so values up to
            // 999.9999999 fit, enough for latitudes of ±90 and longitudes of ±180.
            migrationBuilder.AddColumn<decimal>(
                name: "TargetLatitude",
                table: "AttendanceSheets",
                type: "decimal(10,7)",
                precision: 10,
                scale: 7,
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "TargetLongitude",
                table: "AttendanceSheets",
                type: "decimal(10,7)",
                precision: 10,
                scale: 7,
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "LocationRadiusMeters",
                table: "AttendanceSheets",
                type: "int",
                nullable: true);

            // All record columns are nullable, so existing attendance records stay valid without
            // any value.
            migrationBuilder.AddColumn<DateTime>(
                name: "CheckInAt",
                table: "AttendanceRecords",
                type: "datetime(6)",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "CheckedInMethod",
                table: "AttendanceRecords",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "CheckInLatitude",
                table: "AttendanceRecords",
                type: "decimal(10,7)",
                precision: 10,
                scale: 7,
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "CheckInLongitude",
                table: "AttendanceRecords",
                type: "decimal(10,7)",
                precision: 10,
                scale: 7,
                nullable: true);

            // Accuracy and distance are stored as double rather than decimal, unlike the
            // coordinates.
            migrationBuilder.AddColumn<double>(
                name: "CheckInAccuracyMeters",
                table: "AttendanceRecords",
                type: "double",
                nullable: true);

            migrationBuilder.AddColumn<double>(
                name: "CheckInDistanceMeters",
                table: "AttendanceRecords",
                type: "double",
                nullable: true);

            // MySQL unique indexes accept many NULL values, so existing sheets do not clash even
            // though all their tokens are null after the column is added; any two non-null tokens
            // must differ.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceSheets_CheckInToken",
                table: "AttendanceSheets",
                column: "CheckInToken",
                unique: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index goes first, reversing Up; in MySQL, dropping CheckInToken would also
            // remove this index on that single column, and a later DropIndex would then find
            // nothing to drop.
            migrationBuilder.DropIndex(
                name: "IX_AttendanceSheets_CheckInToken",
                table: "AttendanceSheets");

            // Dropping these columns deletes their stored values; running Up again restores the
            // columns with 1 or null, not the old data.
            migrationBuilder.DropColumn(
                name: "CheckInMethod",
                table: "AttendanceSheets");

            migrationBuilder.DropColumn(
                name: "CheckInToken",
                table: "AttendanceSheets");

            migrationBuilder.DropColumn(
                name: "CheckInStartsAt",
                table: "AttendanceSheets");

            migrationBuilder.DropColumn(
                name: "CheckInEndsAt",
                table: "AttendanceSheets");

            migrationBuilder.DropColumn(
                name: "TargetLatitude",
                table: "AttendanceSheets");

            migrationBuilder.DropColumn(
                name: "TargetLongitude",
                table: "AttendanceSheets");

            migrationBuilder.DropColumn(
                name: "LocationRadiusMeters",
                table: "AttendanceSheets");

            migrationBuilder.DropColumn(
                name: "CheckInAt",
                table: "AttendanceRecords");

            migrationBuilder.DropColumn(
                name: "CheckedInMethod",
                table: "AttendanceRecords");

            migrationBuilder.DropColumn(
                name: "CheckInLatitude",
                table: "AttendanceRecords");

            migrationBuilder.DropColumn(
                name: "CheckInLongitude",
                table: "AttendanceRecords");

            migrationBuilder.DropColumn(
                name: "CheckInAccuracyMeters",
                table: "AttendanceRecords");

            migrationBuilder.DropColumn(
                name: "CheckInDistanceMeters",
                table: "AttendanceRecords");
        }
    }
}
