/*
 * Builds the minutes Word document for one congress and area and returns it as a download. It
 * loads the report, congress-info and congress rows plus member and candidate counts, copies the
 * bbt.docx template to a temp file, fills text markers, and swaps five table markers for tables
 * from UngCuVien, UyVien, PhanLoai, DanhSachUCVTrungCu and KiemPhieuBauCu, all keyed by the same
 * iddaihoi and idkhuvuc. Everything is edited inside one open WordprocessingDocument, which is
 * saved and closed before the temp file is read back into bytes and deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using brivotix.Models;
using PagedList;
using System.IO;
using System.Data;
using System.Data.Entity;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using Body = DocumentFormat.OpenXml.Wordprocessing.Body;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;

namespace brivotix.Controllers
{
    public partial class ThongTinBaoCaosController : Controller
    {
 
        public ActionResult BienBan(ThongTinBaoCao thongTinBaoCao, ThongTinDaiHoi thongTinDaiHoi,
                                  DaiHoi daiHoi,
                                   int? iddaihoi, int? idkhuvuc, int? soban)
        {
          
            // iddaihoi and idkhuvuc are read with .Value, and thongTinBaoCao, daiHoi and
            // thongTinDaiHoi are dereferenced below, so a missing id or row gives 404.
            if (iddaihoi == null || idkhuvuc == null)
            {
                return HttpNotFound();
            }
            thongTinDaiHoi = db.ThongTinDaiHois.FirstOrDefault(dh => dh.IdDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value);
            thongTinBaoCao = db.ThongTinBaoCaos.FirstOrDefault(bc => bc.IDDaiHoi == iddaihoi.Value && bc.KhuVuc == idkhuvuc.Value);
            daiHoi = db.DaiHois.FirstOrDefault(dh => dh.ID == iddaihoi.Value && dh.IDKhuVuc == idkhuvuc.Value);
            if (thongTinDaiHoi == null || thongTinBaoCao == null || daiHoi == null)
            {
                return HttpNotFound();
            }
            // These two counts go into the $SLUY and $CanBau markers, counting rows that match
            // both the congress id and the area.
            int SoLuongUyVien = db.UyViens.Where(dh => dh.IDDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value).Count();
            int SoLuongUngCuVien= db.UngCuViens.Where(dh => dh.IDDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value).Count();
            string templatePath = Server.MapPath("~/Content/bbt.docx");
            // GetTempFileName creates an empty file; the template is copied over it, and that
            // path is deleted afterwards.
            string tempFilePath = Path.GetTempFileName();

            // Sao chép file mẫu
            System.IO.File.Copy(templatePath, tempFilePath, true);

            byte[] fileBytes;
            string fileName;

            // The package is opened for editing on the temp copy, so the template on disk is never
            // changed; the using block must close before the file is read back, or the saved XML
            // may not be flushed to disk.
            using (WordprocessingDocument doc = WordprocessingDocument.Open(tempFilePath, true))
            {
                Body body = doc.MainDocumentPart.Document.Body;

                // Each null text field becomes an empty string, so a missing value leaves the
                // marker blanked rather than showing the marker name.
                ReplaceTextInRun(body, "$HuyenUy", thongTinBaoCao.DaiHoiLanThu ?? "");
                ReplaceTextInRun(body, "$DaiHoi", thongTinBaoCao.TenToChucDang ?? "");
                ReplaceTextInRun(body, "$NhiemKy", thongTinBaoCao.NhiemKy ?? "");
                // Quoted parts of the format are literal text, and dd, MM and yyyy give a
                // two-digit day, a two-digit month and a four-digit year; a null ThoiGian gives an
                // empty string.
                ReplaceTextInRun(body, "$NgayBauCu", daiHoi.ThoiGian?.ToString("'ngày 'dd' tháng 'MM' năm 'yyyy") ?? "");
                ReplaceTextInRun(body, "$thoigianbb", thongTinBaoCao.ThoiGianGhiBienBan ?? "");
                ReplaceTextInRun(body, "$CanBau", SoLuongUngCuVien.ToString());
                ReplaceTextInRun(body, "$SLUY", SoLuongUyVien.ToString());
                ReplaceTextInRun(body, "$truongbankiemphieu", thongTinBaoCao.TruongBanKiemPhieu ?? "");
                // Only the first Text containing the marker is replaced, and the table goes in
                // before the paragraph that holds it, so the marker should sit alone in its own
                // paragraph of the template.
                var ungCuVienText = body.Descendants<Text>()
                                   .FirstOrDefault(t => t.Text.Contains("$UngCuVien"));
                if (ungCuVienText != null)
                {
                    // A Text's parent is normally a Run, so parent.Parent is the paragraph, and
                    // the table is inserted before that paragraph; only the Text is removed, so
                    // the now-empty paragraph stays after the table.
                    Table ungCuVienTable = UngCuVien(iddaihoi, idkhuvuc);
                    var parent = ungCuVienText.Parent;
                    if (parent != null)
                    {
                        parent.Parent.InsertBeforeSelf(ungCuVienTable);
                        ungCuVienText.Remove();
                    }
                }

                // Thay thế "$uyvien"
                var uyVienText = body.Descendants<Text>()
                                   .FirstOrDefault(t => t.Text.Contains("$uyvien"));
                if (uyVienText != null)
                {
                    Table uyVienTable = UyVien(iddaihoi, idkhuvuc);
                    var parent = uyVienText.Parent;
                    if (parent != null)
                    {
                        parent.Parent.InsertBeforeSelf(uyVienTable);
                        uyVienText.Remove();
                    }
                }
                // Delegate counts fall back to "0" when null, while the ballot counts below fall
                // back to an empty string.
                ReplaceTextInRun(body, "$DaiBieuDuocTrieuTap", thongTinDaiHoi.TotalDelegates?.ToString() ?? "0");
                ReplaceTextInRun(body, "$DaiBieuDuDaiHoi", thongTinDaiHoi.DelegatesPresentOfficial?.ToString() ?? "0");
                ReplaceTextInRun(body, "$DaiBieuBiBacTuCach", thongTinDaiHoi.DelegatesDisqualified?.ToString() ?? "0");
                ReplaceTextInRun(body, "$DaiBieuVangMat", thongTinDaiHoi.DelegatesAbsent?.ToString() ?? "0");
                ReplaceTextInRun(body, "$DaiBieuCoMatKhiBauCu", thongTinDaiHoi.DelegatesPresentDuringVoting?.ToString() ?? "0");
                ReplaceTextInRun(body, "$SoPhieuPhatRa", thongTinDaiHoi.SoPhieuPhatRa?.ToString() ?? "");
                ReplaceTextInRun(body, "$SoPhieuThuVao", thongTinDaiHoi.SoPhieuThuVao?.ToString() ?? "");
                ReplaceTextInRun(body, "$SoPhieuHopLe", thongTinDaiHoi.SoPhieuHopLe?.ToString() ?? "");
                ReplaceTextInRun(body, "$SoPhieuKhongHopLe", thongTinDaiHoi.SoPhieuKhongHopLe?.ToString() ?? "");
                // This row is looked up by the same congress and area pair as thongTinDaiHoi; if
                // it is missing, soLuongCanBau becomes 0.
                var thongTinDaiHoi1 = db.ThongTinDaiHois.FirstOrDefault(dh => dh.IdDaiHoi == iddaihoi && dh.KhuVuc == idkhuvuc);

                int soLuongCanBau = thongTinDaiHoi1?.NumberOfVoters ?? 0;

                var soLuongPhieuDu =0;
                // When NumberOfVoters is 0 or missing, no ballot counts as complete, so every
                // ballot ends up in the short count below.
                if (soLuongCanBau > 0)
                {
                    // Rows sharing a ballot ID form one ballot, and a ballot is complete when its
                    // checked rows equal soLuongCanBau. For example, with 3 seats, a ballot with 3
                    // checked rows counts and one with 2 does not.
                    soLuongPhieuDu = db.PhieuBaus
                       .Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc)
                       .GroupBy(pb => pb.ID)
                       .Count(g => g.Count(p => p.IsCheck == true) == soLuongCanBau);

                }

                
                ReplaceText(body, "$SoPhieuBauDuSoLuong", soLuongPhieuDu.ToString());

                // This counts distinct ballot IDs for the congress and area whatever their checked
                // rows, giving the total that the complete ballots are subtracted from.
                var tongSoPhieuBau= db.PhieuBaus .Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc).GroupBy(pb => pb.ID).Count();

                // For example, 10 ballots with 7 complete gives 3 short ballots.
                var soLuongPhieuThieu = tongSoPhieuBau - soLuongPhieuDu;

                ReplaceText(body, "$SoPhieuBauThieuSoLuong", soLuongPhieuThieu.ToString());
                var phieubauthieuText = body.Descendants<Text>()
                   .FirstOrDefault(t => t.Text.Contains("$PhieuBauThieu"));
                if (phieubauthieuText != null)
                {
                    // The classification table from PhanLoai takes the place of the $PhieuBauThieu
                    // marker, placed the same way as the candidate and member tables.
                    Table phanLoaiTable = PhanLoai(iddaihoi, idkhuvuc);
                    var parent = phieubauthieuText.Parent;
                    if (parent != null)
                    {
                        parent.Parent.InsertBeforeSelf(phanLoaiTable);
                        phieubauthieuText.Remove();
                    }
                }

                var danhsachtrungcuText = body.Descendants<Text>()
                 .FirstOrDefault(t => t.Text.Contains("$danhsachtrungcu"));
                if (danhsachtrungcuText != null)
                {
                    // The elected-candidate table goes before the paragraph holding
                    // $danhsachtrungcu.
                    Table danhsachungcuvientrungcu = DanhSachUCVTrungCu(iddaihoi, idkhuvuc);
                    var parent = danhsachtrungcuText.Parent;
                    if (parent != null)
                    {
                        parent.Parent.InsertBeforeSelf(danhsachungcuvientrungcu);
                        danhsachtrungcuText.Remove();
                    }
                }

                // This checks kiemphieuText again below rather than parent, so a marker
                // with no parent would not be guarded the way the other tables are.
                var kiemphieuText = body.Descendants<Text>()
                .FirstOrDefault(t => t.Text.Contains("$KiemPhieu"));
                if (kiemphieuText != null)
                {
                    // The vote-count table from KiemPhieuBauCu replaces the $KiemPhieu marker.
                    Table kiemphieubaucu = KiemPhieuBauCu(iddaihoi, idkhuvuc);
                    var parent = kiemphieuText.Parent;
                    if (kiemphieuText != null)
                    {
                        parent.Parent.InsertBeforeSelf(kiemphieubaucu);
                        kiemphieuText.Remove();
                    }
                }
                // The $soban marker is filled last; when soban is null it is blanked.
                ReplaceTextInRun(body, "$soban", soban != null ? soban.Value.ToString() : "");
                // Lưu thay đổi
                doc.MainDocumentPart.Document.Save();
            }

            // Đọc lại file Word để trả về cho người dùng
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // This runs after the WordprocessingDocument is disposed, so it reads the fully
                // saved document from the temp file.
                using (FileStream fileStream = new FileStream(tempFilePath, FileMode.Open, FileAccess.Read))
                {
                    fileStream.CopyTo(memoryStream);
                }

                fileBytes = memoryStream.ToArray();
            }

            // Xoá file tạm
            System.IO.File.Delete(tempFilePath);

            // The download name is fixed and does not include the congress or area ids.
            fileName = $"BienBan.docx";

            // Trả về file Word cho người dùng
            return File(fileBytes, "application/vnd.openxmlformats-officedocument.wordprocessingml.document", fileName);
        }
    }
}
