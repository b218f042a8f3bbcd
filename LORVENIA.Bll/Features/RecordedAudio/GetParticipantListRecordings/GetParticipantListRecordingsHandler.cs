/*
 * Builds an exam's recording overview for a chosen set of participants, made of per-device
 * recording totals and each participant's audio slices. It runs read-only queries for
 * participants, their streaming slices, the recordings those slices point to and those recordings'
 * devices, with each step narrowed by the ids found in the step before. The in-memory results are
 * then grouped into device statistics and per-participant slice lists. If there are no slices, the
 * handler returns early and skips the recording and device queries.
 */
using LORVENIA.Common.Dal;
using LORVENIA.Common.Dal.Extensions;
using LORVENIA.Dal;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LORVENIA.Bll.Features.RecordedAudio.GetParticipantListRecordings;

public sealed class GetParticipantListRecordingsHandler(Is9DbContext db)
    : IRequestHandler<GetParticipantListRecordingsQuery, ParticipantListRecordingsResult>
{
    public async Task<ParticipantListRecordingsResult> Handle(
        GetParticipantListRecordingsQuery request, CancellationToken ct)
    {
        // Пустой или null список — сразу возвращаем пустой результат
        if (request.ParticipantIds is not { Count: > 0 })
            return new ParticipantListRecordingsResult();

        // Participants are loaded by exam and requested id, so requested ids that do not exist in
        // this exam are dropped from the result rather than returned empty.
        var participants = await db.Participants
            .AsNoTracking()
            .Where(p => p.ExamId == request.ExamId && request.ParticipantIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Class, p.FirstName, p.LastName, p.MiddleName })
            .ToListAsync(ct);

        // The device id is projected from the slice's recording here so that each slice DTO can
        // carry it without a later join.
        var rawSlices = await db.ParticipantStreamingSlices
            .AsNoTracking()
            .Where(s => s.ExamId == request.ExamId
                     && request.ParticipantIds.Contains(s.ParticipantId))
            .Select(s => new
            {
                s.Id,
                s.ParticipantId,
                s.StreamingRecordingId,
                s.StartOffsetMs,
                s.EndOffsetMs,
                s.IsRecovered,
                // DeviceInfoId достаём здесь через nav-свойство StreamingRecording
                DeviceInfoId = s.StreamingRecording.DeviceInfoId,
            })
            .ToListAsync(ct);

        // Found participants are still listed, each with an empty slice list, and the device list
        // is empty.
        if (rawSlices.Count == 0)
            return new ParticipantListRecordingsResult
            {
                Devices = [],
                Participants = participants.Select(p => new ParticipantRecordingsDto
                {
                    ParticipantId = p.Id,
                    Class = p.Class,
                    Fio = p.LastName.BuildFio(p.FirstName, p.MiddleName),
                    Slices = [],
                }).ToList(),
            };

        // distinct StreamingRecordingId
        var streamingRecordingIds = rawSlices.Select(s => s.StreamingRecordingId).Distinct().ToList();

        // StreamingRecordings для этих записей — один запрос
        var recordings = await db.StreamingRecordings
            .AsNoTracking()
            .Where(r => r.ExamId == request.ExamId
                     && streamingRecordingIds.Contains(r.Id))
            .Select(r => new { r.Id, r.DeviceInfoId, r.RecordingEndOffset })
            .ToListAsync(ct);

        // Devices come from recordings, not slices, so a device is listed only if at least one of
        // its recordings matches this exam.
        var deviceIds = recordings.Select(r => r.DeviceInfoId).Distinct().ToList();

        var deviceInfos = await db.DeviceInfos
            .AsNoTracking()
            .Where(d => deviceIds.Contains(d.Id))
            .Select(d => new { d.Id, d.DeviceSystemName, d.DeviceDisplayName })
            .ToListAsync(ct);

        // TotalDurationMs is the largest end offset among the device's recordings, with null
        // treated as 0. For example, offsets 5000, null and 8000 give 8000 with Count 3.
        var recordingsByDevice = recordings
            .GroupBy(r => r.DeviceInfoId)
            .ToDictionary(
                g => g.Key,
                g => new
                {
                    TotalDurationMs = g.Max(x => x.RecordingEndOffset ?? 0L),
                    Count = g.Count(),
                });

        // Devices are sorted by display name, or by system name where the display name is null.
        var devices = deviceInfos.Select(d =>
        {
            // A device with no grouped recordings keeps null stats, which are reported as zero
            // duration and zero count.
            recordingsByDevice.TryGetValue(d.Id, out var stats);
            return new DeviceRecordingDto
            {
                DeviceInfoId = d.Id,
                DeviceSystemName = d.DeviceSystemName,
                DeviceDisplayName = d.DeviceDisplayName,
                TotalDurationMs = stats?.TotalDurationMs ?? 0L,
                StreamingRecordingsCount = stats?.Count ?? 0,
            };
        })
        .OrderBy(d => d.DeviceDisplayName ?? d.DeviceSystemName)
        .ToList();

        // группируем по ParticipantId
        var slicesByParticipant = rawSlices
            .GroupBy(s => s.ParticipantId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Each participant's slices are ordered by start offset, so the earliest audio comes
        // first.
        var result = participants.Select(p =>
        {
            // A participant who has no slices gets an empty list through the null fallback below.
            slicesByParticipant.TryGetValue(p.Id, out var rawList);
            return new ParticipantRecordingsDto
            {
                ParticipantId = p.Id,
                Class = p.Class,
                Fio = p.LastName.BuildFio(p.FirstName, p.MiddleName),
                Slices = (rawList ?? [])
                    .Select(s => new ParticipantSliceDto
                    {
                        ParticipantStreamingSliceId = s.Id,
                        StreamingRecordingId = s.StreamingRecordingId,
                        DeviceInfoId = s.DeviceInfoId,
                        StartOffsetMs = s.StartOffsetMs,
                        EndOffsetMs = s.EndOffsetMs,
                        IsRecovered = s.IsRecovered,
                    })
                    .OrderBy(x => x.StartOffsetMs)
                    .ToList(),
            };
        }).ToList();

        return new ParticipantListRecordingsResult { Devices = devices, Participants = result };
    }
}
