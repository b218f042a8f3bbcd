/*
 * Maps marks with an application-assigned Guid key, one link to the participant's Marks and one to
 * the criterion's Marks.
 */
using LORVENIA.Dal.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace LORVENIA.Dal.Configurations;

public class ParticipantMarkConfiguration : IEntityTypeConfiguration<ParticipantMark>
{
    public void Configure(EntityTypeBuilder<ParticipantMark> builder)
    {
        builder.HasKey(m => m.Id);
        // EF never generates this key, so callers must set Id themselves, as AddPackageAsync does
        // with Guid.NewGuid().
        builder.Property(m => m.Id).ValueGeneratedNever();

        // Marks go with their participant; a criterion with marks cannot be deleted.
        builder.HasOne(m => m.Participant)
            .WithMany(p => p.Marks)
            .HasForeignKey(m => m.ParticipantId)
            .OnDelete(DeleteBehavior.Cascade);

        // Restrict turns into the ReferentialAction.Restrict on the migration's mark-to-criteria
        // key.
        builder.HasOne(m => m.Criteria)
            .WithMany(c => c.Marks)
            .HasForeignKey(m => m.CriteriaId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
