/*
 * Immutable record holding one exam's identifier, date, status, and participant and work counts.
 */
using System;

namespace LORVENIA.Bll.Features.Exam.GetById;

public sealed record ExamByIdDto
(
  Guid Id,
  int Ppe,
  DateTime ExamDate,
  int ParticipantsCount, int WorksCount, int NotDistributedWorksCount,
  int Status
);
