using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using brivotix.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace brivotix.Controllers
{
    public partial class ThongTinBaoCaosController : Controller
    {
        /// <summary>
        /// The model-bound arguments are overwritten from the database below. A missing iddaihoi or
        /// idkhuvuc, or a missing row, gives 404.
        /// </summary>
        public ActionResult KhaiBaoDangVienView(ThongTinBaoCao thongTinBaoCao, ThongTinDaiHoi thongTinDaiHoi, DaiHoi daiHoi, int? iddaihoi, int? idkhuvuc)
        {
            if (iddaihoi == null || idkhuvuc == null)
            {
                return HttpNotFound();
            }
            // Lấy trực tiếp từ database vào các biến đã có
            thongTinDaiHoi = db.ThongTinDaiHois.FirstOrDefault(dh => dh.IdDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value);
            // FirstOrDefault returns null when no row matches, and the property reads below would
            // then throw.
            thongTinBaoCao = db.ThongTinBaoCaos.FirstOrDefault(bc => bc.IDDaiHoi == iddaihoi.Value && bc.KhuVuc == idkhuvuc.Value);
            daiHoi = db.DaiHois.FirstOrDefault(dh => dh.ID == iddaihoi.Value && dh.IDKhuVuc == idkhuvuc.Value);
            if (thongTinDaiHoi == null || thongTinBaoCao == null || daiHoi == null)
            {
                return HttpNotFound();
            }

            // Đếm số lượng ủy viên một cách đồng bộ (không cần ToList)
            int SoLuongUyVien = db.UyViens.Where(dh => dh.IDDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value).Count();

            // Đường dẫn file gốc
            string sourcePath = Server.MapPath("~/Content/khaibaodangvien.docx");

            // Tạo tranh file Word tạm thời
            string tempFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
            // Edits go to a temp copy so the shared template in Content stays unchanged for later
            // requests.
            System.IO.File.Copy(sourcePath, tempFilePath, true);

            // Bắt đầu thao tác thay thế văn bản bằng DocumentFormat.OpenXml
            using (WordprocessingDocument document = WordprocessingDocument.Open(tempFilePath, true))
            {
                Body body = document.MainDocumentPart.Document.Body;

                // Thực hiện thay thế các placeholder dùng OpenXML
                ReplaceTextInRun(body, "$HuyenUy", thongTinBaoCao.DaiHoiLanThu ?? "");
                ReplaceTextInRun(body, "$DaiHoi", thongTinBaoCao.TenToChucDang ?? "");
                ReplaceText(body, "$NhiemKy", thongTinBaoCao.NhiemKy ?? "");
                // The date is written as day/month/year. A meeting with no time leaves the field
                // blank.
                ReplaceText(body, "$NgayBauCu", daiHoi.ThoiGian?.ToString("dd/MM/yyyy") ?? "");
                ReplaceText(body, "$ThoiGianGhiBienBan", thongTinBaoCao.ThoiGianGhiBienBan ?? "");
                // Delegate counts fall back to "0" when unset, while the ballot counts further
                // down fall back to an empty string.
                ReplaceText(body, "$SoLuongCanBau", thongTinDaiHoi.NumberOfVoters?.ToString() ?? "0");
                ReplaceText(body, "$SoLuongUyVien", SoLuongUyVien.ToString());
                ReplaceTextInRun(body, "$truongbankiemphieu", thongTinBaoCao.TruongBanKiemPhieu ?? "");

                // Thay cụm $uyvien bằng bảng Ủy viên
                var uyVienPlaceholder = body.Descendants<Text>()
                                           .FirstOrDefault(t => t.Text.Contains("$uyvien"));
                // Only the first Text containing the marker is replaced. The table goes in before
                // the marker's paragraph, and any other text in that node is dropped with it.
                if (uyVienPlaceholder != null)
                {
                    Table tbl = UyVien(iddaihoi, idkhuvuc);
                    OpenXmlElement parent = uyVienPlaceholder.Parent;
                    if (parent != null)
                    {
                        parent.Parent.InsertBeforeSelf(tbl);
                        uyVienPlaceholder.Remove();
                    }
                }

                ReplaceText(body, "$TongSoDaiBieuDuocTrieuTap",
                    thongTinDaiHoi.TotalDelegates?.ToString() ?? "0");
                ReplaceText(body, "$DangVien1",
                    thongTinDaiHoi.DelegatesPresent?.ToString() ?? "0");
                ReplaceText(body, "$TongSoDaiBieuDuDaiHoi",
                    thongTinDaiHoi.DelegatesPresentOfficial?.ToString() ?? "0");
                ReplaceText(body, "$DangVien2",
                    thongTinDaiHoi.OfficialDelegatesPresent?.ToString() ?? "0");
                ReplaceText(body, "$SoDaiBieuBiBacTuCach",
                    thongTinDaiHoi.DelegatesDisqualified?.ToString() ?? "0");
                ReplaceText(body, "$DangVien3",
                    thongTinDaiHoi.OfficialDelegatesDisqualified?.ToString() ?? "0");
                ReplaceText(body, "$SoDaiBieuVangMat",
                    thongTinDaiHoi.DelegatesAbsent?.ToString() ?? "0");
                ReplaceText(body, "$DangVien4",
                    thongTinDaiHoi.OfficialDelegatesAbsent?.ToString() ?? "0");
                ReplaceText(body, "$SoDaiBieuCoMatKhiBauCu",
                    thongTinDaiHoi.DelegatesPresentDuringVoting?.ToString() ?? "0");
                ReplaceText(body, "$DangVien5",
                    thongTinDaiHoi.OfficialDelegatesPresentDuringVoting?.ToString() ?? "0");
                ReplaceText(body, "$SoPhieuPhatRa",
                    thongTinDaiHoi.SoPhieuPhatRa?.ToString() ?? "");
                ReplaceText(body, "$SoPhieuThuVao",
                    thongTinDaiHoi.SoPhieuThuVao?.ToString() ?? "");
                ReplaceText(body, "$SoPhieuHopLe",
                    thongTinDaiHoi.SoPhieuHopLe?.ToString() ?? "");
                ReplaceText(body, "$SoPhieuKhongHopLe",
                    thongTinDaiHoi.SoPhieuKhongHopLe?.ToString() ?? "");

                // Tính số phiếu bầu đủ và thiếu
                var thongTin = db.ThongTinDaiHois
                                .FirstOrDefault(dh => dh.IdDaiHoi == iddaihoi && dh.KhuVuc == idkhuvuc);
                int soLuongCanBau = thongTin?.NumberOfVoters ?? 0;

                int soPhieuBauDu = 0;
                // With nothing to elect, no ballot is counted as full, so every ballot lands in
                // the short count.
                if (soLuongCanBau > 0)
                {
                    // Rows are grouped by ballot ID. A ballot counts as full only when its checked
                    // rows exactly equal the number to elect. For example, with 5 to elect, a
                    // ballot with 5 checked rows counts, while 4 or 6 do not.
                    soPhieuBauDu = db.PhieuBaus
                        .Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc)
                        .GroupBy(pb => pb.ID)
                        .Count(g => g.Count(p => p.IsCheck) == soLuongCanBau);
                }
                ReplaceText(body, "$SoPhieuBauDuSoLuong", soPhieuBauDu.ToString());

                // This counts distinct ballot IDs for the meeting, which is the total ballots
                // cast.
                int tongSoPhieuBau = db.PhieuBaus
                                               .Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc)
                                               .GroupBy(pb => pb.ID)
                                               .Count();
                // Every ballot that is not full, including one with too many checks, is reported
                // as short. For example, 40 ballots with 33 full gives 7.
                int soPhieuBauThieuSoLuong = tongSoPhieuBau - soPhieuBauDu;
                ReplaceText(body, "$SoPhieuBauThieuSoLuong", soPhieuBauThieuSoLuong.ToString());

                // Thay thế placeholder $PhieuBauThieu
                var phieuBauThieuPlaceholder = body.Descendants<Text>()
                                                  .FirstOrDefault(t => t.Text.Contains("$PhieuBauThieu"));
                // If the template lacks this marker, no incomplete-ballot table is built.
                if (phieuBauThieuPlaceholder != null)
                {
                    Table tbl = PhanLoai(iddaihoi, idkhuvuc);
                    OpenXmlElement parent = phieuBauThieuPlaceholder.Parent;
                    if (parent != null)
                    {
                        parent.Parent.InsertBeforeSelf(tbl);
                        phieuBauThieuPlaceholder.Remove();
                    }
                }

                // Lưu file Word
                document.MainDocumentPart.Document.Save();
            }

            // Sau khi xử lý xong, bây giờ chuyển tệp docx thành pdf dùng COM Interop (nếu cần PDF)
            var wordApp = new Microsoft.Office.Interop.Word.Application();
            try
            {
                // Mở file docx và xuất ra PDF
                var doc = wordApp.Documents.Open(tempFilePath);
                // The name is a fresh GUID so that ViewKhaiDangVienBao's name check passes and
                // concurrent requests never share a file.
                string pdfTempFilePath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.pdf");
                doc.SaveAs2(pdfTempFilePath, Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatPDF);
                doc.Close(Type.Missing);

                // Trả kết quả
                return RedirectToAction("ViewKhaiDangVienBao", new { filePath = pdfTempFilePath });
            }
            finally
            {
                // Word runs as a separate process. Without Quit, also when opening or saving
                // throws, each request leaves one running. The docx copy is no longer needed.
                wordApp.Quit(Type.Missing);
                System.IO.File.Delete(tempFilePath);
            }
        }

        /// <summary>
        /// The filePath value comes from the redirect query string, so it is validated before being
        /// read.
        /// </summary>
        public ActionResult ViewKhaiDangVienBao(string filePath)
        {
            if (!System.IO.File.Exists(filePath))
                return HttpNotFound();

            string fullPath = Path.GetFullPath(filePath);
            string tempDir = Path.GetFullPath(Path.GetTempPath());
            string fileName = Path.GetFileName(fullPath);
            Guid reportId;
            // Accept only the shape of path KhaiBaoDangVienView writes: a file directly in the temp
            // folder, with a .pdf extension and a GUID as its name. Any other path returns 404.
            if (string.IsNullOrEmpty(fileName)
                || !string.Equals(fullPath, Path.Combine(tempDir, fileName), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetExtension(fileName), ".pdf", StringComparison.OrdinalIgnoreCase)
                || !Guid.TryParse(Path.GetFileNameWithoutExtension(fileName), out reportId))
                return HttpNotFound();

            ViewBag.Title = "Khai báo thông tin cuộc bầu cử";
            var fileBytes = System.IO.File.ReadAllBytes(fullPath);
            return File(fileBytes, "application/pdf");
        }
    }
}
