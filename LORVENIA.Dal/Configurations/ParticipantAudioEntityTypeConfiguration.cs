/*
 * Maps participant audio rows: a Guid key, a required RelativePath and a cascading link to the
 * participant's Audios collection.
 */
using LORVENIA.Dal.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace LORVENIA.Dal.Configurations;

public class ParticipantAudioEntityTypeConfiguration : IEntityTypeConfiguration<ParticipantAudio>
{
    public void Configure(EntityTypeBuilder<ParticipantAudio> builder)
    {
        builder.HasKey(a => a.Id);

        // Required makes the RelativePath column NOT NULL, as the migration shows.
        builder.Property(a => a.RelativePath).IsRequired();

        // Audio rows go with their participant.
        builder.HasOne(a => a.Participant)
            .WithMany(p => p.Audios)
            .HasForeignKey(a => a.ParticipantId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
