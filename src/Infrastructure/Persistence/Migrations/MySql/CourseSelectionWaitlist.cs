/*
 * Adds a nullable WaitlistedAt column and a composite index to CourseEnrollments in a form that
 * can be rerun without error. Each change takes the same steps: count matching INFORMATION_SCHEMA
 * rows into a session variable, use IF to pick either the DDL text or a no-op SELECT 1, then
 * prepare, execute and deallocate that text. Up adds the column before the index that uses it, and
 * Down removes them in reverse order.
 */
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jiaowu.Api.Infrastructure.Persistence.Migrations.MySql
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260726170000_CourseSelectionWaitlist")]
    public class CourseSelectionWaitlist : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // DATABASE() limits the lookup to the connection's current schema, so a same-named
            // table elsewhere doesn't count; the result is 0 or 1.
            migrationBuilder.Sql(
                @"SET @waitlisted_column_exists = (
    SELECT COUNT(*)
    FROM `INFORMATION_SCHEMA`.`COLUMNS`
    WHERE `TABLE_SCHEMA` = DATABASE()
      AND `TABLE_NAME` = 'CourseEnrollments'
      AND `COLUMN_NAME` = 'WaitlistedAt'
);",
                suppressTransaction: false);

            // The statement is picked as text, and when the column already exists SELECT 1 runs
            // instead, so a rerun leaves the table as it is.
            migrationBuilder.Sql(
                @"SET @add_waitlisted_column_sql = IF(
    @waitlisted_column_exists = 0,
    'ALTER TABLE `CourseEnrollments` ADD COLUMN `WaitlistedAt` datetime(6) NULL',
    'SELECT 1'
);",
                suppressTransaction: false);

            // A user variable can't run as SQL by itself, so PREPARE makes a statement from its
            // text, and DEALLOCATE releases that statement once it has run.
            migrationBuilder.Sql("PREPARE add_waitlisted_column_stmt FROM @add_waitlisted_column_sql;", suppressTransaction: false);
            migrationBuilder.Sql("EXECUTE add_waitlisted_column_stmt;", suppressTransaction: false);
            migrationBuilder.Sql("DEALLOCATE PREPARE add_waitlisted_column_stmt;", suppressTransaction: false);

            // STATISTICS has one row per indexed column, so this three-column index counts 3, not
            // 1; the IF below only tests against zero.
            migrationBuilder.Sql(
                @"SET @waitlist_index_exists = (
    SELECT COUNT(*)
    FROM `INFORMATION_SCHEMA`.`STATISTICS`
    WHERE `TABLE_SCHEMA` = DATABASE()
      AND `TABLE_NAME` = 'CourseEnrollments'
      AND `INDEX_NAME` = 'IX_CE_Offering_Status_WaitlistedAt'
);",
                suppressTransaction: false);

            // With offering and status first and WaitlistedAt last, rows for one offering and
            // status sit in WaitlistedAt order within the index.
            migrationBuilder.Sql(
                @"SET @add_waitlist_index_sql = IF(
    @waitlist_index_exists = 0,
    'CREATE INDEX `IX_CE_Offering_Status_WaitlistedAt` ON `CourseEnrollments` (`CourseSelectionOfferingId`, `Status`, `WaitlistedAt`)',
    'SELECT 1'
);",
                suppressTransaction: false);

            migrationBuilder.Sql("PREPARE add_waitlist_index_stmt FROM @add_waitlist_index_sql;", suppressTransaction: false);
            migrationBuilder.Sql("EXECUTE add_waitlist_index_stmt;", suppressTransaction: false);
            migrationBuilder.Sql("DEALLOCATE PREPARE add_waitlist_index_stmt;", suppressTransaction: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(
                @"SET @waitlist_index_exists = (
    SELECT COUNT(*)
    FROM `INFORMATION_SCHEMA`.`STATISTICS`
    WHERE `TABLE_SCHEMA` = DATABASE()
      AND `TABLE_NAME` = 'CourseEnrollments'
      AND `INDEX_NAME` = 'IX_CE_Offering_Status_WaitlistedAt'
);",
                suppressTransaction: false);

            // The test is > 0, the reverse of Up, so the drop runs only when the index exists and
            // a repeated rollback runs SELECT 1.
            migrationBuilder.Sql(
                @"SET @drop_waitlist_index_sql = IF(
    @waitlist_index_exists > 0,
    'DROP INDEX `IX_CE_Offering_Status_WaitlistedAt` ON `CourseEnrollments`',
    'SELECT 1'
);",
                suppressTransaction: false);

            migrationBuilder.Sql("PREPARE drop_waitlist_index_stmt FROM @drop_waitlist_index_sql;", suppressTransaction: false);
            migrationBuilder.Sql("EXECUTE drop_waitlist_index_stmt;", suppressTransaction: false);
            migrationBuilder.Sql("DEALLOCATE PREPARE drop_waitlist_index_stmt;", suppressTransaction: false);

            migrationBuilder.Sql(
                @"SET @waitlisted_column_exists = (
    SELECT COUNT(*)
    FROM `INFORMATION_SCHEMA`.`COLUMNS`
    WHERE `TABLE_SCHEMA` = DATABASE()
      AND `TABLE_NAME` = 'CourseEnrollments'
      AND `COLUMN_NAME` = 'WaitlistedAt'
);",
                suppressTransaction: false);

            // The column is dropped only after its index is gone; if the column is already absent,
            // Down still finishes without error.
            migrationBuilder.Sql(
                @"SET @drop_waitlisted_column_sql = IF(
    @waitlisted_column_exists > 0,
    'ALTER TABLE `CourseEnrollments` DROP COLUMN `WaitlistedAt`',
    'SELECT 1'
);",
                suppressTransaction: false);

            migrationBuilder.Sql("PREPARE drop_waitlisted_column_stmt FROM @drop_waitlisted_column_sql;", suppressTransaction: false);
            migrationBuilder.Sql("EXECUTE drop_waitlisted_column_stmt;", suppressTransaction: false);
            migrationBuilder.Sql("DEALLOCATE PREPARE drop_waitlisted_column_stmt;", suppressTransaction: false);
        }
    }
}
