using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using brivotix.Models;

namespace brivotix.Controllers
{
    public partial class ThongTinBaoCaosController : Controller
    {
        /// <summary>
        /// Builds the minutes report from the khaibaodangvien.docx template for one congress and
        /// area. Returns it as a Word file. Every lookup below requires both iddaihoi and idkhuvuc;
        /// a null for either gives 404.
        /// </summary>
        public ActionResult KhaiBaoDangVien(ThongTinBaoCao thongTinBaoCao, ThongTinDaiHoi thongTinDaiHoi, DaiHoi daiHoi, int? iddaihoi, int? idkhuvuc)
        {
            if (iddaihoi == null || idkhuvuc == null)
            {
                return HttpNotFound();
            }
            // The three lookups may return null. thongTinBaoCao, daiHoi and thongTinDaiHoi are
            // dereferenced below, so a missing row gives 404.
            thongTinDaiHoi = db.ThongTinDaiHois.FirstOrDefault(dh => dh.IdDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value);
            thongTinBaoCao = db.ThongTinBaoCaos.FirstOrDefault(bc => bc.IDDaiHoi == iddaihoi.Value && bc.KhuVuc == idkhuvuc.Value);
            daiHoi = db.DaiHois.FirstOrDefault(dh => dh.ID == iddaihoi.Value && dh.IDKhuVuc == idkhuvuc.Value);
            if (thongTinDaiHoi == null || thongTinBaoCao == null || daiHoi == null)
            {
                return HttpNotFound();
            }
            int uyvien = db.UyViens.Where(dh => dh.IDDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value).Count();
            // Đường dẫn đến tệp tin mẫu
            string pathToTemplate = Server.MapPath("~/Content/khaibaodangvien.docx");

            // Đường dẫn tệp tin tạm thời
            string pathToDocument = Path.GetTempFileName();

            // Sao chép tệp mẫu vào tệp tạm thời
            System.IO.File.Copy(pathToTemplate, pathToDocument, true);
            byte[] fileBytes;
            string fileName;

            // Mở tệp Word từ đường dẫn tạm thời
            using (WordprocessingDocument doc = WordprocessingDocument.Open(pathToDocument, true))
            {
                // Lấy phần Body của tài liệu
                Body body = doc.MainDocumentPart.Document.Body;

                // Placeholders are replaced in document order. Names that share a prefix, such as
                // $SoPhieuBauDuSoLuong and $SoPhieuBauThieuSoLuong, depend on how ReplaceText
                // matches.
                ReplaceTextInRun(body, "$HuyenUy", thongTinBaoCao.DaiHoiLanThu ?? "");
                ReplaceTextInRun(body, "$DaiHoi", thongTinBaoCao.TenToChucDang ?? "");
                ReplaceText(body, "$NhiemKy", thongTinBaoCao.NhiemKy ?? "");
                ReplaceText(body, "$NgayBauCu", daiHoi.ThoiGian?.ToString("dd/MM/yyyy")?? "");
                ReplaceText(body, "$ThoiGianGhiBienBan", thongTinBaoCao.ThoiGianGhiBienBan ?? "");
                ReplaceText(body, "$SoLuongCanBau",thongTinDaiHoi.NumberOfVoters?.ToString()?? "0");

                ReplaceText(body, "$SoLuongUyVien", uyvien.ToString());

                ReplaceTextInRun(body, "$truongbankiemphieu", thongTinBaoCao.TruongBanKiemPhieu ?? "");
                // Only the first Text holding $uyvien is replaced. The built element goes in
                // before that Text's paragraph, then the placeholder is removed, so a second
                // occurrence stays as literal text.
                Text itemToReplace = body.Descendants<Text>().FirstOrDefault(t => t.Text.Contains("$uyvien"));

                if (itemToReplace != null)
                {

                    // Xây dụng lại
                    var newElement = UyVien(iddaihoi, idkhuvuc);


                    // Chèn phần tử mới vào gần phần tử cần thay thế
                    var parent = itemToReplace.Parent;
                    // A Text taken from Descendants always has a parent. The check just keeps the
                    // insert from failing.
                    if (parent != null)
                    {
                        parent.Parent.InsertBeforeSelf(newElement);
                        itemToReplace.Remove();
                    }
                }

                ReplaceText(body, "$TongSoDaiBieuDuocTrieuTap", thongTinDaiHoi.TotalDelegates?.ToString() ?? "0");
                ReplaceText(body, "$DangVien1", thongTinDaiHoi.DelegatesPresent?.ToString() ?? "0");
                ReplaceText(body, "$TongSoDaiBieuDuDaiHoi", thongTinDaiHoi.DelegatesPresentOfficial?.ToString() ?? "0");
                ReplaceText(body, "$DangVien2", thongTinDaiHoi.OfficialDelegatesPresent?.ToString() ?? "0");
                ReplaceText(body, "$SoDaiBieuBiBacTuCach", thongTinDaiHoi.DelegatesDisqualified?.ToString() ?? "0");
                ReplaceText(body, "$DangVien3", thongTinDaiHoi.OfficialDelegatesDisqualified?.ToString() ?? "0");
                ReplaceText(body, "$SoDaiBieuVangMat", thongTinDaiHoi.DelegatesAbsent?.ToString() ?? "0");
                ReplaceText(body, "$DangVien4", thongTinDaiHoi.OfficialDelegatesAbsent?.ToString() ?? "0");
                ReplaceText(body, "$SoDaiBieuCoMatKhiBauCu", thongTinDaiHoi.DelegatesPresentDuringVoting?.ToString() ?? "0");
                ReplaceText(body, "$DangVien5", thongTinDaiHoi.OfficialDelegatesPresentDuringVoting?.ToString() ?? "0");

                // Đếm và thay thế số lượng phiếu
                ReplaceText(body, "$SoPhieuPhatRa", thongTinDaiHoi.SoPhieuPhatRa?.ToString() ?? "");
                ReplaceText(body, "$SoPhieuThuVao", thongTinDaiHoi.SoPhieuThuVao?.ToString() ?? "");
                ReplaceText(body, "$SoPhieuHopLe", thongTinDaiHoi.SoPhieuHopLe?.ToString() ?? "");
                ReplaceText(body, "$SoPhieuKhongHopLe", thongTinDaiHoi.SoPhieuKhongHopLe?.ToString() ?? "");

                // This reads the same row as thongTinDaiHoi above. Here a missing row yields 0
                // seats instead of throwing.
                var thongtindaihoi = db.ThongTinDaiHois
                            .FirstOrDefault(dh => dh.IdDaiHoi == iddaihoi && dh.KhuVuc == idkhuvuc);
                int soLuongCanBau = 0;
                if (thongtindaihoi != null)
                {

                    soLuongCanBau = thongtindaihoi.NumberOfVoters ?? 0;

                }

                // Đếm số lượng phiếu bầu mà các phiếu bầu có ID giống nhau phải có số lượng bằng với số lượng cần bầu
                int soLuongPhieuBauDuSoLuong = 0;

                // With no seat count set, no ballot can be full, so every ballot group is reported
                // as short.
                if (soLuongCanBau > 0)
                {
                    // A ballot is all PhieuBau rows sharing one ID. It counts as full only when
                    // exactly soLuongCanBau of its rows are checked, so 5 seats with 4 or 6 ticks
                    // are both counted as short.
                    soLuongPhieuBauDuSoLuong = db.PhieuBaus
                        .Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc)
                        .GroupBy(pb => pb.ID)
                        .Where(g => g.Count(p => p.IsCheck) == soLuongCanBau) // Chỉ lấy nhóm có số lượng phiếu bầu bằng số lượng cần bầu
                        .Count();
                }

                // Thay thế số lượng phiếu bầu đủ trong tài liệu
                ReplaceText(body, "$SoPhieuBauDuSoLuong", soLuongPhieuBauDuSoLuong.ToString());

                // Đếm tổng số nhóm phiếu bầu
                int tongSoNhomPhieuBau = db.PhieuBaus
                    .Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc)
                    .GroupBy(pb => pb.ID)
                    .Count();

