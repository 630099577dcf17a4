/*
 * Defines the single EF Core context for the application: one set per entity type, model settings
 * in OnModelCreating, and a save override that fills in audit timestamps. OnModelCreating
 * configures the two relationships between courses and prerequisite links, a composite key, the
 * table and column names that raw SQL reads by name, client-assigned ids for experiment grade
 * items, a JSON column for import rows, and keyless row types for raw queries. Every asynchronous
 * save passes through SaveChangesAsync, which writes CreatedAt and UpdatedAt before handing over
 * to EF Core.
 */
using Jiaowu.Api.Domain.Academic;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Infrastructure.Persistence;

/// <summary>
/// The one database context. The schema comes from this model (EnsureCreated at start).
/// </summary>
public sealed class AppDbContext(DbContextOptions<AppDbContext> options) : DbContext(options)
{
    /// <summary>
    /// Each property forwards to Set&lt;T&gt;(), so it needs no setter; declaring it here also adds
    /// the entity to the model that EnsureCreated builds the schema from.
    /// </summary>
    public DbSet<AcademicPlanCourse> AcademicPlanCourses => Set<AcademicPlanCourse>();
    public DbSet<AcademicTerm> AcademicTerms => Set<AcademicTerm>();
    public DbSet<AdministrativeClass> AdministrativeClasses => Set<AdministrativeClass>();
    public DbSet<AttendanceCheckInAttempt> AttendanceCheckInAttempts => Set<AttendanceCheckInAttempt>();
    public DbSet<AttendanceRecord> AttendanceRecords => Set<AttendanceRecord>();
    public DbSet<AttendanceSheet> AttendanceSheets => Set<AttendanceSheet>();
    public DbSet<AutomaticScheduleJob> AutomaticScheduleJobs => Set<AutomaticScheduleJob>();
    public DbSet<Building> Buildings => Set<Building>();
    public DbSet<Campus> Campuses => Set<Campus>();
    public DbSet<Classroom> Classrooms => Set<Classroom>();
    public DbSet<ClassroomReservation> ClassroomReservations => Set<ClassroomReservation>();
    public DbSet<College> Colleges => Set<College>();
    public DbSet<Course> Courses => Set<Course>();
    public DbSet<CourseAdjustment> CourseAdjustments => Set<CourseAdjustment>();
    public DbSet<CourseCategory> CourseCategories => Set<CourseCategory>();
    public DbSet<CourseEnrollment> CourseEnrollments => Set<CourseEnrollment>();
    public DbSet<CourseExemption> CourseExemptions => Set<CourseExemption>();
    public DbSet<CoursePrerequisite> CoursePrerequisites => Set<CoursePrerequisite>();
    public DbSet<CourseSelectionCompletion> CourseSelectionCompletions => Set<CourseSelectionCompletion>();
    public DbSet<CourseSelectionOffering> CourseSelectionOfferings => Set<CourseSelectionOffering>();
    public DbSet<CourseSelectionRound> CourseSelectionRounds => Set<CourseSelectionRound>();
    public DbSet<CourseSelectionRoundGrade> CourseSelectionRoundGrades => Set<CourseSelectionRoundGrade>();
    public DbSet<CourseSubstitution> CourseSubstitutions => Set<CourseSubstitution>();
    public DbSet<CourseTarget> CourseTargets => Set<CourseTarget>();
    public DbSet<CurriculumCourse> CurriculumCourses => Set<CurriculumCourse>();
    public DbSet<CurriculumModule> CurriculumModules => Set<CurriculumModule>();
    public DbSet<CurriculumPlan> CurriculumPlans => Set<CurriculumPlan>();
    public DbSet<DeferredExam> DeferredExams => Set<DeferredExam>();
    public DbSet<ExamPlan> ExamPlans => Set<ExamPlan>();
    public DbSet<ExamRoom> ExamRooms => Set<ExamRoom>();
    public DbSet<ExamRoomInvigilator> ExamRoomInvigilators => Set<ExamRoomInvigilator>();
    public DbSet<ExamRoomSession> ExamRoomSessions => Set<ExamRoomSession>();
    public DbSet<ExamSession> ExamSessions => Set<ExamSession>();
    public DbSet<ExperimentDeclaration> ExperimentDeclarations => Set<ExperimentDeclaration>();
    public DbSet<ExperimentPeriod> ExperimentPeriods => Set<ExperimentPeriod>();
    public DbSet<ExperimentProject> ExperimentProjects => Set<ExperimentProject>();
    public DbSet<ExperimentRule> ExperimentRules => Set<ExperimentRule>();
    public DbSet<ExperimentSession> ExperimentSessions => Set<ExperimentSession>();
    public DbSet<ExperimentGradeSheet> ExperimentGradeSheets => Set<ExperimentGradeSheet>();
    public DbSet<ExperimentGradeItem> ExperimentGradeItems => Set<ExperimentGradeItem>();
    public DbSet<ExperimentGradeRecord> ExperimentGradeRecords => Set<ExperimentGradeRecord>();
    public DbSet<ExperimentGradeItemScore> ExperimentGradeItemScores => Set<ExperimentGradeItemScore>();
    public DbSet<ExperimentType> ExperimentTypes => Set<ExperimentType>();
    public DbSet<GradeItem> GradeItems => Set<GradeItem>();
    public DbSet<GradeItemScore> GradeItemScores => Set<GradeItemScore>();
    public DbSet<GradeModification> GradeModifications => Set<GradeModification>();
    public DbSet<GradeRecord> GradeRecords => Set<GradeRecord>();
    public DbSet<GradeSheet> GradeSheets => Set<GradeSheet>();
    public DbSet<Major> Majors => Set<Major>();
    public DbSet<MakeupExamEnrollment> MakeupExamEnrollments => Set<MakeupExamEnrollment>();
    public DbSet<MakeupExamSession> MakeupExamSessions => Set<MakeupExamSession>();
    public DbSet<Notification> Notifications => Set<Notification>();
    public DbSet<PlannedCourseImportSession> PlannedCourseImportSessions => Set<PlannedCourseImportSession>();
    public DbSet<ScheduleEntry> ScheduleEntries => Set<ScheduleEntry>();
    public DbSet<SchedulePlan> SchedulePlans => Set<SchedulePlan>();
    public DbSet<SchedulePublishJob> SchedulePublishJobs => Set<SchedulePublishJob>();
    public DbSet<Student> Students => Set<Student>();
    public DbSet<StudentStatusChange> StudentStatusChanges => Set<StudentStatusChange>();
    public DbSet<Teacher> Teachers => Set<Teacher>();
    public DbSet<TeacherCourseApplication> TeacherCourseApplications => Set<TeacherCourseApplication>();
    public DbSet<TeachingTask> TeachingTasks => Set<TeachingTask>();
    public DbSet<TeachingTaskAllowedClassroom> TeachingTaskAllowedClassrooms => Set<TeachingTaskAllowedClassroom>();
    public DbSet<TeachingTaskClass> TeachingTaskClasses => Set<TeachingTaskClass>();
    public DbSet<TeachingTaskSchedule> TeachingTaskSchedules => Set<TeachingTaskSchedule>();
    public DbSet<TeachingTaskScheduleConstraint> TeachingTaskScheduleConstraints => Set<TeachingTaskScheduleConstraint>();
    public DbSet<TeachingTaskTeacher> TeachingTaskTeachers => Set<TeachingTaskTeacher>();

