using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using brivotix.Models;
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Runtime.Remoting.Messaging;
using Newtonsoft.Json;
using Microsoft.Office.Interop.Word;

using System.Security.Policy;

namespace brivotix.Controllers
{
    public partial class ThongTinBaoCaosController : Controller
    {
        [HttpPost]

        public ActionResult DanhSachTrungCuView(ThongTinBaoCao thongTinBaoCao, ThongTinDaiHoi thongTinDaiHoi, int? iddaihoi, int? idkhuvuc, string selectionOption)
        {
            // iddaihoi and idkhuvuc must both be supplied; .Value throws on null. Without a
            // report record there is nothing to fill the template with.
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

            string templatePath = Server.MapPath("~/Content/test2.docx");
            // A fresh GUID name in the temp folder, with the ".docx" extension Word recognises.
            string tempFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
            System.IO.File.Copy(templatePath, tempFilePath, true);

            // Sử dụng OpenXml để xử lý tài liệu mẫu
            using (WordprocessingDocument doc = WordprocessingDocument.Open(tempFilePath, true))
            {
                var body = doc.MainDocumentPart.Document.Body;

                // Thay thế văn bản trong body
                ReplaceText(body, "$HuyenUy", thongTinBaoCao.TenToChucDang ?? "");
                ReplaceText(body, "$DaiHoi", thongTinBaoCao.DaiHoiLanThu ?? "");
                ReplaceText(body, "$truongbankiemphieu", thongTinBaoCao.TruongBanKiemPhieu ?? "");
                ReplaceText(body, "$thuky", thongTinBaoCao.ThuKy ?? "");
                ReplaceText(body, "$day", thongTinBaoCao.ThoiGian ?? "");

                // Xử lý bảng
                var tableTextElement = body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>().FirstOrDefault(t => t.Text.Contains("$table"));
                // Without a "$table" text the document is produced with no results table.
                if (tableTextElement != null)
                {
                    DocumentFormat.OpenXml.Wordprocessing.Table table;
                    // Any value other than "all", including null, selects the elected-only table.
                    if (selectionOption == "all")
                    {
                        table = KiemPhieuBauCu(iddaihoi, idkhuvuc);
                    }
                    else
                    {
                        table = DanhSachUCVTrungCu(iddaihoi, idkhuvuc);
                    }

                    var parent = tableTextElement.Parent;
                    if (parent != null)
                    {
                        // The table is inserted before the paragraph that holds the "$table" text,
                        // then that text is removed, so the table takes the placeholder's position
                        // in the body.
                        parent.Parent.InsertBeforeSelf(table);
                        tableTextElement.Remove();
                    }
                }

                doc.MainDocumentPart.Document.Save();
            }

            // Word must be installed on the server; the document is opened from the temp file
            // saved above, so the OpenXml using block has to close first.
            Microsoft.Office.Interop.Word.Application wordApp = new Microsoft.Office.Interop.Word.Application();
            try
            {
                Microsoft.Office.Interop.Word.Documents documents = wordApp.Documents;
                Microsoft.Office.Interop.Word.Document doc1 = documents.Open(tempFilePath);
                // A fresh Guid name gives each request its own PDF and is the shape ViewDSTC requires
                // before it will serve the file.
                string pdfFilePath = Path.Combine(Path.GetTempPath(), string.Format("{0}.pdf", Guid.NewGuid()));
                doc1.SaveAs2(pdfFilePath, Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatPDF);
                doc1.Close();
                // Nhúng đường dẫn đến phương thức ViewDSTC vào phản hồi JSON
                return Json(new { PdfPath = Url.Action("ViewDSTC", new { filePath = pdfFilePath }) });
            }
            finally
            {
                // Quit ends the Word process started for this request, also when opening or saving
                // throws; the Word copy is no longer needed.
                wordApp.Quit();
                System.IO.File.Delete(tempFilePath);
            }

        }
        public ActionResult ViewDSTC(string filePath)
        {
            // Kiểm tra file có tồn tại không
            if (!System.IO.File.Exists(filePath))
            {
                return HttpNotFound();
            }
            // GetFullPath resolves relative segments such as ".." before the folder check, so the
            // comparison is made on the real location.
            string fullPath = Path.GetFullPath(filePath);
            // The file is served only when its folder equals the temp folder, the extension is
            // .pdf and the base name parses as a Guid, which matches the names produced by
            // DanhSachTrungCuView; any other path returns 404 even if it exists.
            string tempDirectory = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fileDirectory = Path.GetDirectoryName(fullPath);
            Guid pdfId;
            if (fileDirectory == null
                || !string.Equals(fileDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), tempDirectory, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetExtension(fullPath), ".pdf", StringComparison.OrdinalIgnoreCase)
                || !Guid.TryParse(Path.GetFileNameWithoutExtension(fullPath), out pdfId))
            {
                return HttpNotFound();
            }
            ViewBag.Title = "Danh sách trúng cử";
            byte[] fileBytes = System.IO.File.ReadAllBytes(fullPath);
            return File(fileBytes, "application/pdf");
        }
        [HttpPost]
        public ActionResult Chitietphieubau(ThongTinBaoCao thongTinBaoCao, ThongTinDaiHoi thongTinDaiHoi, int? iddaihoi, int? idkhuvuc)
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
            // Đường dẫn đến mẫu Word
            string templatePath = Server.MapPath("~/Content/template3.docx");

