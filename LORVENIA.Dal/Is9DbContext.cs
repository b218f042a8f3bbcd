/*
 * Entity Framework Core context that exposes the entity sets and builds the model in
 * OnModelCreating. The model forms a cascade chain: deleting an Expert deletes its
 * ExpertisePackage, which deletes its Exam, which deletes that exam's Participants and Variants.
 * Criteria is mapped to a snake_case "criteria" table, and three configuration classes add the
 * mappings for participants, marks and participant audio. Repositories receive this context and
 * share it, so changes they stage are written together by one SaveChangesAsync.
 */
using LORVENIA.Common.Dal.Entities;
using LORVENIA.Dal.Configurations;
using LORVENIA.Dal.Models;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Dal;

public class Is9DbContext : DbContext
{
    public Is9DbContext(DbContextOptions<Is9DbContext> options) : base(options)
    {
    }

    
    /// <summary>
    /// Users uses an expression-bodied Set&lt;User&gt;(), so it needs no null! initializer, unlike
    /// the auto-properties below that the base DbContext fills in.
    /// </summary>
    public DbSet<User> Users => Set<User>();
    public DbSet<ExpertisePackage> ExpertisePackages { get; set; } = null!;
    public DbSet<Expert> Experts { get; set; } = null!;
   
    public DbSet<Exam> Exams { get; set; } = null!;
    public DbSet<Participant> Participants { get; set; } = null!;
    public DbSet<ExamVariant> ExamVariants { get; set; } = null!;
    public DbSet<Criteria> Criterias { get; set; } = null!;
    public DbSet<ParticipantAudio> ParticipantsAudio { get; set; } = null!;
    public DbSet<DeviceInfo> DeviceInfos { get; set; } = null!;
    public DbSet<StreamingRecording> StreamingRecordings { get; set; } = null!;
    public DbSet<ParticipantStreamingSlice> ParticipantStreamingSlices { get; set; } = null!;
    
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Calling the base first keeps its conventions, and the explicit mappings below refine
        // them.
        base.OnModelCreating(modelBuilder);

        modelBuilder.Entity<Expert>()
            .HasKey(e => e.Id);

        modelBuilder.Entity<Expert>(builder =>
        {
            builder.HasKey(e => e.Id);

            builder.Property(e => e.FirstName)
                .IsRequired();

            builder.Property(e => e.LastName)
                .IsRequired();

            // One-to-one mapping in which ExpertisePackage holds the ExpertId foreign key, so a
            // package cannot exist without its expert.
            builder.HasOne(e => e.Package)
                .WithOne(p => p.Expert)
                .HasForeignKey<ExpertisePackage>(p => p.ExpertId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ExpertisePackage>(builder =>
        {
            builder.HasKey(p => p.Id);

            builder.Property(p => p.IssueDate)
                .IsRequired();

            builder.Property(p => p.LastSaveDateTime)
                .IsRequired(false);

            builder.HasOne(p => p.Expert)
                .WithOne(e => e.Package)
                .HasForeignKey<ExpertisePackage>(p => p.ExpertId)
                .OnDelete(DeleteBehavior.Cascade);

            // The foreign key sits on Exam, so each package has at most one exam, and deleting the
            // package also deletes its exam.
            builder.HasOne(p => p.Exam)
                .WithOne(e => e.ExpertisePackage)
                .HasForeignKey<Exam>(e => e.ExpertisePackageId) // ✅ только здесь!
                .OnDelete(DeleteBehavior.Cascade);
        });
        
        modelBuilder.Entity<Criteria>(builder =>
        {
            // Table and column names are set explicitly to snake_case, so renaming a C# property
            // does not change the schema.
            builder.ToTable("criteria");

            builder.HasKey(x => x.Id);

            // ValueGeneratedOnAdd lets the database assign the integer id when a row is inserted.
            builder.Property(x => x.Id)
                .HasColumnName("id")
                .ValueGeneratedOnAdd();

            // Name is required and limited to 50 characters, so longer values are rejected when
            // the row is saved.
            builder.Property(x => x.Name)
                .IsRequired()
                .HasMaxLength(50)
                .HasColumnName("name");

            builder.Property(x => x.MinValue)
                .IsRequired()
                .HasColumnName("min_value");

            builder.Property(x => x.MaxValue)
                .IsRequired()
                .HasColumnName("max_value");
        });
        
        modelBuilder.Entity<Exam>()
            .HasKey(e => e.Id);

        // Participants and variants are deleted along with their exam. With the cascades above,
        // one expert delete clears the whole tree.
        modelBuilder.Entity<Exam>()
            .HasMany(e => e.Participants)
            .WithOne(p => p.Exam)
            .HasForeignKey(p => p.ExamId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<Exam>()
            .HasMany(e => e.Variants)
            .WithOne(v => v.Exam)
            .HasForeignKey(v => v.ExamId)
            .OnDelete(DeleteBehavior.Cascade);
        
        // These mappings come from configuration classes rather than inline builders.
        modelBuilder.ApplyConfiguration(new ParticipantConfiguration());
        modelBuilder.ApplyConfiguration(new ParticipantMarkConfiguration());
        modelBuilder.ApplyConfiguration(new ParticipantAudioEntityTypeConfiguration());

        modelBuilder.Entity<ExamVariant>()
            .HasKey(v => v.Id);

        // Variant text is required and limited to 50 characters.
        modelBuilder.Entity<ExamVariant>()
            .Property(v => v.Value)
            .IsRequired()
            .HasMaxLength(50);
    }
}
