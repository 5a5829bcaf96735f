/*
 * Builds a Word ballot-classification report from a template and serves it as a PDF.
 * PhanloaiphieuView copies the template to a temp file, fills placeholders from the congress
 * report record and swaps the table marker for a generated table. Word automation then converts
 * the file to a GUID-named PDF in the temp folder, and the .docx copy is deleted. ViewPLP streams
 * such a PDF back by its GUID. UyVien builds a numbered two-column table of committee members for
 * one congress and area.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.Mvc;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using brivotix;
using brivotix.Models;

namespace brivotix.Controllers
{
    public partial class ThongTinBaoCaosController : Controller
    {
        public ActionResult PhanloaiphieuView(ThongTinBaoCao thongTinBaoCao, ThongTinDaiHoi thongTinDaiHoi, int? iddaihoi, int? idkhuvuc)
        {
            // Both ids are required because every lookup below filters on the congress id and the
            // area id together.
            if (iddaihoi == null || idkhuvuc == null)
            {
                return HttpNotFound();
            }
            thongTinDaiHoi = db.ThongTinDaiHois.FirstOrDefault(dh => dh.IdDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value);
            thongTinBaoCao = db.ThongTinBaoCaos.FirstOrDefault(bc => bc.IDDaiHoi == iddaihoi.Value && bc.KhuVuc == idkhuvuc.Value);
            // Only a missing report record ends the request here; the placeholder values all come
            // from it.
            if (thongTinBaoCao == null)
            {
                return HttpNotFound();
            }
            var templatePath = Server.MapPath("~/Content/template4.docx");
            // A GUID-named copy lets concurrent requests work on separate files and leaves the
            // template itself unchanged.
            var filePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
            System.IO.File.Copy(templatePath, filePath, true);

            using (var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(filePath, true))
            {
                var body = doc.MainDocumentPart.Document.Body;

                // Null fields become empty strings, so a placeholder is blanked rather than left
                // in the output.
                ReplaceText(body, "$HuyenUy", thongTinBaoCao.TenToChucDang ?? "");
                ReplaceText(body, "$DaiHoi", thongTinBaoCao.DaiHoiLanThu ?? "");
                ReplaceText(body, "$truongbankiemphieu", thongTinBaoCao.TruongBanKiemPhieu ?? "");
                ReplaceText(body, "$thuky", thongTinBaoCao.ThuKy ?? "");
                ReplaceText(body, "$day", thongTinBaoCao.ThoiGian ?? "");

                // Only the first text node containing the marker is handled; a marker split across
                // runs would not be found.
                var element = body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>().FirstOrDefault(t => t.Text.Contains("$table"));
                if (element != null)
                {
                    var table = PhanLoai(iddaihoi, idkhuvuc);
                    // A Text node sits in a Run inside a Paragraph, so the table goes in before
                    // the whole paragraph holding the marker.
                    element.Parent?.Parent.InsertBeforeSelf(table);
                    // Only the marker's text node is removed, so its paragraph stays in place
                    // after the table.
                    element.Remove();
                }

                // The package must be saved and closed by the using block before Word opens the
                // same file from disk.
                doc.MainDocumentPart.Document.Save();
            }

            // Converting to PDF needs Microsoft Word installed on the server, since the conversion
            // runs through Word automation.
            var word = new Microsoft.Office.Interop.Word.Application();
            try
            {
                var documents = word.Documents;
                var doc1 = documents.Open(filePath);
                string pdfPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.pdf");
                doc1.SaveAs2(pdfPath, Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatPDF);
                doc1.Close();

                return RedirectToAction("ViewCTPB", new { filePath = pdfPath });
            }
            finally
            {
                // The finally block quits Word and deletes the temp .docx even when opening or
                // conversion throws; the PDF is kept for the next request.
                word.Quit();
                System.IO.File.Delete(filePath);
            }
        }

        public ActionResult ViewPLP(string filePath)
        {
            // Only a GUID-named .pdf directly in the temp folder, as the view actions write it,
            // is served.
            Guid reportId;
            if (!Guid.TryParse(Path.GetFileNameWithoutExtension(filePath ?? ""), out reportId))
            {
                return HttpNotFound();
            }
            // The served path is rebuilt from the parsed GUID alone, so any folder in the input is
            // dropped: "C:\other\{guid}.pdf" maps to the temp folder's {guid}.pdf.
            filePath = Path.Combine(Path.GetTempPath(), reportId + ".pdf");
            if (!System.IO.File.Exists(filePath))
            {
                return HttpNotFound();
            }
            ViewBag.Title = "Phân loại phiếu";
            byte[] fileBytes = System.IO.File.ReadAllBytes(filePath);
            return File(fileBytes, "application/pdf");
        }

        private DocumentFormat.OpenXml.Wordprocessing.Table UyVien(int? iddaihoi, int? idkhuvuc)
        {
            // Members are loaded for one congress and area together; with none found, the table
            // has only its header row.
            List<UyVien> uyVienlist = db.UyViens.Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc).ToList();
            DocumentFormat.OpenXml.Wordprocessing.Table table = new DocumentFormat.OpenXml.Wordprocessing.Table();

            // With the Pct type the width is in fiftieths of a percent, so 5000 means full page
            // width; border sizes are in eighths of a point, so 4 gives half-point lines.
            TableProperties tblProps = new TableProperties(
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

            table.AppendChild(tblProps);

            DocumentFormat.OpenXml.Wordprocessing.TableRow headerRow = new DocumentFormat.OpenXml.Wordprocessing.TableRow();
            headerRow.Append(
                new TableCell(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new Run(new DocumentFormat.OpenXml.Wordprocessing.Text("Stt")))),
                new TableCell(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new Run(new DocumentFormat.OpenXml.Wordprocessing.Text("Họ và tên ủy viên"))))
            );
            table.Append(headerRow);

            // Row numbers start at 1: the member at index 0 gets "1" in the first column.
            for (int i = 0; i < uyVienlist.Count; i++)
            {
                var uyVien = uyVienlist[i];
                DocumentFormat.OpenXml.Wordprocessing.TableRow row = new DocumentFormat.OpenXml.Wordprocessing.TableRow();
                row.Append(
                    new TableCell(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new Run(new DocumentFormat.OpenXml.Wordprocessing.Text((i + 1).ToString())))),
                    new TableCell(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new Run(new DocumentFormat.OpenXml.Wordprocessing.Text(uyVien.HoTenUyVien))))
                );
                table.Append(row);
            }
            return table;
        }
    }
}
