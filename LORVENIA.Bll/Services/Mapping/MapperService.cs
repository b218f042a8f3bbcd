/*
 * Converts a parsed expertise package into database entities: the package, its expert, its exam,
 * and the exam's participants and variants. Each participant receives one blank mark per supplied
 * criterion, so marks exist before any score is entered. The same criteria objects are shared by
 * reference across every participant's marks.
 */
using LORVENIA.Common.XmlModels.Expertise;
using LORVENIA.Dal.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVENIA.Bll.Services.Mapping;

public static class MapperService
{
    public static ExpertisePackage MapToDbModel(ExpertisePackageXml xml, List<Criteria> criterias)
    {
        var examXml = xml.Exam;
        // The package keeps the XML Id, while the expert's and exam's XML Ids go to ExternalId,
        // and the XML LastIssuedDateTime becomes LastSaveDateTime.
        var package = new ExpertisePackage
        {
            Id = xml.Id,
            IssueDate = xml.IssueDate,
            LastSaveDateTime = xml.LastIssuedDateTime,
            Expert = new Expert
            {
                ExternalId = xml.Expert.Id,
                FirstName = xml.Expert.FirstName,
                MiddleName = xml.Expert.MiddleName,
                LastName = xml.Expert.LastName
            }
        };

        package.Exam = new Exam
        {
            ExternalId = examXml.Id,
            Region = examXml.Region,
            Ppe = examXml.Ppe,
            Msu = examXml.Msu,
            SubjectCode = examXml.SubjectCode,
            SubjectName = examXml.SubjectName,
            ExamDate = examXml.ExamDate,
            ExpertisePackageId = xml.Id,
            Participants = [.. examXml.Participants
                .Select(p =>
                {
                    // The id is generated before the participant is built so that each mark can
                    // set ParticipantId to it; an empty criteria list leaves Marks empty.
                    Guid id = Guid.NewGuid();
                    return new Participant
                    {
                        Id = id,
                        GlobalId = p.GlobalId,
                        FirstName = p.FirstName,
                        LastName = p.LastName,
                        MiddleName = p.MiddleName,
                        Class = p.Class,
                        Auditory = p.Auditory,
                        IsOvz = p.IsOvz,
                        RegNumber = p.RegNumber,
                        WorkMissed = p.WorkMissed,
                        Marks = [.. criterias.Select(criteria => new ParticipantMark
                        {
                            Id = Guid.NewGuid(),
                            CriteriaId = criteria.Id,
                            Criteria = criteria,
                            ParticipantId = id,
                            Value = null
                        })]
                    };
                })],
            Variants = [.. examXml.Variants.Select(v => new ExamVariant { Value = v })]
        };

        // Nothing here saves the built graph, so the caller must persist it.
        return package;
    }
}
