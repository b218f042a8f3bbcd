/*
 * Builds a PDF that lists an exam's participants by auditory and returns its bytes. The MediatR
 * handler loads the exam's participants that have an auditory and groups them in ascending
 * auditory order. It sorts each group's full names case-insensitively under Russian culture rules.
 * QuestPDF then lays out one A4 page section per auditory, each holding a numbered two-column
 * table of names, and renders it to a byte array.
 */
using LORVENIA.Bll.Features.Exam.GetAuditoryListPdf.Models;
using LORVENIA.Dal;
using MediatR;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Globalization;
namespace LORVENIA.Bll.Features.Exam.GetAuditoryListPdf;

public sealed class GetAuditoryListPdfHandler : IRequestHandler<GetAuditoryListPdfQuery, byte[]>
{
    private readonly Is9DbContext _db;
    public GetAuditoryListPdfHandler(Is9DbContext _db) => this._db = _db;

    public async Task<byte[]> Handle(GetAuditoryListPdfQuery request, CancellationToken ct)
    {
        // Runs in the database as a read-only projection. Participants without an auditory are
        // dropped here, and null name parts become empty strings so the concatenation below never
        // prints null.
        var participants = await _db.Participants
            .AsNoTracking()
            .Where(p => p.ExamId == request.ExamId && p.Auditory != null)
            .Select(p => new
            {
                Auditory = p.Auditory,
                LastName = p.LastName ?? "",
                FirstName = p.FirstName ?? "",
                Middle = p.MiddleName ?? ""
            })
            .ToListAsync(ct);

        // The Auditory != null filter in the query keeps .Value from throwing. Groups come out in
        // ascending auditory order.
        var byAuditory = participants
            .GroupBy(p => p.Auditory!.Value)
            .OrderBy(g => g.Key)
            .Select(g => new
            {
                Auditory = g.Key,
                Items = g
                    .Select(x => $"{x.LastName} {x.FirstName} {x.Middle}".Trim())
                    .OrderBy(fio => fio, StringComparer.Create(new System.Globalization.CultureInfo("ru-RU"), ignoreCase: true))
                    .ToList()
            })
            .ToList();

        var titleStyle = TextStyle.Default
            .FontSize(22)
            .FontFamily("Arial")
            .Bold()
            .Underline()
            .FontColor(Colors.Black);
        var cellStyle = TextStyle.Default.FontSize(12).FontFamily("Arial");
        var pdfBytes = Document.Create(container =>
        {
            foreach (var group in byAuditory)
            {
                // Each auditory starts its own page section, so two lists never share a page.
                container.Page(page =>
                {
                    page.Margin(32);
                    page.Size(PageSizes.A4);
                    page.DefaultTextStyle(cellStyle);
                    page.Header()
                        .PaddingBottom(10)
                        .AlignCenter()
                        .Text($"Аудитория {group.Auditory:0000}").Style(titleStyle);
                    page.Content().Element(x =>
                    {
                            x.Table(table =>
                      {
                                table.ColumnsDefinition(cols =>
                          {
                                        // A fixed 40-point column holds the row number, and the
                                        // name column takes the remaining width.
                                        cols.ConstantColumn(40);
                                        cols.RelativeColumn();
                                    });

                                table.Header(header =>
                          {
                                        header.Cell().Element(HeaderCell).Text("№").Style(cellStyle.Bold());
                                        header.Cell().Element(HeaderCell).Text("Участник").Style(cellStyle.Bold());
                                    });

                                for (int i = 0; i < group.Items.Count; i++)
                                {
                                    // Row numbering starts at 1 and restarts for every auditory.
                                    var idx = i + 1;
                                    var fio = group.Items[i];

                                    table.Cell().Element(BodyCell).Text(idx.ToString());
                                    table.Cell().Element(BodyCell).Text(fio);
                                }

                                static IContainer HeaderCell(IContainer c) =>
                            c.Border(1).Background(Colors.Grey.Lighten3).PaddingVertical(4).PaddingHorizontal(6);

                                static IContainer BodyCell(IContainer c) =>
                            c.Border(1).PaddingVertical(4).PaddingHorizontal(6);
                            });
                      });
                    page.Footer().AlignCenter().Text(txt =>
                    {
                    });
                });
            }
        }).GeneratePdf();
        return pdfBytes;
    }
}
