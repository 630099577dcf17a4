/*
 * Adds four nullable columns across three tables, rewrites the ResultType column comment to list
 * the importGrade value, and indexes two of the new columns for lookups; Down undoes each step. Up
 * adds the columns before indexing them, and Down drops the indexes before the columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jiaowu.Api.Infrastructure.Persistence.Migrations.MySql
{
    /// <summary>
    /// 其他考试功能增强 & 学员身份扩展 & 批量导入支持
    /// 
    /// 变更内容:
    /// 1. AppUsers: 添加 StudentClass (学生班级/行政班), IdNumber (身份证号)
    /// 2. OtherExams: 添加 LinkedBatchId (对应批次绑定)
    /// 3. OtherExamSessions: 添加 ExamRoom (考场号自动编排)
    /// 4. CustomFormTemplates: ResultType 扩展 importGrade (批量录入成绩模式)
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20260808083506_OtherExamIdentityAndImport")]
    public partial class OtherExamIdentityAndImport : Migration
    {
        /// <summary>
        /// Applies the schema changes. The column additions are independent of one another, but
        /// each CreateIndex must run after the column it covers exists.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every added column is nullable with no default, so existing rows are simply filled
            // with NULL.
            migrationBuilder.AddColumn<string>(
                name: "StudentClass",
                table: "AppUsers",
                type: "varchar(64)",
                maxLength: 64,
                nullable: true,
                comment: "学生班级(行政班级,如: 计算机2024-1班)");

            migrationBuilder.AddColumn<string>(
                name: "IdNumber",
                table: "AppUsers",
                type: "varchar(32)",
                maxLength: 32,
                nullable: true,
                comment: "脱敏身份证号(前3后4, 用于唯一标识; 真实身份证号不入库)");

            migrationBuilder.AddColumn<string>(
                name: "LinkedBatchId",
                table: "OtherExams",
                type: "varchar(64)",
                maxLength: 64,
                nullable: true,
                comment: "关联对应批次ID; 开启后考生需先报名对应批次, 报名数据将作为其他考试的考生名单");

            // Up adds no index for ExamRoom, and Down drops none for it.
            migrationBuilder.AddColumn<string>(
                name: "ExamRoom",
                table: "OtherExamSessions",
                type: "varchar(32)",
                maxLength: 32,
                nullable: true,
                comment: "考场号(批量导入时自动编排, 如: R001-S003)");

            // Type, length, nullability and default match the old definition, so only the column
            // comment changes and stored values are untouched. The longest listed value,
            // importGrade, is 11 characters and fits in varchar(24).
            migrationBuilder.AlterColumn<string>(
                name: "ResultType",
                table: "CustomFormTemplates",
                type: "varchar(24)",
                maxLength: 24,
                nullable: false,
                defaultValue: "chat",
                comment: "回传类型: chat(自由回复群聊)/poke(拍一拍专用)/importGrade(批量录入成绩)",
                oldClrType: typeof(string),
                oldType: "varchar(24)",
                oldMaxLength: 24,
                oldDefaultValue: "chat",
                oldComment: "回传类型: chat(自由回复群聊)/poke(拍一拍专用)");

            // Speeds up filtering or grouping users by StudentClass. NULL rows are indexed too.
            migrationBuilder.CreateIndex(
                name: "idx_users_class",
                table: "AppUsers",
                column: "StudentClass");

            migrationBuilder.CreateIndex(
                name: "ix_otherexam_linkedbatch",
                table: "OtherExams",
                column: "LinkedBatchId");
        }

        /// <summary>
        /// Reverses Up. Once the columns are dropped, the values stored in them are lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The indexes are dropped first, while their columns still exist, mirroring Up in
            // reverse.
            migrationBuilder.DropIndex(
                name: "idx_users_class",
                table: "AppUsers");

            migrationBuilder.DropIndex(
                name: "ix_otherexam_linkedbatch",
                table: "OtherExams");

            migrationBuilder.DropColumn(
                name: "StudentClass",
                table: "AppUsers");

            migrationBuilder.DropColumn(
                name: "IdNumber",
                table: "AppUsers");

            migrationBuilder.DropColumn(
                name: "LinkedBatchId",
                table: "OtherExams");

            migrationBuilder.DropColumn(
                name: "ExamRoom",
                table: "OtherExamSessions");

            // Only the earlier comment text is restored. Rows already holding importGrade keep
            // that value, because the column definition itself is unchanged.
            migrationBuilder.AlterColumn<string>(
                name: "ResultType",
                table: "CustomFormTemplates",
                type: "varchar(24)",
                maxLength: 24,
                nullable: false,
                defaultValue: "chat",
                comment: "回传类型: chat(自由回复群聊)/poke(拍一拍专用)",
                oldClrType: typeof(string),
                oldType: "varchar(24)",
                oldMaxLength: 24,
                oldDefaultValue: "chat",
                oldComment: "回传类型: chat(自由回复群聊)/poke(拍一拍专用)/importGrade(批量录入成绩)");
        }
    }
}
