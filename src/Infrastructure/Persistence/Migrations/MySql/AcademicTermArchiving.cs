/*
 * Adds archiving state to AcademicTerms: a nullable ArchivedAt time, a required IsArchived flag
 * and an index on that flag, all removed again on rollback.
 */
using System;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jiaowu.Api.Infrastructure.Persistence.Migrations.MySql
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260726143000_AcademicTermArchiving")]
    public class AcademicTermArchiving : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows already in the table get NULL and need no backfill; datetime(6)
            // keeps microsecond precision.
            migrationBuilder.AddColumn<DateTime>(
                name: "ArchivedAt",
                table: "AcademicTerms",
                type: "datetime(6)",
                nullable: true);

            // A non-null column needs a default for existing rows, so every current term starts as
            // not archived (0).
            migrationBuilder.AddColumn<bool>(
                name: "IsArchived",
                table: "AcademicTerms",
                type: "tinyint(1)",
                nullable: false,
                defaultValue: false);

            migrationBuilder.CreateIndex(
                name: "IX_AcademicTerms_IsArchived",
                table: "AcademicTerms",
                column: "IsArchived");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index goes before its column, reversing the order Up built them in.
            migrationBuilder.DropIndex(
                name: "IX_AcademicTerms_IsArchived",
                table: "AcademicTerms");

            migrationBuilder.DropColumn(name: "ArchivedAt", table: "AcademicTerms");
            migrationBuilder.DropColumn(name: "IsArchived", table: "AcademicTerms");
        }
    }
}
