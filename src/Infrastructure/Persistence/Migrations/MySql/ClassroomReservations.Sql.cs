/*
 * EF Core migration for MySQL that creates the `classroom_reservations` table with raw SQL,
 * linking each row to a classroom, a teacher user and an optional reviewer user through three
 * foreign keys, then adds five secondary indexes. Down removes the table, and both directions
 * bracket their statements with foreign key checks switched off.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Jiaowu.Api.Infrastructure.Persistence.Migrations.MySql;

/// <summary>
/// 教室预约
/// 新增 `classroom_reservations` 表 + 5 个索引。
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20260726210000_ClassroomReservations")]
public partial class ClassroomReservations : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // With checks off, MySQL does not validate the referenced `classrooms` and `users` tables
        // when the three constraints are created.
        migrationBuilder.Sql("SET FOREIGN_KEY_CHECKS=0;");
        // IF NOT EXISTS makes this a no-op when the table already exists, so an existing table's
        // columns are left as they are.
        migrationBuilder.Sql(@"
CREATE TABLE IF NOT EXISTS `classroom_reservations` (
    `id` BIGINT NOT NULL AUTO_INCREMENT,
    `classroom_id` BIGINT NOT NULL,
    `teacher_user_id` BIGINT NOT NULL,
    `teacher_no` VARCHAR(50) NULL,
    `teacher_name` VARCHAR(50) NULL,
    `purpose_type` VARCHAR(30) NOT NULL,
    `purpose_text` VARCHAR(200) NOT NULL,
    `booking_modes` JSON NOT NULL,
    `submitted_at` DATETIME(6) NOT NULL,
    `status` VARCHAR(20) NOT NULL,
    `reviewed_at` DATETIME(6) NULL,
    `reviewed_by_user_id` BIGINT NULL,
    `review_reason` VARCHAR(200) NULL,
    `is_deleted` TINYINT(1) NOT NULL DEFAULT 0,
    `created_at` DATETIME(6) NOT NULL,
    `updated_at` DATETIME(6) NOT NULL,
    CONSTRAINT `PK_classroom_reservations` PRIMARY KEY (`id`),
    CONSTRAINT `fk_cr_classroom` FOREIGN KEY (`classroom_id`) REFERENCES `classrooms` (`id`),
    CONSTRAINT `fk_cr_teacher` FOREIGN KEY (`teacher_user_id`) REFERENCES `users` (`id`),
    CONSTRAINT `fk_cr_reviewer` FOREIGN KEY (`reviewed_by_user_id`) REFERENCES `users` (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
");

        // MySQL can use this index for filters on classroom_id alone, on classroom_id plus status,
        // or on all three columns, because a composite index is used from its leftmost column
        // onward.
        migrationBuilder.Sql(
            "CREATE INDEX `idx_cr_classroom_status_active` ON `classroom_reservations` (`classroom_id`, `status`, `is_deleted`);");
        migrationBuilder.Sql(
            "CREATE INDEX `idx_cr_teacher_status_active` ON `classroom_reservations` (`teacher_user_id`, `status`, `is_deleted`);");
        // Serves status queries that are not scoped to one classroom or teacher.
        migrationBuilder.Sql(
            "CREATE INDEX `idx_cr_status_active` ON `classroom_reservations` (`status`, `is_deleted`);");
        migrationBuilder.Sql(
            "CREATE INDEX `idx_cr_submitted` ON `classroom_reservations` (`submitted_at`);");
        migrationBuilder.Sql(
            "CREATE INDEX `idx_cr_reviewed_by` ON `classroom_reservations` (`reviewed_by_user_id`);");

        // Restores checks for the session after the table and its indexes exist.
        migrationBuilder.Sql("SET FOREIGN_KEY_CHECKS=1;");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("SET FOREIGN_KEY_CHECKS=0;");
        // The table's indexes and constraints are dropped along with it.
        migrationBuilder.Sql("DROP TABLE IF EXISTS `classroom_reservations`;");
        migrationBuilder.Sql("SET FOREIGN_KEY_CHECKS=1;");
    }
}
