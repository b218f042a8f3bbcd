/*
 * Parses exam XML text into an exam object with its participants. The exam header is read from
 * Block elements on the first Page, looked up by their BlockName attribute. Participants are then
 * collected from every Page. On each page, a participant's blocks share a number suffix, which is
 * taken from the block whose name starts with DbCodePrefix. A malformed header becomes a
 * validation error, while participants that lack a database code or local id are skipped.
 */
using LORVENIA.Common.Dal.Entities;
using LORVENIA.Common.Dto;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.Exceptions;
using System.Globalization;
using System.Xml.Linq;

namespace LORVENIA.Common.Services.Xml;

public static class XmlParsingService
{
    private const string ParticipantAttributeName = "BlockName";
    private const string ElementName = "Block";
    private const string DbCodePrefix = "Код_в_базе";

    public static ExamBase ParseExam(string xmlContent)
    {
        var doc = XDocument.Parse(xmlContent);
        // Only the first Page supplies the header, but all pages are scanned for participants.
        var firstPage = doc.Root?.Elements("Page").FirstOrDefault() ?? throw ErrorRegistry.Common.System.ValidationError.Throw<ValidationException>("В XML нет элементов Page.");
        var exam = GetExam(firstPage);
        foreach (var participant in GetParticipantsPerPage(doc.Root!.Elements("Page")))
        {
            exam.Participants.Add(participant);
        }
        return exam;
    }

    private static IEnumerable<ParticipantBase> GetParticipantsPerPage(IEnumerable<XElement> pages)
    {
        foreach (var page in pages)
        {
            var blocks = page.Elements(ElementName).ToList();

            // For example, a BlockName of DbCodePrefix followed by '12' yields number '12'.
            // Repeats of the same number on one page collapse to one.
            var numbers = blocks.Select(b => b.Attribute(ParticipantAttributeName)?.Value).Where(v => !string.IsNullOrEmpty(v) && v.StartsWith(DbCodePrefix, StringComparison.Ordinal)).Select(v => v![DbCodePrefix.Length..]).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();

            foreach (var number in numbers)
            {
                // Blocks are matched by suffix only, so number '2' also takes blocks ending in
                // '12'. GetParticipant then looks up exact key-plus-number names, and names
                // starting with 'С_' are excluded here.
                var participant = GetParticipant(blocks.Where(e =>
                {
                    var value = e.Attribute(ParticipantAttributeName)?.Value;
                    if (string.IsNullOrEmpty(value)) return false;
                    if (value.StartsWith("С_", StringComparison.Ordinal)) return false;
                    return value.EndsWith(number, StringComparison.Ordinal);
                }).ToList(), number);

                if (participant is not null)
                    yield return participant;
            }
        }
    }

    private static ParticipantBase? GetParticipant(List<XElement> blocks, string number)
    {
        // Matches the key joined with the number exactly, so 'Имя' with '12' looks for 'Имя12'.
        // The first match wins, and the result is null when there is no match.
        string? FindBlockValue(string key) => blocks.FirstOrDefault(e => e.Attribute(ParticipantAttributeName)?.Value == key + number)?.Value;

        var dbCode = FindBlockValue(DbCodePrefix);
        var localId = FindBlockValue("Локальный_ID");
        // Without both identifiers the participant is dropped instead of failing the whole parse.
        // The database code must also parse as a Guid for Guid.Parse below.
        if (string.IsNullOrWhiteSpace(dbCode) || string.IsNullOrWhiteSpace(localId)) return null;

        var first = FindBlockValue("Имя") ?? "";
        var last = FindBlockValue("Фамилия") ?? "";
        var middle = FindBlockValue("Отчество") ?? "";
        var @class = FindBlockValue("Класс") ?? "";

        // A missing or unparsable room becomes null, while an unparsable KIM number becomes 0.
        int? auditory = int.TryParse(FindBlockValue("Аудитория"), out var a) ? a : null;
        long kim = long.TryParse(FindBlockValue("Номер_КИМ_"), out var k) ? k : 0;

        // Id is new on every parse, while GlobalId comes from the database code. Each flag is true
        // only for the exact value '22' or '1'.
        return new ParticipantBase
        {
            Id = Guid.NewGuid(),
            GlobalId = Guid.Parse(dbCode),

            FirstName = first,
            LastName = last,
            MiddleName = middle,

            Class = @class,
            Auditory = auditory,
            KimNumber = kim,

            Barcode = FindBlockValue("Штрих_код") ?? "",
            RegNumber = FindBlockValue("Код_участника") ?? "",

            IsOvz = string.Equals(FindBlockValue("РезервI"), "22", StringComparison.InvariantCultureIgnoreCase),
            IsLowScore = string.Equals(FindBlockValue("5баллов"), "1", StringComparison.InvariantCultureIgnoreCase)
        };
    }

    private static ExamBaseDto GetExam(XElement page)
    {
        try
        {
            // Finds the first Block on the page whose BlockName equals the key exactly, or null
            // when there is none.
            string? Val(string key) => page.Elements(ElementName).FirstOrDefault(e => e.Attribute(ParticipantAttributeName)?.Value == key)?.Value;

            // Convert.ToInt32 returns 0 for a missing (null) value but throws on non-numeric text,
            // which the catch below turns into a validation error.
            int region = Convert.ToInt32(Val("Регион"));
            int ppe = Convert.ToInt32(Val("Код_ППЭ"));
            int msu = Convert.ToInt32(Val("Код_МСУ"));

            int subjCode = Convert.ToInt32(Val("Код_предмета"));
            string subjectName = Val("Название_предмета") ?? "";

            // Expects day-month-year with dashes and a two-digit year. The error thrown here is
            // also caught and rewrapped below.
            if (!DateTime.TryParseExact(Val("Дата") ?? "", "dd-MM-yy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var examDate)) throw ErrorRegistry.Common.System.ValidationError.Throw<ValidationException>("Некорректный формат даты в XML.");

            var schoolName = Val("Наименование_ОО") ?? string.Empty;

            return new ExamBaseDto
            {
                Id = Guid.NewGuid(),
                Region = region,
                Ppe = ppe,
                Msu = msu,
                SubjectCode = subjCode,
                SubjectName = subjectName,
                ExamDate = examDate,
                SchoolName = schoolName
            };
        }
        catch (Exception ex)
        {
            // Every failure, including the date error above, is reported with one header message
            // and keeps the original as the inner exception.
            throw ErrorRegistry.Common.System.ValidationError.Throw<ValidationException>("Неверный формат XML (шапка).", ex);
        }
    }
}
