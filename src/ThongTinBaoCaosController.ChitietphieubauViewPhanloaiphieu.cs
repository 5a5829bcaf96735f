/*
 * Fills Word templates from the report record of one congress and area, then either turns the
 * result into a PDF shown in the browser or sends it as a .docx download. Both actions look up the
 * record by the two ids, copy a template to a temp file, replace the dollar-prefixed placeholders
 * through ReplaceText, and swap the first "$table" text for a table built by Chitiet or PhanLoai.
 * The PDF action redirects to ViewCTPB, which accepts only a GUID file name and reads the PDF back
 * from the temp folder. PhanLoai builds the ballot classification table from the stored ballots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using brivotix.Models;
namespace brivotix.Controllers
{
    public partial class ThongTinBaoCaosController : Controller
    {
        /// <summary>
        /// The two bound model parameters are replaced by database lookups. A missing id or a
        /// missing report record gives 404, while a missing congress record is not checked here.
        /// </summary>
        public ActionResult ChitietphieubauView(ThongTinBaoCao thongTinBaoCao, ThongTinDaiHoi thongTinDaiHoi, int? iddaihoi, int? idkhuvuc)
        {
            if (iddaihoi == null || idkhuvuc == null)
            {
                return HttpNotFound();
            }
            thongTinDaiHoi = db.ThongTinDaiHois.FirstOrDefault(dh => dh.IdDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value);
            thongTinBaoCao = db.ThongTinBaoCaos.FirstOrDefault(bc => bc.IDDaiHoi == iddaihoi.Value && bc.KhuVuc == idkhuvuc.Value);
            if (thongTinBaoCao == null)
            {
                return HttpNotFound();
            }

            // Đường dẫn đến tệp tin template.docx
            string templatePath = Server.MapPath("~/Content/template3.docx");

            // Tạo một bản sao của template.docx thay thế placeholder bằng dữ liệu thực tế
            string tempFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx"); // Tạo bản sao tạm thời với đuôi .docx
            // Overwrite is allowed although the GUID name is new; the template itself is never
            // written to, only its copy.
            System.IO.File.Copy(templatePath, tempFilePath, true);

            // The package is edited on the copy and closed by the using block, so all edits are
            // saved and the file is released before Word opens the same path below.
            using (WordprocessingDocument doc = WordprocessingDocument.Open(tempFilePath, true))
            {
                Body body = doc.MainDocumentPart.Document.Body;

                // Tìm và thay thế placeholder bằng dữ liệu thực tế
                ReplaceText(body, "$HuyenUy", thongTinBaoCao.TenToChucDang ?? "");
                ReplaceText(body, "$DaiHoi", thongTinBaoCao.DaiHoiLanThu ?? "");
                ReplaceText(body, "$truongbankiemphieu", thongTinBaoCao.TruongBanKiemPhieu ?? "");
                ReplaceText(body, "$thuky", thongTinBaoCao.ThuKy ?? "");
                // Null fields become empty strings, so each placeholder is removed rather than
                // left in the output.
                ReplaceText(body, "$day", thongTinBaoCao.ThoiGian ?? "");
                // Tìm kiếm ký tự $table trong Body
                Text tableMarker = body.Descendants<Text>().FirstOrDefault(t => t.Text.Contains("$table"));

                // Only the first Text element whose own text contains "$table" is used. A marker
                // split over several runs is not found, and then no table is added.
                if (tableMarker != null)
                {
                    // Tạo bảng mới
                    Table table = Chitiet(iddaihoi, idkhuvuc);

                    // Thay thế ký tự $table bằng bảng mới
                    var parent = tableMarker.Parent;
                    if (parent != null)
                    {
                        // The table goes before the marker's grandparent, which for a run in a
                        // paragraph is that paragraph. The paragraph stays and only the marker
                        // Text node is removed, so any other text in it remains.
                        parent.Parent.InsertBeforeSelf(table);
                        tableMarker.Remove();
                    }
                }

                // Lưu các thay đổi vào document.xml
                doc.MainDocumentPart.Document.Save();
            }
            // Khởi tạo ứng dụng Word
            Microsoft.Office.Interop.Word.Application wordApp = new Microsoft.Office.Interop.Word.Application();
            // The return value is computed before the finally block runs, so Word is quit and the
            // temp .docx deleted both on success and when opening or saving fails.
            try
            {
                // Mở tệp Word
                var wordDocument = wordApp.Documents.Open(tempFilePath);

                // Đường dẫn đến tệp PDF đầu ra
                string pdfFilePath = Path.Combine(Path.GetTempPath(), string.Format("{0}.pdf", Guid.NewGuid()));

                // Lưu tệp Word dưới dạng PDF
                wordDocument.SaveAs2(pdfFilePath, Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatPDF);

                // Đóng tệp Word
                wordDocument.Close();
                // Only the path travels to ViewCTPB. The PDF stays in the temp folder, where
                // ViewCTPB finds it again by its GUID name.
                return RedirectToAction("ViewCTPB", new { filePath = pdfFilePath });
            }
            finally
            {
                // Đóng ứng dụng Word, cả khi mở hoặc lưu bị lỗi, và xóa bản sao Word tạm thời
                wordApp.Quit();
                System.IO.File.Delete(tempFilePath);
            }
        }
        public ActionResult ViewCTPB(string filePath)
        {
            // Only a GUID-named .pdf directly in the temp folder, as the view actions write it,
            // is served.
            Guid reportId;
            // Example: a filePath whose file name is a GUID is rebuilt as temp folder plus that
            // GUID plus ".pdf". Any directory part or other extension sent in the query string is
            // dropped, and a name that is not a GUID gives 404.
            if (!Guid.TryParse(Path.GetFileNameWithoutExtension(filePath ?? ""), out reportId))
            {
                return HttpNotFound();
            }
            filePath = Path.Combine(Path.GetTempPath(), reportId + ".pdf");
            if (!System.IO.File.Exists(filePath))
            {
                return HttpNotFound();
            }
            ViewBag.Title = "Chi tiết phiếu bầu";
            byte[] fileBytes = System.IO.File.ReadAllBytes(filePath);
            // The whole PDF is read into memory and returned without a download file name, so no
            // attachment header is set.
            return File(fileBytes, "application/pdf");
        }
        /// <summary>
        /// Same lookup and placeholder filling as ChitietphieubauView, but with template4 and the
        /// PhanLoai table. The filled .docx is returned as a download instead of converted to PDF,
        /// and only POST requests reach it.
        /// </summary>
        [HttpPost]
        public ActionResult Phanloaiphieu(ThongTinBaoCao thongTinBaoCao, ThongTinDaiHoi thongTinDaiHoi, int? iddaihoi, int? idkhuvuc)
        {
            if (iddaihoi == null || idkhuvuc == null)
            {
                return HttpNotFound();
            }
            thongTinDaiHoi = db.ThongTinDaiHois.FirstOrDefault(dh => dh.IdDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value);
            thongTinBaoCao = db.ThongTinBaoCaos.FirstOrDefault(bc => bc.IDDaiHoi == iddaihoi.Value && bc.KhuVuc == idkhuvuc.Value);
            if (thongTinBaoCao == null)
            {
                return HttpNotFound();
            }
            // Đường dẫn đến tệp tin template.docx
            string templatePath = Server.MapPath("~/Content/template4.docx");

            // Tạo một bản sao của template.docx thay thế placeholder bằng dữ liệu thực tế
            string tempFilePath = Path.GetTempFileName();
            // GetTempFileName has already created an empty file at this path, so the copy must
            // overwrite it.
            System.IO.File.Copy(templatePath, tempFilePath, true);

            using (WordprocessingDocument doc = WordprocessingDocument.Open(tempFilePath, true))
            {
                Body body = doc.MainDocumentPart.Document.Body;

                // Tìm và thay thế placeholder bằng dữ liệu thực tế
                ReplaceText(body, "$HuyenUy", thongTinBaoCao.TenToChucDang ?? "");
                ReplaceText(body, "$DaiHoi", thongTinBaoCao.DaiHoiLanThu ?? "");
                ReplaceText(body, "$thuky", thongTinBaoCao.ThuKy ?? "");
                ReplaceText(body, "$day", thongTinBaoCao.ThoiGian ?? "");
                ReplaceText(body, "$truongbankiemphieu", thongTinBaoCao.TruongBanKiemPhieu ?? "");
                Text tableMarker = body.Descendants<Text>().FirstOrDefault(t => t.Text.Contains("$table"));

                if (tableMarker != null)
                {
                    Table table = PhanLoai(iddaihoi, idkhuvuc);

                    // Thay thế ký tự $table bằng bảng mới
                    var parent = tableMarker.Parent;
                    if (parent != null)
                    {
                        parent.Parent.InsertBeforeSelf(table);
                        tableMarker.Remove();
                    }
                }
                // Lưu các thay đổi vào document.xml
                doc.MainDocumentPart.Document.Save();

            }
            byte[] fileBytes;
            // The file is read fully into memory after the package is closed, so the temp file can
            // be deleted before the response is sent.
            using (var memoryStream = new MemoryStream())
            {
                using (var stream = new FileStream(tempFilePath, FileMode.Open, FileAccess.Read))
                {
                    stream.CopyTo(memoryStream);
                }
                fileBytes = memoryStream.ToArray();
            }

            // Xóa tệp Word tạm thời
            System.IO.File.Delete(tempFilePath);
            var fileName = "PhanLoaiPhieu.docx";

            // The download is named PhanLoaiPhieu.docx whatever the congress or area.
            return File(fileBytes, "application/vnd.openxmlformats-officedocument.wordprocessingml.document", fileName);
        }
        /// <summary>
        /// Builds a two-column table: a header row, then one row for each mark count that occurs
        /// among the ballots of this congress and area, plus a final full-ballot row. The voter
        /// count comes from the congress record. If the record or its NumberOfVoters is missing,
        /// the count is 0, the loop does not run and only the header is returned.
        /// </summary>
        private Table PhanLoai(int? iddaihoi, int? idkhuvuc)
        {
            int numberOfVoters = 0;

            var thongtindaihoi = db.ThongTinDaiHois.FirstOrDefault(dh => dh.IdDaiHoi == iddaihoi && dh.KhuVuc == idkhuvuc);
            if (thongtindaihoi != null)
            {
                numberOfVoters = thongtindaihoi.NumberOfVoters.GetValueOrDefault();
            }
            // Tạo bảng mới trong Word
            Table table = new Table();
            // Width 5000 in Pct units is the full available width, since the unit is fiftieths of
            // a percent. Single thin borders are set on all edges and between all cells.
            TableProperties tableProperties = new TableProperties(
                new TableWidth() { Width = "5000", Type = TableWidthUnitValues.Pct },
                new TableBorders(
                    new TopBorder() { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 4 },
                    new BottomBorder() { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 4 },
                    new LeftBorder() { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 4 },
                    new RightBorder() { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 4 },
                    new InsideHorizontalBorder() { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 4 },
                    new InsideVerticalBorder() { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 4 }
                ));

            table.AppendChild(tableProperties);
            TableRow header = new TableRow();
            header.Append(
                new TableCell(
                new Paragraph(new Run(new Text("Loại phiếu thiếu")))
            ));
            header.Append(
                new TableCell(
                    new Paragraph(new Run(new Text("Số lượng phiếu"))))
            );
            table.Append(header);
            // Thêm dữ liệu vào bảng
            for (int i = 1; i <= numberOfVoters; i++)
            {
                // Rows sharing an ID form one ballot, and the count is how many ballots have
                // exactly i checked rows. This query runs once for each i, so numberOfVoters
                // queries in all. Ballots with no checked row, or with more checks than
                // numberOfVoters, are never counted.
                int count = db.PhieuBaus
                .Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc)
                .GroupBy(pb => pb.ID)
                .Count(g => g.Count(p => p.IsCheck) == i);

                // Example: with 5 voters, ballots with 3 checks give the row "Phiếu thiếu 2". A
                // count of 0 skips the row except at i = 5, where the "Phiếu đủ" row always
                // appears, even when its count is 0.
                if (count > 0 || i == numberOfVoters)
                {
                    TableRow row = new TableRow();
                    if (i == numberOfVoters)
                    {
                        row.Append(
                        new TableCell(
                        new Paragraph(new Run(new Text($"Phiếu đủ"))
                    )));
                        row.Append(
                        new TableCell(
                        new Paragraph(new Run(new Text($"{count}"))
                    )));
                    }
                    else
                    {
                        row.Append(
                        new TableCell(
                        new Paragraph(new Run(new Text($"Phiếu thiếu {(numberOfVoters - i)}")))));
                        row.Append(
                        new TableCell(
                        new Paragraph(new Run(new Text($"{count}"))))
                        );
                    }
                    table.Append(row);
                }
            }

            return table;
        }

    }

}
