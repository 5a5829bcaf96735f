/*
 * Builds a Word table of the candidates who appear in the PhieuBaus records for one iddaihoi and
 * idkhuvuc. The query groups those records by IDUngCuVien and takes each candidate's display name
 * from UngCuViens as Dem plus Ten. The results are loaded once into memory, then written as a
 * header row followed by one numbered row per candidate.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Data.Entity;
using brivotix.Models;
using PagedList;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace brivotix.Controllers
{
    public partial class ThongTinBaoCaosController : Controller
    {
        //Xem Danh sách phiếu cử
        private Table UngCuVien(int? iddaihoi, int? idkhuvuc)
        {
            // Filters on both ids, then gives one group per distinct IDUngCuVien. No ordering is
            // applied, so the row order is whatever the database returns.
            var lists = db.PhieuBaus.Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc).GroupBy(pb => pb.IDUngCuVien).Select(g => new PhieuBauViewModel()
            {
                IDUngCuVien = g.Key,
                TenUngCuVien = db.UngCuViens.Where(u => u.ID == g.Key && u.KhuVuc == idkhuvuc && u.IDDaiHoi == iddaihoi).Select(u => u.Dem + " " + u.Ten).FirstOrDefault(),
                SoPhieu = g.Count(pb => pb.IsCheck)
            });

            // Runs the query once, so the loop below can use Count and index into the results.
            var list = lists.ToList();
            Table table = new Table();
            // Pct widths are in fiftieths of a percent, so 5000 makes the table full page width.
            TableProperties tp = new TableProperties(new TableWidth() { Width = "5000", Type = TableWidthUnitValues.Pct });
            // Border Size is in eighths of a point, so 4 draws half-point lines on the outer edges
            // and on every inner gridline.
            TableBorders tbs = new TableBorders(
                new TopBorder() { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 4 },
                new BottomBorder() { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 4 },
                new LeftBorder() { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 4 },
                new RightBorder() { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 4 },
                new InsideHorizontalBorder() { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 4 },
                new InsideVerticalBorder() { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 4 }
            );
            tp.Append(tbs);
            // WordprocessingML expects the table properties to be the first child of the table, so
            // they are added before any rows.
            table.AppendChild<TableProperties>(tp);
            TableRow tr1 = new TableRow(
                new TableCell(new Paragraph(new Run(new Text("Stt")))),
                new TableCell(new Paragraph(new Run(new Text("Họ và tên ứng cử viên"))))
                );
            table.Append(tr1);
            // The serial number is i + 1, so three candidates are numbered 1, 2 and 3.
            for (int i = 0; i < list.Count; i++)
            {
                var item = list[i];
                TableRow tr = new TableRow(
                new TableCell(new Paragraph(new Run(new Text((i + 1).ToString())))),
                new TableCell(new Paragraph(new Run(new Text(item.TenUngCuVien))))
                );
                table.Append(tr);
            }
            return table;
        }
    }
}