    /// <summary>
    /// EF Core runs this once when it builds the model, before any query or save. Changes here
    /// reach only databases that EnsureCreated has not yet created, because it leaves an existing
    /// database as it is.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Course has two links to CoursePrerequisite: its own list, and being named as a prerequisite.
        modelBuilder.Entity<Course>().HasMany(x => x.PrerequisiteLinks).WithOne().HasForeignKey(x => x.CourseId);
        // Restrict makes the database refuse to delete a course while another course still lists
        // it as a prerequisite, rather than removing those links with it; the other relationship,
        // a course's own links, keeps EF Core's default delete behaviour.
        modelBuilder.Entity<CoursePrerequisite>().HasOne(x => x.Prerequisite).WithMany()
            .HasForeignKey(x => x.PrerequisiteCourseId).OnDelete(DeleteBehavior.Restrict);
        // The key is the pair of ids, so a classroom can be allowed for a task only once; adding
        // the same pair a second time fails instead of creating a duplicate row.
        modelBuilder.Entity<TeachingTaskAllowedClassroom>().HasKey(x => new { x.TeachingTaskId, x.ClassroomId });

        // The statistics SQL (StatisticsController.cs) reads these tables and columns by name.
        modelBuilder.Entity<Course>().Property(x => x.IsEnabled).HasColumnName("IsActive");
        modelBuilder.Entity<Course>().Property(x => x.CourseCategoryId).HasColumnName("CategoryId");
        modelBuilder.Entity<CourseCategory>().ToTable("Categories");
        modelBuilder.Entity<CourseCategory>().Property(x => x.SortOrder).HasColumnName("DisplayOrder");
        modelBuilder.Entity<CourseCategory>().Property(x => x.IsEnabled).HasColumnName("IsActive");
        modelBuilder.Entity<CurriculumCourse>().ToTable("MajorInfoCourses");
        // Grade items get their ids when they are built (their scores name them before saving), so a
        // replacement item reached through a tracked sheet is inserted, not updated.
        modelBuilder.Entity<ExperimentGradeItem>().Property(x => x.Id).ValueGeneratedNever();
        // An import session keeps its workbook's rows, and their outcome, in one JSON column.
        modelBuilder.Entity<PlannedCourseImportSession>().ComplexCollection(x => x.Rows, x => x.ToJson());
        // These closed generic row types are keyless and mapped to no table or view, so
        // EnsureCreated creates nothing for them and they serve only as result shapes for raw SQL;
        // the type arguments set each result column's CLR type, for example Guid, string and int
        // for the course nature ratio rows.
        modelBuilder.Entity<CourseNatureRatioRow<Guid, string, int>>().HasNoKey().ToView(null);
        modelBuilder.Entity<CourseCoverageRow<Guid?, string, int>>().HasNoKey().ToView(null);
        modelBuilder.Entity<CreditCompletionRow<string, string, int>>().HasNoKey().ToView(null);
        modelBuilder.Entity<CategoryDistributionRow<string, string, int>>().HasNoKey().ToView(null);
        modelBuilder.Entity<AggregateCourseRow<int, int, int, int>>().HasNoKey().ToView(null);
        modelBuilder.Entity<AggregateCreditRow<int, decimal, decimal>>().HasNoKey().ToView(null);
    }

    /// <summary>
    /// Stamps CreatedAt on new rows and UpdatedAt on new and changed rows of every entity that has
    /// them, as DateTime or DateTimeOffset in UTC.
    /// </summary>
    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        // One timestamp is taken per save, so every row written together gets the identical
        // CreatedAt and UpdatedAt values.
        var now = DateTimeOffset.UtcNow;
        // Only inserts and updates are stamped; Deleted and Unchanged entries are left alone.
        // Because this runs before base.SaveChangesAsync, the values set here go into the same
        // INSERT or UPDATE statements.
        foreach (var entry in ChangeTracker.Entries().Where(x => x.State is EntityState.Added or EntityState.Modified))
        {
            // An existing row keeps its CreatedAt and only UpdatedAt moves; a new row gets both,
            // so right after insert the two are equal.
            string[] names = entry.State == EntityState.Added ? ["CreatedAt", "UpdatedAt"] : ["UpdatedAt"];
            foreach (var name in names)
            {
                // FindProperty returns null when the entity has no property of that name, which is
                // how entities without timestamps are skipped without error.
                var property = entry.Metadata.FindProperty(name);
                if (property is not null)
                {
                    // A DateTime property receives now.UtcDateTime, whose Kind is Utc, and
                    // otherwise the DateTimeOffset is assigned as is; setting CurrentValue to a
                    // new value also marks the property modified, so UpdatedAt is written in the
                    // UPDATE.
                    entry.Property(name).CurrentValue = property.ClrType == typeof(DateTime) ? now.UtcDateTime : (object)now;
                }
            }
        }

        // The overloads SaveChangesAsync() and SaveChangesAsync(CancellationToken) forward to this
        // one, so they are stamped too; with acceptAllChangesOnSuccess true the entries become
        // Unchanged after a successful save.
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }
}
