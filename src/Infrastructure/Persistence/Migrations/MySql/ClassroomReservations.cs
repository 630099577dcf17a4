/*
 * Undoes the ClassroomReservations schema change on MySQL by dropping its table when Entity
 * Framework Core rolls this migration back.
 */
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using MySql.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jiaowu.Api.Infrastructure.Persistence.Migrations.MySql
{
    public partial class ClassroomReservations : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also deletes every reservation row stored in it.
            migrationBuilder.DropTable(
                name: "ClassroomReservations");
        }
    }
}
