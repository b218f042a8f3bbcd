/*
 * Swaps, moves or clears the .ogg recordings of exactly two participants of one exam, and carries
 * each recording's answer metadata along with it. Handle checks the pair against the database and
 * returns early when every requested GlobalId equals the participant's current one. Otherwise it
 * renames both current files to temp names and places each requested recording under its
 * participant's own GlobalId. It then deletes leftover temp files and resets HasAudio from what is
 * on disk. The loaded Participant entities are changed in place by ApplyMeta and ClearMeta and
 * saved once at the end.
 */
using LORVENIA.Bll.Features.Participants.ReassignAudio;
using LORVENIA.Common.Services.Paths;
using LORVENIA.Dal;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Bll.Features.Participants.ReassignTwo;

public sealed class ReassignTwoParticipantsAudioHandler
    : IRequestHandler<ReassignTwoParticipantsAudioCommand, ReassignTwoParticipantsAudioResult>
{
    private readonly Is9DbContext _db;
    private readonly IPathService _paths;

    public ReassignTwoParticipantsAudioHandler(
        Is9DbContext db,
        IPathService paths)
    {
        _db = db;
        _paths = paths;
    }

    public async Task<ReassignTwoParticipantsAudioResult> Handle(
        ReassignTwoParticipantsAudioCommand request,
        CancellationToken ct)
    {
        // The handler only works on a pair; a null list or any count other than two is rejected
        // before the database is touched.
        if (request.Items == null || request.Items.Count != 2)
        {
            throw new InvalidOperationException("Должно быть передано ровно два участника.");
        }

        var ids = request.Items
            .Select(i => i.ParticipantId)
            .ToArray();

        // These entities are tracked by the context, so every field set below is written by the
        // single SaveChangesAsync call.
        var participants = await _db.Participants
            .Where(p => ids.Contains(p.Id))
            .ToListAsync(ct);

        if (participants.Count != 2)
        {
            // Builds the error text from the requested ids that the query did not return.
            var found = participants
                .Select(p => p.Id)
                .ToHashSet();

            var missing = ids
                .Where(id => !found.Contains(id));

            throw new InvalidOperationException(
                "Не найдены участники: " + string.Join(", ", missing) + ".");
        }

        var pById = participants.ToDictionary(p => p.Id);

        // ✅ ВАЖНО: обе записи должны относиться к текущему выбранному ИС-9 (examId),
        // иначе перемещение файлов будет в папку одного экзамена, а обновление В БД — в другую.
        var p0 = pById[request.Items[0].ParticipantId];
        var p1 = pById[request.Items[1].ParticipantId];

        if (p0.ExamId != request.ExamId || p1.ExamId != request.ExamId)
        {
            throw new InvalidOperationException(
                "Оба участника должны принадлежать указанной дате ИС-9.");
        }

        // Все файлы относятся к одной audio-папке выбранного экзамена
        var folder = _paths.GetExamAudioFolder(request.ExamId);

        // A swap is needed when any item clears its audio (null NewGlobalId) or points at a
        // GlobalId other than its own. For example, items A→gA and B→gB with A.GlobalId=gA and
        // B.GlobalId=gB give false, and nothing on disk or in the database changes.
        var requireSwap =
            request.Items.Any(i =>
            {
                var x = pById[i.ParticipantId];
                return !i.NewGlobalId.HasValue || i.NewGlobalId.Value != x.GlobalId;
            });

        if (!requireSwap)
        {
            var unchangedStates = participants
                .Select(p => new ParticipantHasAudioState(
                    p.Id,
                    p.GlobalId,
                    p.HasAudio,
                    p.IsAudioReplaced,
                    p.Auditory?.ToString()))
                .ToList();

            // The early result reports zero moved, zero cleared and no conflicts, with the states
            // as loaded.
            return new ReassignTwoParticipantsAudioResult(
                request.ExamId,
                0,
                0,
                new List<Guid>(),
                unchangedStates);
        }

        // Files are named by GlobalId inside the exam's audio folder, so a participant keeps its
        // GlobalId and only the file content moves between names.
        string FilePath(Guid globalId) =>
            Path.Combine(folder, $"{globalId}.ogg");

        string TempPath(Guid globalId) =>
            Path.Combine(folder, $"tmp_{globalId}.ogg");

        // переносим все текущие файлы во временные, чтобы не затереть друг друга при перекладывании
        foreach (var p in participants)
        {
            var current = FilePath(p.GlobalId);

            if (File.Exists(current))
            {
                var temp = TempPath(p.GlobalId);

                // The temp file is named after the old owner's GlobalId, so the second loop finds
                // it with TempPath(newGid). A temp file left by an interrupted run is replaced by
                // the current recording.
                File.Copy(current, temp, overwrite: true);
                File.Delete(current);
            }
        }

        // запомним предыдущие мета-свойства по GlobalId, чтобы «подтянуть» их к новой записи
        var meta = participants.ToDictionary(
            p => p.GlobalId,
            p => new MetaSnapshot
            {
                HasAudio = p.HasAudio,
                AnswerStartedAt = p.AnswerStartedAt,
                AnswerFinishedAt = p.AnswerFinishedAt,
                AnswerLength = p.AnswerLength,
                AnswerExportedAt = p.AnswerExportedAt,
                Class = p.Class,
                Auditory = p.Auditory
            });

        var moved = 0;
        var cleared = 0;
        var conflicts = new List<Guid>();

        foreach (var kv in request.Items)
        {
            var participant = pById[kv.ParticipantId];
            // The destination is always the participant's own file name.
            var destPath = FilePath(participant.GlobalId);

            if (kv.NewGlobalId is null)
            {
                // очистка аудио
                if (File.Exists(destPath))
                {
                    File.Delete(destPath);
                }

                ClearMeta(participant);
                cleared++;
            }
            else
            {
                var newGid = kv.NewGlobalId.Value;
                // Worked swap: A.GlobalId=gA, B.GlobalId=gB, items A→gB and B→gA. The first loop
                // produced tmp_gA and tmp_gB. Here tmp_gB becomes gA.ogg with B's old metadata,
                // and tmp_gA becomes gB.ogg with A's.
                var tempPath = TempPath(newGid);

                if (!File.Exists(tempPath))
                {
                    // конфликт: исходный файл отсутствует
                    conflicts.Add(participant.Id);

                    if (File.Exists(destPath))
                    {
                        File.Delete(destPath);
                    }

                    ClearMeta(participant);
                    continue;
                }

                File.Move(tempPath, destPath, overwrite: true);

                moved++;

                // The key is missing when NewGlobalId belongs to neither participant, for example
                // when a tmp file was left from another run. In that case only HasAudio is set.
                if (meta.TryGetValue(newGid, out var source))
                {
                    ApplyMeta(source, participant);
                }
                else
                {
                    participant.HasAudio = true;
                }
            }
        }

        // чистим временные файлы, если что-то осталось
        foreach (var p in participants)
        {
            // Removes temp files that no item consumed, such as a recording whose owner was
            // cleared and that no one claimed. Delete failures are swallowed so the database
            // update still runs.
            var tempPath = TempPath(p.GlobalId);

            if (File.Exists(tempPath))
            {
                try
                {
                    File.Delete(tempPath);
                }
                catch
                {
                    // ignore
                }
            }
        }

        // выставляем HasAudio по фактическому наличию файлов для обеих записей
        foreach (var p in participants)
        {
            // The state on disk overrides any HasAudio value set by ApplyMeta or ClearMeta above.
            var destPath = FilePath(p.GlobalId);
            var has = File.Exists(destPath);

            if (p.HasAudio != has)
            {
                p.HasAudio = has;
            }

            // Both participants are marked as replaced after a swap, including one whose audio was
            // cleared or conflicted.
            p.IsAudioReplaced = true;
        }

        // The file moves have already happened before this save and are not undone here if the
        // save throws.
        await _db.SaveChangesAsync(ct);

        var states = participants
            .Select(p => new ParticipantHasAudioState(
                p.Id,
                p.GlobalId,
                p.HasAudio,
                p.IsAudioReplaced,
                p.Auditory?.ToString()))
            .ToList();

        return new ReassignTwoParticipantsAudioResult(
            request.ExamId,
            moved,
            cleared,
            conflicts.Distinct().ToList(),
            states);
    }

    /// <summary>
    /// Copies every snapshot field except HasAudio, which is forced to true. The cast to int?
    /// truncates toward zero, so an AnswerLength of 12.7 becomes 12.
    /// </summary>
    private static void ApplyMeta(MetaSnapshot src, Participant to)
    {
        to.HasAudio = true;
        to.AnswerStartedAt = src.AnswerStartedAt;
        to.AnswerFinishedAt = src.AnswerFinishedAt;
        to.AnswerLength = src.AnswerLength is null ? null : (int?)src.AnswerLength.Value;
        to.AnswerExportedAt = src.AnswerExportedAt;
        to.Class = src.Class;
        to.Auditory = src.Auditory;
    }

    /// <summary>
    /// Resets the audio flag and all answer metadata, leaving identity fields untouched.
    /// </summary>
    private static void ClearMeta(Participant p)
    {
        p.HasAudio = false;
        p.AnswerStartedAt = null;
        p.AnswerFinishedAt = null;
        p.AnswerLength = null;
        p.AnswerExportedAt = null;
        p.Class = null;
        p.Auditory = null;
    }

    /// <summary>
    /// Holds a participant's pre-change values so they survive while the entities are being
    /// modified.
    /// </summary>
    private sealed class MetaSnapshot
    {
        public bool HasAudio { get; set; }
        public DateTime? AnswerStartedAt { get; set; }
        public DateTime? AnswerFinishedAt { get; set; }
        public double? AnswerLength { get; set; }
        public DateTime? AnswerExportedAt { get; set; }
        public string? Class { get; set; }
        public int? Auditory { get; set; }

        public MetaSnapshot() { }
    }
}
