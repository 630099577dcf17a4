/*
 * Rolls back the graduation clearance migration by dropping its record, item and batch tables.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Jiaowu.Api.Infrastructure.Persistence;

#nullable disable

namespace Jiaowu.Api.Infrastructure.Persistence.Migrations.MySql
{
    /// <inheritdoc />
    public partial class GraduationClearance : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Records go first and batches last because MySQL refuses to drop a table still
            // referenced by another table's foreign key, so this order is needed if such keys
            // exist.
            migrationBuilder.DropTable(
                name: "GraduationClearanceRecords");

            migrationBuilder.DropTable(
                name: "GraduationClearanceItems");

            migrationBuilder.DropTable(
                name: "GraduationClearanceBatches");
        }
    }
}
