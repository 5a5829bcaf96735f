using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Office.Interop.Word;
using brivotix.Models;
using Application = Microsoft.Office.Interop.Word.Application;
using System.Web.Mvc;
using System.Data.Entity.Infrastructure;
using JustificationValues = DocumentFormat.OpenXml.Wordprocessing.JustificationValues;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;

namespace brivotix.Controllers
{
    public partial class ThongTinBaoCaosController : Controller
    {
        public ActionResult BienBanView(ThongTinBaoCao thongTinBaoCao,
            ThongTinDaiHoi thongTinDaiHoi, DaiHoi daiHoi, int? iddaihoi, int? idkhuvuc, int? soban)
        {
            if (iddaihoi == null || idkhuvuc == null)
            {
                return HttpNotFound();
            }
            thongTinDaiHoi =
                db.ThongTinDaiHois.FirstOrDefault(dh => dh.IdDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value);
            thongTinBaoCao =
                db.ThongTinBaoCaos.FirstOrDefault(bc => bc.IDDaiHoi == iddaihoi.Value && bc.KhuVuc == idkhuvuc.Value);
            daiHoi = db.DaiHois.FirstOrDefault(dh => dh.ID == iddaihoi.Value && dh.IDKhuVuc == idkhuvuc.Value);
            if (thongTinDaiHoi == null || thongTinBaoCao == null || daiHoi == null)
            {
                return HttpNotFound();
            }
            var soLuongUyVien = db.UyViens.Where(dh => dh.IDDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value)
                .Count();
            var soLuongUngCuVien = db.UngCuViens.Where(dh => dh.IDDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value)
                .Count();



            // Đường dẫn tới file Word mẫu
            var templatePath = Server.MapPath("~/Content/bbt.docx");
            var tempFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx"); // Đổi đuôi file để dễ kiểm tra

            // Sao chép file Word mẫu để xử lý (để không làm thay đổi file gốc)
            System.IO.File.Copy(templatePath, tempFilePath, true);

            // Mở file Word và thay thế các thẻ
            using (WordprocessingDocument document = WordprocessingDocument.Open(tempFilePath, true))
            {
                Body body1 = document.MainDocumentPart.Document.Body;
                ReplaceTextInRun(body1, "$HuyenUy", thongTinBaoCao.DaiHoiLanThu ?? "");
                ReplaceTextInRun(body1, "$DaiHoi", thongTinBaoCao.TenToChucDang ?? "");
                ReplaceTextInRun(body1, "$NhiemKy", thongTinBaoCao.NhiemKy ?? "");
                ReplaceTextInRun(body1, "$NgayBauCu", daiHoi.ThoiGian?.ToString("'ngày 'dd' tháng 'MM' năm 'yyyy") ?? "");
                ReplaceTextInRun(body1, "$thoigianbb", thongTinBaoCao.ThoiGianGhiBienBan ?? "");
                ReplaceTextInRun(body1, "$CanBau", soLuongUngCuVien.ToString());
                ReplaceTextInRun(body1, "$SLUY", soLuongUyVien.ToString());

                ReplaceTextInRun(body1, "$truongbankiemphieu", thongTinBaoCao.TruongBanKiemPhieu ?? "");

                var ungCuVienText = body1.Descendants<Text>()
                    .FirstOrDefault(t => t.Text.Contains("$UngCuVien"));
                if (ungCuVienText != null)
                {
                    var tableChoThamVan = UngCuVien(iddaihoi, idkhuvuc);

                    // Thêm bảng vào vị trí của thẻ $UngCuVien

                    var parent = ungCuVienText.Parent;
                    if (parent != null)
                    {
                        parent.Parent.InsertBeforeSelf(tableChoThamVan);
                        // Xóa thẻ $UngCuVien sau khi thay thế
                        ungCuVienText.Remove();
                    }
                }

                var uyVienText =
                    body1.Descendants<Text>().FirstOrDefault(t => t.Text.Contains("$uyvien"));


                if (uyVienText != null)
                {
                    var tableChoThamVan = UyVien(iddaihoi, idkhuvuc);

                    // Thêm bảng vào vị trí của thẻ $uyvien

                    var parent = uyVienText.Parent;
                    if (parent != null)
                    {
                        parent.Parent.InsertBeforeSelf(tableChoThamVan);
                        // Xóa thẻ $uyvien sau khi thay thế
                        uyVienText.Remove();
                    }
                }

                ReplaceTextInRun(body1, "$DaiBieuDuocTrieuTap",
                    thongTinDaiHoi.TotalDelegates?.ToString() ?? "0");
                ReplaceTextInRun(body1, "$DaiBieuDuDaiHoi",
                    thongTinDaiHoi.DelegatesPresentOfficial?.ToString() ?? "0");
                ReplaceTextInRun(body1, "$DaiBieuBiBacTuCach",
                    thongTinDaiHoi.DelegatesDisqualified?.ToString() ?? "0");
                ReplaceTextInRun(body1, "$DaiBieuVangMat", thongTinDaiHoi.DelegatesAbsent?.ToString() ?? "0");
                ReplaceTextInRun(body1, "$DaiBieuCoMatKhiBauCu",
                    thongTinDaiHoi.DelegatesPresentDuringVoting?.ToString() ?? "0");
                ReplaceTextInRun(body1, "$SoPhieuPhatRa", thongTinDaiHoi.SoPhieuPhatRa?.ToString() ?? "");
                ReplaceTextInRun(body1, "$SoPhieuThuVao", thongTinDaiHoi.SoPhieuThuVao?.ToString() ?? "");
                ReplaceTextInRun(body1, "$SoPhieuHopLe", thongTinDaiHoi.SoPhieuHopLe?.ToString() ?? "");
                ReplaceTextInRun(body1, "$SoPhieuKhongHopLe", thongTinDaiHoi.SoPhieuKhongHopLe?.ToString() ?? "");



                ThongTinDaiHoi thongTinDaiHoi1 = db.ThongTinDaiHois
                    .FirstOrDefault(dh => dh.IdDaiHoi == iddaihoi && dh.KhuVuc == idkhuvuc);

                int soLuongCanBau = 0;
                if (thongTinDaiHoi1 != null)
                {
                    soLuongCanBau = thongTinDaiHoi1.NumberOfVoters.GetValueOrDefault();
                }

                int soPhieuBauDuSoLuong = 0;
                if (soLuongCanBau > 0)
                {
                    soPhieuBauDuSoLuong = db.PhieuBaus
                        .Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc)
                        .GroupBy(pb => pb.ID)
                        .Count(g => g.Count(p => p.IsCheck) == soLuongCanBau);
                }

                ReplaceText(body1, "$SoPhieuBauDuSoLuong", soPhieuBauDuSoLuong.ToString());

                // Đếm số lượng phiếu bầu thiếu số lượng
                int soPhieuBauThieuSoLuong =
                    db.PhieuBaus.Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc).GroupBy(pb => pb.ID)
                        .Count() - soPhieuBauDuSoLuong;
                ReplaceText(body1, "$SoPhieuBauThieuSoLuong", soPhieuBauThieuSoLuong.ToString());



