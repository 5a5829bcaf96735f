/*
 * Builds a Word table that lists ballots and the candidate-by-candidate choices on each, for one
 * congress and one region. The method reads the matching ballot rows, with candidate names, from
 * db. It writes a fixed four-column heading row. It then walks the rows in order, adding a
 * labelled separator row each time the ballot ID changes, followed by one vote row per candidate.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using brivotix.Models;
using PagedList;
using System.Web.Configuration;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using Color = DocumentFormat.OpenXml.Wordprocessing.Color;

namespace brivotix.Controllers
{
    public partial class ThongTinBaoCaosController : Controller
    {
        /// <summary>
        /// Returns a table that belongs to no document yet, so the caller has to append it into a
        /// document body for it to appear.
        /// </summary>
        private DocumentFormat.OpenXml.Wordprocessing.Table Chitiet(int? iddaihoi, int? idkhuvuc)
        {
            // Returns one row per ballot-candidate pair, in ballot order so each ballot's rows are
            // adjacent, and all of them are loaded into memory before any rows are built. With no
            // matches, the table holds only the column headings.
            var model = db.PhieuBaus
                .Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc)
                .OrderBy(pb => pb.ID).ThenBy(pb => pb.IDUngCuVien)
                .Select(pb => new PhieuBauViewModel
                {
                    ID = pb.ID,
                    IDUngCuVien = pb.IDUngCuVien,
                    IsChecked = pb.IsCheck,
                    TenUngCuVien = db.UngCuViens.Where(u => u.ID == pb.IDUngCuVien && u.KhuVuc == idkhuvuc && u.IDDaiHoi == iddaihoi).Select(u => u.Dem + " " + u.Ten).FirstOrDefault()
                })
                .ToList();
            DocumentFormat.OpenXml.Wordprocessing.Table table1 = new DocumentFormat.OpenXml.Wordprocessing.Table();
            // Width 5000 with type Pct is measured in fiftieths of a percent, so the table spans
            // 100% of the available text width.
            DocumentFormat.OpenXml.Wordprocessing.TableProperties tableProperties1 = new DocumentFormat.OpenXml.Wordprocessing.TableProperties(new DocumentFormat.OpenXml.Wordprocessing.TableWidth() { Width = "5000", Type = DocumentFormat.OpenXml.Wordprocessing.TableWidthUnitValues.Pct });
            // Border Size is measured in eighths of a point, so 4 gives half-point single lines
            // around the table and between every row and column.
            DocumentFormat.OpenXml.Wordprocessing.TableBorders tableBorders1 = new DocumentFormat.OpenXml.Wordprocessing.TableBorders(new DocumentFormat.OpenXml.Wordprocessing.TopBorder() { Val = new DocumentFormat.OpenXml.EnumValue<DocumentFormat.OpenXml.Wordprocessing.BorderValues>(DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single), Size = 4 },
                    new DocumentFormat.OpenXml.Wordprocessing.BottomBorder() { Val = new DocumentFormat.OpenXml.EnumValue<DocumentFormat.OpenXml.Wordprocessing.BorderValues>(DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single), Size = 4 },
                    new DocumentFormat.OpenXml.Wordprocessing.LeftBorder() { Val = new DocumentFormat.OpenXml.EnumValue<DocumentFormat.OpenXml.Wordprocessing.BorderValues>(DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single), Size = 4 },
                    new DocumentFormat.OpenXml.Wordprocessing.RightBorder() { Val = new DocumentFormat.OpenXml.EnumValue<DocumentFormat.OpenXml.Wordprocessing.BorderValues>(DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single), Size = 4 },
                    new DocumentFormat.OpenXml.Wordprocessing.InsideHorizontalBorder() { Val = new DocumentFormat.OpenXml.EnumValue<DocumentFormat.OpenXml.Wordprocessing.BorderValues>(DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single), Size = 4 },
                    new DocumentFormat.OpenXml.Wordprocessing.InsideVerticalBorder() { Val = new DocumentFormat.OpenXml.EnumValue<DocumentFormat.OpenXml.Wordprocessing.BorderValues>(DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single), Size = 4 });

            tableProperties1.Append(tableBorders1);

            // The properties are added before any row because the Open XML schema places the table
            // properties ahead of the rows.
            table1.AppendChild<TableProperties>(tableProperties1);

            // Create header row
            DocumentFormat.OpenXml.Wordprocessing.TableRow headerRow = new DocumentFormat.OpenXml.Wordprocessing.TableRow();
            // This column order has to match the four cells appended for each vote row below:
            // ballot ID, name, agree, disagree.
            headerRow.Append(
            new DocumentFormat.OpenXml.Wordprocessing.TableCell(new Paragraph(new Run(new Text("ID phiếu bầu")))),
            new DocumentFormat.OpenXml.Wordprocessing.TableCell(new Paragraph(new Run(new Text("Họ và tên")))),
            new DocumentFormat.OpenXml.Wordprocessing.TableCell(new Paragraph(new Run(new Text("Đồng ý (x)")))),
             new DocumentFormat.OpenXml.Wordprocessing.TableCell(new Paragraph(new Run(new Text("Không đồng ý (x)"))))
            );
            table1.Append(headerRow);

            // Populate the table with data
            int previousId = 0;
            // Because the query sorts by ballot ID, a change of ID marks the start of a new
            // ballot's group. For example, IDs 5, 5, 7 give a separator for 5, two vote rows, a
            // separator for 7 and one vote row.
            foreach (var item in model)
            {
                // previousId starts at 0, so the first row gets a separator unless its own ID is
                // 0.
                if (item.ID != previousId)
                {
                    // The separator row carries only the ballot label in its first cell. It still
                    // has four cells so that its columns line up with the heading.
                    DocumentFormat.OpenXml.Wordprocessing.TableRow nullRow = new DocumentFormat.OpenXml.Wordprocessing.TableRow();
                    nullRow.Append(
                    new DocumentFormat.OpenXml.Wordprocessing.TableCell(new Paragraph(new Run(new Text(String.Format("Phiếu {0}", item.ID))))),
                    new DocumentFormat.OpenXml.Wordprocessing.TableCell(new Paragraph(new Run(new Text("")))),
                    new DocumentFormat.OpenXml.Wordprocessing.TableCell(new Paragraph(new Run(new Text("")))), new DocumentFormat.OpenXml.Wordprocessing.TableCell(new Paragraph(new Run(new Text("")))));

                    table1.Append(nullRow);
                }
                DocumentFormat.OpenXml.Wordprocessing.TableRow tableRow = new DocumentFormat.OpenXml.Wordprocessing.TableRow();
                // The agree and disagree cells never both hold X. Any IsChecked value other than
                // false marks agree, and false marks disagree. A candidate with no matching
                // UngCuVien record gives a null name, which is written as an empty cell instead of
                // being passed to Text.
                tableRow.Append(
                new DocumentFormat.OpenXml.Wordprocessing.TableCell(new Paragraph(new Run(new Text(item.ID.ToString())))
                {
                    ParagraphProperties = new ParagraphProperties(
                        new Justification { Val = JustificationValues.Center })
                }),
                new DocumentFormat.OpenXml.Wordprocessing.TableCell(new Paragraph(new Run(new Text(item.TenUngCuVien ?? "")))),
                new DocumentFormat.OpenXml.Wordprocessing.TableCell(new Paragraph(new Run(new Text(item.IsChecked == false ? "" : "X")))
                {
                    ParagraphProperties = new ParagraphProperties(
                        new Justification { Val = JustificationValues.Center })
                }),
                new DocumentFormat.OpenXml.Wordprocessing.TableCell(new Paragraph(new Run(new Text(item.IsChecked == false ? "X" : "")))
                {
                    ParagraphProperties = new ParagraphProperties(
                        new Justification { Val = JustificationValues.Center })
                })
                );

                table1.Append(tableRow);

                // This is updated after every row, so only the first row of each ballot triggers a
                // separator.
                previousId = item.ID;
            }
            // With an empty query result, the returned table holds only the properties and the
            // heading row.
            return table1;
        }
    }
}
