using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using brivotix.Models;
using System.Data.Entity;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.IO;
using DocumentFormat.OpenXml;
namespace brivotix.Controllers
{
    public partial class ThongTinBaoCaosController : Controller
    {
        /// <summary>
        /// Builds the congress report from the Word template: fills the header placeholders,
        /// replaces the "$table" marker with either the full ballot count ("all") or the elected
        /// list (any other value), and returns the file. The posted thongTinBaoCao and
        /// thongTinDaiHoi are overwritten by database lookups, so only the ids and selectionOption
        /// come from the request.
        /// </summary>
        [HttpPost]
        public ActionResult DanhSachTrungCu(ThongTinBaoCao thongTinBaoCao, ThongTinDaiHoi thongTinDaiHoi, int? iddaihoi ,int? idkhuvuc, string selectionOption)
        {

            // iddaihoi and idkhuvuc must both have values; .Value throws on null.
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

            // Đường dẫn đến tệp hiện có
            string templatePath = Server.MapPath("~/Content/test2.docx");

            // Đường dẫn đến tệp mới
            string newFilePath = Path.GetTempFileName();

            // Sao chép tệp hiện có sang đường dẫn mới
            System.IO.File.Copy(templatePath, newFilePath, true);

            // Mở tệp tin mới
            using (WordprocessingDocument doc = WordprocessingDocument.Open(newFilePath, true))
            {
                // Truy cập nội dung chính của tệp tin
                Body body = doc.MainDocumentPart.Document.Body;

                // Thay thế giá trị được cung cấp vào các phần đã đánh dấu trên tệp Word
                ReplaceText(body, "$HuyenUy", thongTinBaoCao.TenToChucDang ?? "");
                // A null field becomes an empty string, so the placeholder is cleared rather than
                // left in the document.
                ReplaceText(body, "$DaiHoi", thongTinBaoCao.DaiHoiLanThu ?? "");
                ReplaceText(body, "$thuky", thongTinBaoCao.ThuKy ?? "");
                ReplaceText(body, "$day", thongTinBaoCao.ThoiGian ?? "");
                ReplaceText(body, "$truongbankiemphieu", thongTinBaoCao.TruongBanKiemPhieu ?? "");
                // Only the first text run containing "$table" is replaced; a marker split across
                // runs is not found and no table is added.
                var textElement = body.Descendants<Text>().FirstOrDefault(t => t.Text.Contains("$table"));
                if (textElement != null)
                {
                    Table table;
                    if (selectionOption == "all")
                    {
                        table = KiemPhieuBauCu(iddaihoi, idkhuvuc);
                    }
                    else
                    {
                        table = DanhSachUCVTrungCu(iddaihoi, idkhuvuc);
                    }
                    // The table is inserted before the paragraph that holds the Text element, as a
                    // block of its own.
                    var parent = textElement.Parent;
                    if (parent != null)
                    {
                        // Chèn bảng trước phần tử chứa dấu hiệu "$table"
                        parent.Parent.InsertBeforeSelf(table);

                        // Xóa phần tử chứa dấu hiệu "$table"
                        textElement.Remove();
                    }
                }
                // Lưu tệp tin Word
                doc.MainDocumentPart.Document.Save();
            }


            // The file is read into memory first so the temp copy can be deleted before the
            // response is returned.
            byte[] fileBytes;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (FileStream fileStream = new FileStream(newFilePath, FileMode.Open, FileAccess.Read))
                {
                    fileStream.CopyTo(memoryStream);
                }

                // Đọc dữ liệu từ tệp tin Word trong MemoryStream
                fileBytes = memoryStream.ToArray();
            }

            // Xóa tệp tin tạm thời
            System.IO.File.Delete(newFilePath);
            // Tên của tệp xuất ra
            string fileName = "Danhsachtrungcu.docx";

            // Trả về tệp để tải xuống
            return File(fileBytes, "application/vnd.openxmlformats-officedocument.wordprocessingml.document", fileName);
        }
    }
}
