using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace Jiaowu.Api.Infrastructure.Persistence.Migrations.MySql
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260725120917_ProductionSchemaCompletion")]
    public partial class ProductionSchemaCompletion : Migration
    {
    }
}
