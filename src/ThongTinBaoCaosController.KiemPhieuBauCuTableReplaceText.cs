/*
 * Builds a Word table of per-candidate vote tallies for one congress and area, and fills
 * placeholders in a document body. KiemPhieuBauCu reads attendance figures from ThongTinDaiHois,
 * counts checked ballots per candidate from PhieuBaus, and works out each percentage against a
 * participant count chosen by congress type. ReplaceText removes each placeholder and puts its
 * replacement in a new run, upper-casing or bolding some placeholders. ReplaceTextInRun instead
 * edits text in place inside existing runs.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using brivotix.Models;

namespace brivotix.Controllers
{
    public partial class ThongTinBaoCaosController : Controller
    {
        private Table KiemPhieuBauCu(int? iddaihoi, int? idkhuvuc)
        {
            int soluongdaibieu = 0;
            int dalomat = 0;
            int vangloai = 0;
            int vangchinhthuc = 0;
            int vangmat = 0;
            int vangmatchinhthuc = 0;
            string tendaihoi = "";

            // Only the first matching record is used. With none, every count stays 0, so every
            // percentage later comes out 0.00%.
            var datahop = db.ThongTinDaiHois.FirstOrDefault(dh => dh.IdDaiHoi == iddaihoi && dh.KhuVuc == idkhuvuc);

            if (datahop != null)
            {
                soluongdaibieu = datahop.TotalDelegates ?? 0;
                dalomat = datahop.DelegatesPresent ?? 0;
                vangloai = datahop.DelegatesDisqualified ?? 0;
                vangchinhthuc = datahop.OfficialDelegatesDisqualified ?? 0;
                vangmat = datahop.DelegatesAbsent ?? 0;
                vangmatchinhthuc = datahop.OfficialDelegatesAbsent ?? 0;
                tendaihoi = datahop.CongressType ?? "";
            }

            // Example: 100 delegates, 3 disqualified, 7 absent gives 90 participants.
            int Songuoithamgiack = soluongdaibieu - vangloai - vangmat;

            // Example: 80 present, 2 official disqualified, 3 official absent gives 75
            // participants.
            int Songuoithamgiakcb = dalomat - vangchinhthuc - vangmatchinhthuc;



            // Each group is one candidate, and SoPhieu counts only that candidate's ballots with
            // IsCheck true. The name lookup is limited to the same area and congress. A missing
            // candidate yields a null name, which sorts first and is printed as an empty cell.
            var timkiem = db.PhieuBaus
            .Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc)
            .GroupBy(pb => pb.IDUngCuVien)
            .Select(g => new PhieuBauViewModel
            {
                IDUngCuVien = g.Key,
                TenUngCuVien = db.UngCuViens
            .Where(u => u.ID == g.Key && u.KhuVuc == idkhuvuc && u.IDDaiHoi == iddaihoi)
            .Select(u => u.Dem + " " + u.Ten)
            .FirstOrDefault(),
                SoPhieu = g.Count(pb => pb.IsCheck)
            })
            .OrderBy(p => p.TenUngCuVien)
            .ToList();

            // This counts distinct ballot IDs. It serves only as a gate: with no ballots, no
            // percentage is computed.
            int SoCBBC = db.PhieuBaus
            .Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc)
            .Select(pb => pb.ID)
            .Distinct()
            .Count();
            var table = new Table();

            // Pct widths are in fiftieths of a percent, so 5000 is full page width. Border sizes
            // are in eighths of a point.
            TableProperties tableProperties = new TableProperties(
                new TableWidth() { Width = "5000", Type = TableWidthUnitValues.Pct },
                new TableBorders(
                    new TopBorder() { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 4 },
                    new BottomBorder() { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 4 },
                    new LeftBorder() { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 4 },
                    new RightBorder() { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 4 },
                    new InsideHorizontalBorder() { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 4 },
                    new InsideVerticalBorder() { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 4 }
                )
            );
            table.AppendChild(tableProperties);

            var headerRow = new TableRow();
            headerRow.Append(
                new TableCell(new Paragraph(new Run(new Text("Stt")))),
                new TableCell(new Paragraph(new Run(new Text("Họ và tên")))),
                new TableCell(new Paragraph(new Run(new Text("Số phiếu bầu")))),
                new TableCell(new Paragraph(new Run(new Text("Tỷ lệ phần trăm")))),
                new TableCell(new Paragraph(new Run(new Text("Ghi chú"))))
            );
            table.Append(headerRow);

            for (int i = 0; i < timkiem.Count; i++)
            {
                var item = timkiem[i];
                var dataRow = new TableRow();
                double tyle = 0;
                // With no ballots, or no participants to divide by, the percentage stays at 0.00%.
                if (SoCBBC > 0)
                {
                    // This is an exact string match. Any other congress type, including an empty
                    // one, divides by the present-based count instead.
                    if (tendaihoi == "Đại hội đại biểu")
                    {
                        // Example: 45 votes out of 90 participants gives 50, shown as "50.00%".
                        tyle = Songuoithamgiack > 0 ? (double)item.SoPhieu / Songuoithamgiack * 100 : 0;
                    }
                    else
                    {
                        tyle = Songuoithamgiakcb > 0 ? (double)item.SoPhieu / Songuoithamgiakcb * 100 : 0;
                    }
                }
                dataRow.Append(
                    new TableCell(new Paragraph(new Run(new Text((i + 1).ToString())))),
                    new TableCell(new Paragraph(new Run(new Text(item.TenUngCuVien ?? "")))),
                    new TableCell(new Paragraph(new Run(new Text(item.SoPhieu.ToString())))),
                    new TableCell(new Paragraph(new Run(new Text(string.Format("{0:F2}%", tyle))))),
                    new TableCell(new Paragraph(new Run(new Text(""))))
                );
                table.Append(dataRow);
            }

            return table;
        }

        private void ReplaceText(Body body, string placeholder, string replacement)
        {
            // Only placeholders lying wholly inside a single Text element are found.
            var texts = body.Descendants<Text>().Where(t => t.Text.Contains(placeholder));
            foreach (var text in texts)
            {
                Run newRun = new Run();

                // Only these two placeholders are upper-cased.
                var upperCaseText = placeholder == "$HuyenUy" || placeholder == "$DaiHoi" ? replacement.ToUpper() : replacement;

                newRun.Append(new Text(upperCaseText)
                {
                    Space = SpaceProcessingModeValues.Preserve
                });
                // The new run gets only Bold. It does not copy the original run's formatting.
                if (placeholder == "$HuyenUy" || placeholder == "$DaiHoi" || placeholder == "$thuky" || placeholder == "$truongbankiemphieu")
                {
                    newRun.RunProperties = new RunProperties(
                    new Bold());
                }

                // The placeholder is removed from the existing text, and the replacement goes into
                // a new run placed after the placeholder's run. This lets bold apply only to the
                // replacement.
                text.Text = text.Text.Replace(placeholder, "");
                // The new run follows the whole parent run. If other text comes after the
                // placeholder in that run, the replacement appears after it, not at the
                // placeholder's old spot.
                text.Parent.InsertAfterSelf(newRun);
            }
        }
        private void ReplaceTextInRun(Body body, string searchText, string replaceText)
        {
            // Unlike ReplaceText, this keeps each run's formatting, because the text changes in
            // place.
            var runs = body.Descendants<Run>();
            foreach (var run in runs)
            {
                // Only the first Text child of each run is checked. Text split across runs or
                // elements is not matched.
                var text = run.GetFirstChild<Text>();
                if (text != null && text.Text.Contains(searchText))
                {
                    text.Text = text.Text.Replace(searchText, replaceText);
                }
            }
        }
    }
}
