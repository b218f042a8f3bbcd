using LORVENIA.Dal.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace LORVENIA.Dal.Configurations;

public class ParticipantConfiguration : IEntityTypeConfiguration<Participant>
{
    public void Configure(EntityTypeBuilder<Participant> builder)
    {
        builder.HasKey(p => p.Id);

        // Class and Auditory may be cleared by a patch or an audio reassignment.
        builder.Property(p => p.Class).IsRequired(false);
        builder.Property(p => p.Auditory).IsRequired(false);

        // A deleted variant leaves its participants without one.
        builder.HasOne(p => p.Variant)
            .WithMany()
            .HasForeignKey(p => p.VariantId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