            // Đường dẫn đến tệp tạm thời
            string tempFilePath = Path.GetTempFileName();
            // Here GetTempFileName is used directly, so the template overwrites the empty temp
            // file and the same file is deleted after reading.
            System.IO.File.Copy(templatePath, tempFilePath, true);

            // Sử dụng OpenXml để xử lý tài liệu mẫu
            using (WordprocessingDocument doc = WordprocessingDocument.Open(tempFilePath, true))
            {
                var body = doc.MainDocumentPart.Document.Body;

                // Thay thế văn bản trong body
                ReplaceText(body, "$HuyenUy", thongTinBaoCao.TenToChucDang ?? "");
                ReplaceText(body, "$DaiHoi", thongTinBaoCao.DaiHoiLanThu ?? "");
                ReplaceText(body, "$thuky", thongTinBaoCao.ThuKy ?? "");
                ReplaceText(body, "$day", thongTinBaoCao.ThoiGian ?? "");
                ReplaceText(body, "$truongbankiemphieu", thongTinBaoCao.TruongBanKiemPhieu ?? "");
                // Xử lý bảng
                var tableTextElement = body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>().FirstOrDefault(t => t.Text.Contains("$table"));
                if (tableTextElement != null)
                {
                    var table = Chitiet(iddaihoi, idkhuvuc);
                    var parent = tableTextElement.Parent;
                    if (parent != null)
                    {
                        parent.Parent.InsertBeforeSelf(table);
                        tableTextElement.Remove();
                    }
                }

                doc.MainDocumentPart.Document.Save();
            }

            // Chuyển đổi tệp tạm thời thành mảng byte
            byte[] fileBytes;
            // The bytes are read fully into memory before the delete so the response does not
            // depend on the temp file.
            using (var memoryStream = new MemoryStream())
            {
                using (var fileStream = new FileStream(tempFilePath, FileMode.Open, FileAccess.Read))
                {
                    fileStream.CopyTo(memoryStream);
                }
                fileBytes = memoryStream.ToArray();
            }

            // Xóa tệp tạm thời
            System.IO.File.Delete(tempFilePath);

            // Đặt tên tệp đầu ra với định dạng DOCX
            string outputFileName = "Chitietphieubau.docx";

            // Trả về tệp cho người dùng để tải xuống
            return File(fileBytes, "application/vnd.openxmlformats-officedocument.wordprocessingml.document", outputFileName);
        }
    }
}
