/*
 * Reverts this EF Core migration on MySQL by dropping two tables, the downloads table first and
 * then the documents table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jiaowu.Api.Infrastructure.Persistence.Migrations.MySql
{
    /// <inheritdoc />
    public partial class OfficialDocuments : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("OfficialDocumentDownloads");

            // Runs last, after OfficialDocumentDownloads is already gone.
            migrationBuilder.DropTable("OfficialDocuments");
        }
    }
}
