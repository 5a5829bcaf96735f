/*
 * Fills a Word template with delegate counts and other report fields for one congress id and area
 * id, then hands the result to the client either as a PDF or as a Word file. Both POST actions
 * load the ThongTinDaiHoi and ThongTinBaoCao rows matching the two ids, copy the template to a
 * temp file, fill its placeholders with ReplaceText and insert the table from KiemPhieuBauCu at
 * the "$table" marker. The PDF route converts the filled copy through Word automation, leaves a
 * GUID-named PDF in the temp folder and redirects to ViewKQKMBC, which serves that file. The Word
 * route reads the filled copy back and returns it as a download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using brivotix.Models;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Wordprocessing = DocumentFormat.OpenXml.Wordprocessing;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Word;

namespace brivotix.Controllers
{
    public partial class ThongTinBaoCaosController : Controller
    {
        /// <summary>
        /// Produces the PDF form of the report. The order is fixed: look up the rows, fill and
        /// close a temp .docx, convert it with Word, then redirect. The PDF stays in the temp
        /// folder for ViewKQKMBC. The posted thongTinBaoCao and thongTinDaiHoi arguments are
        /// replaced by the database lookups, so their bound values are not used.
        /// </summary>
        [HttpPost]
        public ActionResult KetQuaKiemPhieuBauCuView(ThongTinBaoCao thongTinBaoCao, ThongTinDaiHoi thongTinDaiHoi, int? iddaihoi, int? idkhuvuc)
        {
            // Both ids must be supplied, because .Value throws InvalidOperationException when they
            // are null. Without a ThongTinDaiHoi or ThongTinBaoCao row there is nothing to report.
            if (iddaihoi == null || idkhuvuc == null)
            {
                return HttpNotFound();
            }
            // FirstOrDefault takes the first row when several share the same congress id and area,
            // and yields null when none matches, which the check below turns into a 404.
            thongTinDaiHoi = db.ThongTinDaiHois.FirstOrDefault(dh => dh.IdDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value);
            thongTinBaoCao = db.ThongTinBaoCaos.FirstOrDefault(bc => bc.IDDaiHoi == iddaihoi.Value && bc.KhuVuc == idkhuvuc.Value);
            if (thongTinDaiHoi == null || thongTinBaoCao == null)
            {
                return HttpNotFound();
            }
            string templatePath = Server.MapPath("~/Content/test.docx");
            // A fresh GUID name in the temp folder, with the ".docx" extension Word recognises.
            // Copy must overwrite because it runs against a fresh path.
            string tempFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
            System.IO.File.Copy(templatePath, tempFilePath, true);

            // The package must be disposed before Word opens the file below, because disposing
            // writes the package to disk and releases its handle.
            using (DocumentFormat.OpenXml.Packaging.WordprocessingDocument doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(tempFilePath, true))
            {
                Wordprocessing.Body body = doc.MainDocumentPart.Document.Body;

                // Thay thế các biểu mẫu
                ReplaceText(body, "$HuyenUy", thongTinBaoCao.TenToChucDang ?? "");
                ReplaceText(body, "$DaiHoi", thongTinBaoCao.DaiHoiLanThu ?? "");
                // Delegate counts fall back to "0" when null, while the ballot figures further
                // down fall back to an empty string, so a missing ballot count shows as a blank
                // rather than a zero.
                ReplaceText(body, "$SoDaiBieuTrieuTap", thongTinDaiHoi.TotalDelegates?.ToString() ?? "0");
                ReplaceText(body, "$TrongDoDaiBieuChinhThucmot", thongTinDaiHoi.DelegatesPresent?.ToString() ?? "0");
                ReplaceText(body, "$SoDaiBieuCoMat", thongTinDaiHoi.DelegatesPresentOfficial?.ToString() ?? "0");
                ReplaceText(body, "$TrongDoDaiBieuChinhThuchai", thongTinDaiHoi.OfficialDelegatesPresent?.ToString() ?? "0");
                ReplaceText(body, "$SoDaiBieuBiBacTuCach", thongTinDaiHoi.DelegatesDisqualified?.ToString() ?? "0");
                ReplaceText(body, "$TrongDoDaiBieuDangienChinhThuc", thongTinDaiHoi.OfficialDelegatesDisqualified?.ToString() ?? "0");
                ReplaceText(body, "$SoDaiBieuVangMatSuotThoiGianDaiHoi", thongTinDaiHoi.DelegatesAbsent?.ToString() ?? "0");
                ReplaceText(body, "$TrongDoDaiBieuChinhThucba", thongTinDaiHoi.OfficialDelegatesAbsent?.ToString() ?? "0");
                ReplaceText(body, "$SoDaiBieuCoMat", thongTinDaiHoi.DelegatesPresentDuringVoting?.ToString() ?? "0");
                ReplaceText(body, "$TrongDoDaiBieuChinhThucbon", thongTinDaiHoi.OfficialDelegatesPresentDuringVoting?.ToString() ?? "0");
                ReplaceText(body, "$SoPhieuPhatRa", thongTinDaiHoi.SoPhieuPhatRa?.ToString() ?? "");
                ReplaceText(body, "$SoPhieuThuVao", thongTinDaiHoi.SoPhieuThuVao?.ToString() ?? "");
                ReplaceText(body, "$SoPhieuHopLe", thongTinDaiHoi.SoPhieuHopLe?.ToString() ?? "");
                ReplaceText(body, "$SoPhieuKhongHopLe", thongTinDaiHoi.SoPhieuKhongHopLe?.ToString() ?? "");
                ReplaceText(body, "$truongbankiemphieu", thongTinBaoCao.TruongBanKiemPhieu ?? "");
                ReplaceText(body, "$thuky", thongTinBaoCao.ThuKy ?? "");
                ReplaceText(body, "$day", thongTinBaoCao.ThoiGian ?? "");

                // Điền bảng nếu có $table
                var tableMarker = body.Descendants<Wordprocessing.Text>().FirstOrDefault(t => t.Text.Contains("$table"));
                // Only the first Text element containing "$table" is used. If the marker is split
                // across several runs, no single Text contains it, so no table is inserted.
                if (tableMarker != null)
                {
                    Wordprocessing.Table table = KiemPhieuBauCu(iddaihoi, idkhuvuc);
                    var parent = tableMarker.Parent;
                    if (parent != null)
                    {
                        // The Text's parent is the run, and its parent is normally the paragraph,
                        // so the table becomes a sibling placed before that paragraph. Remove
                        // drops the whole Text element, so any other characters stored with
                        // "$table" disappear too, while the paragraph itself remains.
                        parent.Parent.InsertBeforeSelf(table);
                        tableMarker.Remove(); // Loại bỏ $table
                    }
                }

                // Lưu file tạm dưới dạng Word
                doc.MainDocumentPart.Document.Save();
            }

            // Tạo ứng dụng Word và mở file Word
            var wordApplication = new Microsoft.Office.Interop.Word.Application();
            // The Application is created outside the try, so the finally block only runs once
            // there is a Word instance to quit.
            try
            {
                var wordDocuments = wordApplication.Documents;
                var wordDocument = wordDocuments.Open(tempFilePath);

                // Đường dẫn tạm thời để lưu PDF
                string pdfFilePath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.pdf");

                // Lưu tài liệu Word dưới dạng PDF
                wordDocument.SaveAs2(pdfFilePath, Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatPDF);

                // Đóng ứng dụng Word
                wordDocument.Close();

                // Only the file name travels in the redirect. ViewKQKMBC rebuilds the full path
                // inside the temp folder, so the name must keep the GUID-plus-".pdf" shape created
                // above.
                return RedirectToAction("ViewKQKMBC", new { filePath = Path.GetFileName(pdfFilePath) });
            }
            finally
            {
                // Quit ends the Word process started by this request, also when opening or saving
                // throws. Word is started again for every call. The Word copy is no longer needed.
                wordApplication.Quit();
                System.IO.File.Delete(tempFilePath);
            }
        }

        /// <summary>
        /// Serves a PDF written by the view action. The input is cut down to its file-name part,
        /// must end in ".pdf" in any case and must parse as a GUID. The path is then rebuilt from
        /// the parsed GUID, so only GUID-named PDFs directly in the temp folder can be read.
        /// </summary>
        public ActionResult ViewKQKMBC(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || filePath.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                return HttpNotFound();
            }

            // For example "..\x\3f2504e0-4f89-11d3-9a0c-0305e82c3301.pdf" becomes
            // "3f2504e0-4f89-11d3-9a0c-0305e82c3301.pdf" here, dropping the directory part.
            string fileName = Path.GetFileName(filePath);
            Guid reportId;
            if (!string.Equals(Path.GetExtension(fileName), ".pdf", StringComparison.OrdinalIgnoreCase)
                || !Guid.TryParse(Path.GetFileNameWithoutExtension(fileName), out reportId))
            {
                return HttpNotFound();
            }

            // Guid.ToString() gives the lowercase hyphenated form that Guid.NewGuid() produced
            // when the PDF was named, so a GUID written in another form Guid.TryParse accepts,
            // such as 32 digits without hyphens, maps to the same file.
            string fullPath = Path.Combine(Path.GetFullPath(Path.GetTempPath()), reportId.ToString() + ".pdf");
            if (!System.IO.File.Exists(fullPath))
            {
                return HttpNotFound();
            }

            ViewBag.Title = "Kết quả kiểm phiếu";

            // Đọc nội dung file PDF và gửi đến client dưới dạng một byte array
            byte[] fileBytes = System.IO.File.ReadAllBytes(fullPath);
            // No download name is passed, so the response carries no attachment file name. The PDF
            // remains in the temp folder after it is read.
            return File(fileBytes, "application/pdf");
        }

        /// <summary>
        /// Returns the filled report as a .docx download, with no Word automation involved. It
        /// repeats the lookup, placeholder and table steps of KetQuaKiemPhieuBauCuView, so a
        /// template or field change has to be made in both methods.
        /// </summary>
        [HttpPost]
        public ActionResult KetQuaKiemPhieuBauCu(ThongTinBaoCao thongTinBaoCao, ThongTinDaiHoi thongTinDaiHoi, int? iddaihoi, int? idkhuvuc)
        {
            if (iddaihoi == null || idkhuvuc == null)
            {
                return HttpNotFound();
            }
            thongTinDaiHoi = db.ThongTinDaiHois.FirstOrDefault(dh => dh.IdDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value);
            thongTinBaoCao = db.ThongTinBaoCaos.FirstOrDefault(bc => bc.IDDaiHoi == iddaihoi.Value && bc.KhuVuc == idkhuvuc.Value);
            if (thongTinDaiHoi == null || thongTinBaoCao == null)
            {
                return HttpNotFound();
            }
            string templatePath = Server.MapPath("~/Content/test.docx");
            // GetTempFileName creates an empty file with a unique name. The copy below therefore
            // has to allow overwriting, or it would fail on that existing file.
            string tempFilePath = Path.GetTempFileName();
            System.IO.File.Copy(templatePath, tempFilePath, true);

            // As in the view action, the package must be disposed before the file is read back
            // below, since disposing writes the filled package to disk.
            using (DocumentFormat.OpenXml.Packaging.WordprocessingDocument doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(tempFilePath, true))
            {
                Wordprocessing.Body body = doc.MainDocumentPart.Document.Body;

                // Thay thế các biểu mẫu như trước
                ReplaceText(body, "$HuyenUy", thongTinBaoCao.TenToChucDang ?? "");
                ReplaceText(body, "$DaiHoi", thongTinBaoCao.DaiHoiLanThu ?? "");
                ReplaceText(body, "$SoDaiBieuTrieuTap", thongTinDaiHoi.TotalDelegates?.ToString() ?? "0");
                ReplaceText(body, "$TrongDoDaiBieuChinhThucmot", thongTinDaiHoi.DelegatesPresent?.ToString() ?? "0");
                ReplaceText(body, "$SoDaiBieuCoMat", thongTinDaiHoi.DelegatesPresentOfficial?.ToString() ?? "0");
                ReplaceText(body, "$TrongDoDaiBieuChinhThuchai", thongTinDaiHoi.OfficialDelegatesPresent?.ToString() ?? "0");
                ReplaceText(body, "$SoDaiBieuBiBacTuCach", thongTinDaiHoi.DelegatesDisqualified?.ToString() ?? "0");
                ReplaceText(body, "$TrongDoDaiBieuDangienChinhThuc", thongTinDaiHoi.OfficialDelegatesDisqualified?.ToString() ?? "0");
                ReplaceText(body, "$SoDaiBieuVangMatSuotThoiGianDaiHoi", thongTinDaiHoi.DelegatesAbsent?.ToString() ?? "0");
                ReplaceText(body, "$TrongDoDaiBieuChinhThucba", thongTinDaiHoi.OfficialDelegatesAbsent?.ToString() ?? "0");
                ReplaceText(body, "$SoDaiBieuCoMat", thongTinDaiHoi.DelegatesPresentDuringVoting?.ToString() ?? "0");
                ReplaceText(body, "$TrongDoDaiBieuChinhThucbon", thongTinDaiHoi.OfficialDelegatesPresentDuringVoting?.ToString() ?? "0");
                ReplaceText(body, "$SoPhieuPhatRa", thongTinDaiHoi.SoPhieuPhatRa?.ToString() ?? "");
                ReplaceText(body, "$SoPhieuThuVao", thongTinDaiHoi.SoPhieuThuVao?.ToString() ?? "");
                ReplaceText(body, "$SoPhieuHopLe", thongTinDaiHoi.SoPhieuHopLe?.ToString() ?? "");
                ReplaceText(body, "$SoPhieuKhongHopLe", thongTinDaiHoi.SoPhieuKhongHopLe?.ToString() ?? "");
                ReplaceText(body, "$truongbankiemphieu", thongTinBaoCao.TruongBanKiemPhieu ?? "");
                ReplaceText(body, "$thuky", thongTinBaoCao.ThuKy ?? "");
                ReplaceText(body, "$day", thongTinBaoCao.ThoiGian ?? "");
                ReplaceText(body, "$truongbankiemphieu", thongTinBaoCao.TruongBanKiemPhieu ?? "");
                var tableMarker = body.Descendants<Wordprocessing.Text>().FirstOrDefault(t => t.Text.Contains("$table"));
                if (tableMarker != null)
                {
                    Wordprocessing.Table table = KiemPhieuBauCu(iddaihoi, idkhuvuc);
                    var parent = tableMarker.Parent;
                    if (parent != null)
                    {
                        parent.Parent.InsertBeforeSelf(table);
                        tableMarker.Remove(); // Loại bỏ $table
                    }
                }

                // Lưu file tạm
                doc.MainDocumentPart.Document.Save();
            }

            // Đọc toàn bộ dữ liệu file tạm vào một mảng byte
            byte[] fileBytes;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // The inner using closes the file stream before File.Delete runs. Deleting while
                // the stream is still open would fail.
                using (FileStream fileStream = new FileStream(tempFilePath, FileMode.Open, FileAccess.Read))
                {
                    fileStream.CopyTo(memoryStream);
                }
                fileBytes = memoryStream.ToArray();
            }

            // Xóa file tạm sau khi đọc
            System.IO.File.Delete(tempFilePath);

            // Trả về file Word sau khi hoàn thành
            string downloadFileName = "KetQuaKiemPhieuBauCu.docx";
            // Every report uses this same download name, whatever congress or area was requested.
            return File(fileBytes, "application/vnd.openxmlformats-officedocument.wordprocessingml.document", downloadFileName);
        }
    }
}