                // Tìm vị trí của thẻ $PhieuBauThieu
                var textElementPhieuBauThieu =
                    body1.Descendants<Text>().FirstOrDefault(t => t.Text.Contains("$PhieuBauThieu"));
                if (textElementPhieuBauThieu != null)
                {
                    var tablePhieuBauThieu = PhanLoai(iddaihoi, idkhuvuc);

                    // Thêm bảng vào vị trí của thẻ $PhieuBauThieu
                    var parent = textElementPhieuBauThieu.Parent;
                    if (parent != null)
                    {
                        parent.Parent.InsertBeforeSelf(tablePhieuBauThieu);
                        // Xóa thẻ $PhieuBauThieu sau khi thay thế
                        textElementPhieuBauThieu.Remove();
                    }
                }

                // Tìm vị trí của thẻ $danhsachtrungcu
                var danhSachTrungCuText =
                    body1.Descendants<Text>().FirstOrDefault(t => t.Text.Contains("$danhsachtrungcu"));
                if (danhSachTrungCuText != null)
                {
                    var danhSachTrungCuTable = DanhSachUCVTrungCu(iddaihoi, idkhuvuc);

                    // Thêm bảng vào vị trí của thẻ $danhsachtrungcu
                    var parent = danhSachTrungCuText.Parent;
                    if (parent != null)
                    {
                        parent.Parent.InsertBeforeSelf(danhSachTrungCuTable);
                        // Xóa thẻ $danhsachtrungcu sau khi thay thế
                        danhSachTrungCuText.Remove();
                    }
                }


                //Tim vi tri cua the $KiemPhieu
                var textKiemPhieu =
                    body1.Descendants<Text>().FirstOrDefault(t => t.Text.Contains("$KiemPhieu"));
                if (textKiemPhieu != null)
                {
                    var tableKiemPhieu = KiemPhieuBauCu(iddaihoi, idkhuvuc);
                    var parent = textKiemPhieu.Parent;
                    if (textKiemPhieu != null)
                    {
                        parent.Parent.InsertBeforeSelf(tableKiemPhieu);
                        textKiemPhieu.Remove();
                    }
                }

                ReplaceTextInRun(body1, "$soban", soban?.ToString() ?? "");
                // Lưu lại các thay đổi
                document.MainDocumentPart.Document.Save();

            }


            // Khởi tạo đối tượng Word Application

            Application wordApp = new Application();
            try
            {
                Microsoft.Office.Interop.Word.Documents wordDocuments = wordApp.Documents;
                Microsoft.Office.Interop.Word.Document doc = wordDocuments.Open(tempFilePath);
                string pdfPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.pdf");

                // Lưu tài liệu dưới dạng PDF
                doc.SaveAs2(pdfPath, WdSaveFormat.wdFormatPDF);
                doc.Close(); // Đóng tài liệu Word

                // Chuyển hướng tới trang ViewBienBan với filePath là đường dẫn file PDF
                return RedirectToAction("ViewBienBan", new { filePath = pdfPath });
            }
            finally
            {
                // Thoát khỏi Word, cả khi mở hoặc lưu bị lỗi, và xóa bản sao Word tạm thời
                wordApp.Quit();
                System.IO.File.Delete(tempFilePath);
            }
        }


        public ActionResult ViewBienBan(string filePath)
        {
            // Only a GUID-named .pdf directly in the temp folder, as the view actions write it,
            // is served.
            Guid reportId;
            if (!Guid.TryParse(Path.GetFileNameWithoutExtension(filePath ?? ""), out reportId))
            {
                return HttpNotFound();
            }
            filePath = Path.Combine(Path.GetTempPath(), reportId + ".pdf");
            // Kiểm tra nếu file không tồn tại
            if (!System.IO.File.Exists(filePath))
            {
                return HttpNotFound();
            }

            ViewBag.Title = "Biên bản"; // Thêm tiêu đề cho trang

            // Đọc file PDF và trả về nội dung
            byte[] fileBytes = System.IO.File.ReadAllBytes(filePath);
            return File(fileBytes, "application/pdf");
        }

    }
}
