/*
 * Sealed concrete subclass of ParticipantBase that adds no members of its own.
 */
namespace LORVENIA.Common.Dto;

using Dal.Entities;

public sealed class ParticipantBaseDto : ParticipantBase;