                // Tính số lượng phiếu bầu còn thiếu
                int soPhieuBauThieuSoLuong = tongSoNhomPhieuBau - soLuongPhieuBauDuSoLuong;

                // Thay thế số lượng phiếu bầu còn thiếu trong tài liệu
                ReplaceText(body, "$SoPhieuBauThieuSoLuong", soPhieuBauThieuSoLuong.ToString());

                // Same pattern as $uyvien: the classification table from PhanLoai takes the place
                // of the first $PhieuBauThieu.
                var textElement = body.Descendants<Text>().FirstOrDefault(t => t.Text.Contains("$PhieuBauThieu"));
                if (textElement != null)
                {
                    // Xây dụng lại
                    var newElement = PhanLoai(iddaihoi, idkhuvuc);

                    // Chèn phần tử mới vào gần phần tử cần thay thế
                    var parent = textElement.Parent;
                    if (parent != null)
                    {
                        parent.Parent.InsertBeforeSelf(newElement);
                        textElement.Remove();
                    }
                }
                // Lưu tài liệu đã được thay thế
                doc.MainDocumentPart.Document.Save();
            }


            // The temp file is read back only after the using block has saved and closed the
            // package, so the bytes are complete.
            using (var returnStream = new System.IO.MemoryStream())
            {
                using (var fileStream = new System.IO.FileStream(pathToDocument, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    fileStream.CopyTo(returnStream);
                }
                fileBytes = returnStream.ToArray();
            }
            // The temp file is deleted only on success. An exception earlier leaves it in the temp
            // folder.
            System.IO.File.Delete(pathToDocument);
            fileName = "KhaiBaoDangVien.docx";
        return File(fileBytes, "application/vnd.openxmlformats-officedocument.wordprocessingml.document", fileName);
        }
    }
}
