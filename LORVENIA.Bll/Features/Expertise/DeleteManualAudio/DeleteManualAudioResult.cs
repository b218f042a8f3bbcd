/*
 * Holds the outcome of a manual audio deletion: a success flag, an optional error message and an
 * optional active audio id, each set only at initialization.
 */
using LORVENIA.Dal.Repositories.Interfaces;
using Microsoft.Extensions.Logging;
using System;

namespace LORVENIA.Bll.Features.Expertise.DeleteManualAudio
{
    public sealed class DeleteManualAudioResult
    {
        public bool Success { get; init; }
        public string? ErrorMessage { get; init; }
        public Guid? ActiveAudioId { get; init; }
    }
}
