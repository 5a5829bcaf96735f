/*
 * Builds a Word table of checked-ballot counts and vote shares per candidate for one congress and
 * region, reading through the controller's entity context. The method reads the congress's
 * delegate figures, derives a valid-delegate divisor from them, groups checked ballots by
 * candidate, and writes one header row plus one numbered row per candidate. The context belongs to
 * the controller instance and is released in its Dispose override.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using brivotix.Models;
using PagedList;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DW = DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using Newtonsoft.Json;

namespace brivotix.Controllers
{
    public partial class ThongTinBaoCaosController : Controller
    {
        /// <summary>
        /// Shared by every query in this controller; it stays open for the controller's lifetime
        /// until Dispose(true) releases it.
        /// </summary>
        private brivotixEntities db = new brivotixEntities();
        /// <summary>
        /// Returns a table that is not yet attached to any document; the caller must append it to a
        /// body. With no matching ballots, the table has only its header row.
        /// </summary>
        private DW.Table DanhSachUCVTrungCu(int? iddaihoi, int? idkhuvuc)
        {
            int totalDelegates = 0,
                delegatesPresent = 0,
                delegatesDisqualified = 0,
                officialdelDisqualified = 0,
                delegatesAbsent = 0,
                officialdelAbsent = 0;
            string congresstype = "";
            // If no congress record matches, every count stays 0 and the type stays empty, so
            // every share falls to 0.
            ThongTinDaiHoi thongTinDaiHoi = db.ThongTinDaiHois.FirstOrDefault(dh => dh.IdDaiHoi == iddaihoi && dh.KhuVuc == idkhuvuc);
            if (thongTinDaiHoi != null)
            {
                totalDelegates = thongTinDaiHoi.TotalDelegates ?? 0;
                delegatesPresent = thongTinDaiHoi.DelegatesPresent ?? 0;
                delegatesDisqualified = thongTinDaiHoi.DelegatesDisqualified ?? 0;
                officialdelDisqualified = thongTinDaiHoi.OfficialDelegatesDisqualified ?? 0;
                delegatesAbsent = thongTinDaiHoi.DelegatesAbsent ?? 0;
                officialdelAbsent = thongTinDaiHoi.OfficialDelegatesAbsent ?? 0;
                congresstype = thongTinDaiHoi.CongressType ?? "";
            }

            // Example: 100 delegates, 2 disqualified and 8 absent give 90 valid delegates; a
            // candidate with 45 votes then shows 50.00%. A zero or negative result also yields 0.
            int validdels = totalDelegates - delegatesDisqualified - delegatesAbsent;
            int validoffical = delegatesPresent - officialdelDisqualified - officialdelAbsent;

            // Only checked ballots are grouped, so candidates with no checked ballot get no row.
            var phieuBauGrouped = db.PhieuBaus.Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc && pb.IsCheck).GroupBy(pb => pb.IDUngCuVien);

            // The name is a per-group subquery run in the database by ToList. With no matching
            // candidate record it comes back null, and that null is sorted along with the real
            // names.
            var results = phieuBauGrouped.Select(g => new PhieuBauViewModel
            {
                IDUngCuVien = g.Key,
                TenUngCuVien = db.UngCuViens.Where(u => u.ID == g.Key && u.KhuVuc == idkhuvuc && u.IDDaiHoi == iddaihoi)
                                           .Select(u => u.Dem + " " + u.Ten)
                                           .FirstOrDefault(),
                SoPhieu = g.Count(pb => pb.IsCheck)
            }).OrderBy(pb => pb.TenUngCuVien).ToList();
            // This is used only as a zero test before the shares are computed, not as their
            // divisor.
            var totalCount = db.PhieuBaus.Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc && pb.IsCheck).Select(pb => pb.ID).Distinct().Count();
            // Tạo một bảng Word mới
            DW.Table table = new DW.Table();

            // Tạo các thuộc tính cho bảng
            DW.TableProperties tableProperties1 = new DW.TableProperties(
            new DW.TableWidth() { Width = "5000", Type = DW.TableWidthUnitValues.Pct }
);
            // Border Size is in eighths of a point, so 4 draws half-point single lines around and
            // inside every cell.
            DW.TableBorders tableBorders1 = new DW.TableBorders(
        new DW.TopBorder { Val = new EnumValue<DW.BorderValues>(DW.BorderValues.Single), Size = 4 },
        new DW.BottomBorder { Val = new EnumValue<DW.BorderValues>(DW.BorderValues.Single), Size = 4 },
        new DW.LeftBorder { Val = new EnumValue<DW.BorderValues>(DW.BorderValues.Single), Size = 4 },
        new DW.RightBorder { Val = new EnumValue<DW.BorderValues>(DW.BorderValues.Single), Size = 4 },
        new DW.InsideHorizontalBorder { Val = new EnumValue<DW.BorderValues>(DW.BorderValues.Single), Size = 4 },
        new DW.InsideVerticalBorder { Val = new EnumValue<DW.BorderValues>(DW.BorderValues.Single), Size = 4 });
            tableProperties1.Append(tableBorders1);

            // Thêm các thuộc tính vào bảng
            table.AppendChild(tableProperties1);

            // Tạo hàng tiêu đề (header row)
            DW.TableRow headerRow = new DW.TableRow();

            // Thêm các ô tiêu đề vào hàng
            headerRow.Append(
                new DW.TableCell(new DW.Paragraph(new DW.Run(new DW.Text("Stt")))),
                new DW.TableCell(new DW.Paragraph(new DW.Run(new DW.Text("Họ và tên")))),
                new DW.TableCell(new DW.Paragraph(new DW.Run(new DW.Text("Số phiếu bầu")))),
                new DW.TableCell(new DW.Paragraph(new DW.Run(new DW.Text("Tỷ lệ phiếu bầu")))),
                new DW.TableCell(new DW.Paragraph(new DW.Run(new DW.Text("Ghi chú"))))
            );

            // Thêm hàng tiêu đề vào bảng
            table.Append(headerRow);
            for (int i = 0; i < results.Count; i++)
            {
                var ungCuVien = results[i];
                double tyle = 0;
                // Any checked ballot makes totalCount positive; with none, or with no valid
                // delegates to divide by, every share stays 0 and prints as 0.00%.
                if (totalCount > 0)
                {
                    // Only an exact match on this type string divides by the full-delegate count;
                    // any other value, including empty, uses the present-delegate count.
                    if (congresstype == "Đại hội đại biểu")
                    {
                        tyle = validdels > 0 ? (ungCuVien.SoPhieu / (double)validdels) * 100 : 0;
                    }
                    else
                    {
                        tyle = validoffical > 0 ? (ungCuVien.SoPhieu / (double)validoffical) * 100 : 0;
                    }


                }
                // Every row has the same five cells as the header, in the same order; the last is
                // always blank.
                var row = new DW.TableRow();
                row.Append(
                  new DW.TableCell(new DW.Paragraph(new DW.Run(new DW.Text((i + 1).ToString())))),
                  new DW.TableCell(new DW.Paragraph(new DW.Run(new DW.Text(ungCuVien.TenUngCuVien ?? "")))),
                  new DW.TableCell(new DW.Paragraph(new DW.Run(new DW.Text(ungCuVien.SoPhieu.ToString())))),
                  new DW.TableCell(new DW.Paragraph(new DW.Run(new DW.Text($"{tyle:F2}%")))),
                  new DW.TableCell(new DW.Paragraph(new DW.Run(new DW.Text(""))))
              );

                table.Append(row);
            }
            return table;
        }
        /// <summary>
        /// Disposes the shared context only on explicit disposal, not during finalization.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                db.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
