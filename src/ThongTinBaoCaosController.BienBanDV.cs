/*
 * Fills a Word template with the vote-count minutes for one congress and area, then returns it as
 * a download. The template is copied to a temporary file, and placeholder markers in its body are
 * swapped for values read from the database. Some markers are replaced by whole tables, which
 * sibling methods of this partial controller build from the same two ids. Once the document is
 * saved, the file is read into memory and deleted, and the bytes are sent back.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Data.Entity;
using System.Web.Mvc;
using brivotix.Models;
namespace brivotix.Controllers
{
    public partial class ThongTinBaoCaosController : Controller
    {
        /// <summary>
        /// Builds the vote-count minutes for one congress and area by filling the bbtdv.docx
        /// template and returns it as a download; a null iddaihoi or idkhuvuc gives 404.
        /// </summary>
        public ActionResult BienBanDV(ThongTinBaoCao thongTinBaoCao, ThongTinDaiHoi thongTinDaiHoi, DaiHoi daiHoi, int? iddaihoi, int? idkhuvuc, int? soban)
        {
            if (iddaihoi == null || idkhuvuc == null)
            {
                return HttpNotFound();
            }
            // The three bound parameters are overwritten by these lookups; if no matching row
            // exists, there is nothing to fill the minutes with.
            thongTinDaiHoi = db.ThongTinDaiHois.FirstOrDefault(dh => dh.IdDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value);
            thongTinBaoCao = db.ThongTinBaoCaos.FirstOrDefault(bc => bc.IDDaiHoi == iddaihoi.Value && bc.KhuVuc == idkhuvuc.Value);
            daiHoi = db.DaiHois.FirstOrDefault(dh => dh.ID == iddaihoi.Value && dh.IDKhuVuc == idkhuvuc.Value);
            if (thongTinDaiHoi == null || thongTinBaoCao == null || daiHoi == null)
            {
                return HttpNotFound();
            }

            // These are row counts for the congress and area, not sums. They fill $SLUY and
            // $CanBau further down.
            int SoLuongUyVien = db.UyViens.Where(dh => dh.IDDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value).Count();
            int SoLuongUngCu = db.UngCuViens.Where(dh => dh.IDDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value).Count();
            string templatePath = Server.MapPath("~/Content/bbtdv.docx");
            // GetTempFileName creates an empty file; the template is copied over it, and that
            // path is deleted afterwards.
            string filepath = Path.GetTempFileName();
            System.IO.File.Copy(templatePath, filepath, true);
            // The package is opened for editing. Changes only reach the temp file through the Save
            // call and the disposal at the end of this block, and both must happen before the file
            // is read back.
            using (WordprocessingDocument doc = WordprocessingDocument.Open(filepath, true))
            {
                Body body = doc.MainDocumentPart.Document.Body;
                // Tìm kiếm và thay thế chuỗi
                ReplaceTextInRun(body, "$HuyenUy", thongTinBaoCao.DaiHoiLanThu ?? "");
                ReplaceTextInRun(body, "$DaiHoi", thongTinBaoCao.TenToChucDang ?? "");
                ReplaceTextInRun(body, "$NhiemKy", thongTinBaoCao.NhiemKy ?? "");
                // The quoted parts of the format are literal text. For example, 5 October 2020
                // gives "ngày 05 tháng 10 năm 2020". A null ThoiGian clears the marker.
                ReplaceTextInRun(body, "$NgayBauCu", daiHoi.ThoiGian?.ToString("'ngày 'dd' tháng 'MM' năm 'yyyy") ?? "");
                ReplaceTextInRun(body, "$thoigianbb", thongTinBaoCao.ThoiGianGhiBienBan ?? "");
                ReplaceTextInRun(body, "$CanBau", SoLuongUngCu.ToString());
                ReplaceTextInRun(body, "$SLUY", SoLuongUyVien.ToString());
                ReplaceTextInRun(body, "$truongbankiemphieu", thongTinBaoCao.TruongBanKiemPhieu ?? "");
                // Only the first Text element whose own text contains the whole marker is found.
                // If the marker is split across several Text elements, no table is inserted.
                Text textUCV = body.Descendants<Text>().FirstOrDefault(t => t.Text.Contains("$UngCuVien"));
                if (textUCV != null)
                {
                    Table table = UngCuVien(iddaihoi, idkhuvuc);
                    var parent = textUCV.Parent;
                    if (parent != null)
                    {
                        // The table is inserted before the paragraph that holds the marker, as a
                        // block of its own, not inside the marker's run.
                        parent.Parent.InsertBeforeSelf(table);
                        // Only the marker's Text element is removed. The paragraph that held it
                        // stays in place after the new table.
                        textUCV.Remove();
                    }
                }
                Text textUV = body.Descendants<Text>().FirstOrDefault(t => t.Text.Contains("$uyvien"));
                if (textUV != null)
                {
                    Table table1 = UyVien(iddaihoi, idkhuvuc);
                    var parent = textUV.Parent;
                    if (parent != null)
                    {
                        parent.Parent.InsertBeforeSelf(table1);
                        textUV.Remove();
                    }
                }
                //Đảng viên
                ReplaceTextInRun(body, "$DaiBieuDuocTrieuTap", thongTinDaiHoi.TotalDelegates?.ToString() ?? "0");
                ReplaceTextInRun(body, "$DangVien1", thongTinDaiHoi.DelegatesPresent?.ToString() ?? "0");
                ReplaceTextInRun(body, "$DaiBieuDuDaiHoi", thongTinDaiHoi.DelegatesPresentOfficial?.ToString() ?? "0");
                ReplaceTextInRun(body, "$DangVien2", thongTinDaiHoi.OfficialDelegatesPresent?.ToString() ?? "0");
                ReplaceTextInRun(body, "$DaiBieuBiBacTuCach", thongTinDaiHoi.DelegatesDisqualified?.ToString() ?? "0");
                ReplaceTextInRun(body, "$DangVien3", thongTinDaiHoi.OfficialDelegatesDisqualified?.ToString() ?? "0");
                ReplaceTextInRun(body, "$DaiBieuVangMat", thongTinDaiHoi.DelegatesAbsent?.ToString() ?? "0");
                ReplaceTextInRun(body, "$DangVien4", thongTinDaiHoi.OfficialDelegatesAbsent?.ToString() ?? "0");
                ReplaceTextInRun(body, "$DaiBieuCoMatKhiBauCu", thongTinDaiHoi.DelegatesPresentDuringVoting?.ToString() ?? "0");
                ReplaceTextInRun(body, "$DangVien5", thongTinDaiHoi.OfficialDelegatesPresentDuringVoting?.ToString() ?? "0");
                ReplaceTextInRun(body, "$SoPhieuPhatRa", thongTinDaiHoi.SoPhieuPhatRa?.ToString() ?? "");
                ReplaceTextInRun(body, "$SoPhieuThuVao", thongTinDaiHoi.SoPhieuThuVao?.ToString() ?? "");
                ReplaceTextInRun(body, "$SoPhieuHopLe", thongTinDaiHoi.SoPhieuHopLe?.ToString() ?? "");
                ReplaceTextInRun(body, "$SoPhieuKhongHopLe", thongTinDaiHoi.SoPhieuKhongHopLe?.ToString() ?? "");
                // The area's row is fetched again here, this time with nullable comparisons, to
                // read NumberOfVoters. A missing row or a null value leaves soLuongCanBau at 0.
                var thongtindaihoi = db.ThongTinDaiHois
                .FirstOrDefault(dh => dh.IdDaiHoi == iddaihoi && dh.KhuVuc == idkhuvuc);

                int soLuongCanBau = 0;
                if (thongtindaihoi != null)
                {
                    soLuongCanBau = thongtindaihoi.NumberOfVoters ?? 0;
                }

                int soPhieuDu = 0;
                if (soLuongCanBau > 0)
                {
                    // Ballot rows are grouped by ID, and a group counts as full when its number of
                    // checked rows equals soLuongCanBau. For example, with 3 to elect, a ballot
                    // with 3 checked rows counts and one with 2 does not. When soLuongCanBau is 0
                    // this query is skipped and soPhieuDu stays 0.
                    soPhieuDu = db.PhieuBaus
                        .Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc)
                        .GroupBy(pb => pb.ID)
                        .Count(g => g.Count(p => p.IsCheck) == soLuongCanBau);
                }

                ReplaceText(body, "$SoPhieuBauDuSoLuong", soPhieuDu.ToString());
                // This counts distinct ballot IDs for the congress and area, whether or not any
                // row is checked.
                int tongSoPhieuBau = db.PhieuBaus
                    .Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc)
                    .GroupBy(pb => pb.ID)
                    .Count();

                // Every ballot that is not full counts as short. For example, 50 ballots with 42
                // full gives 8. If soLuongCanBau was 0, all 50 are counted here.
                int soPhieuThieu = tongSoPhieuBau - soPhieuDu;

                ReplaceText(body, "$SoPhieuBauThieuSoLuong", soPhieuThieu.ToString());
                // The classification table from PhanLoai takes the place of the $PhieuBauThieu
                // marker, in the same way as the earlier tables.
                Text textpb = body.Descendants<Text>().FirstOrDefault(t => t.Text.Contains("$PhieuBauThieu"));
                if (textpb != null)
                {
                    Table table2 = PhanLoai(iddaihoi, idkhuvuc);
                    var parent = textpb.Parent;
                    if (parent != null)
                    {
                        parent.Parent.InsertBeforeSelf(table2);
                        textpb.Remove();
                    }
                }
                // The table of elected candidates replaces $danhsachtrungcu, inserted before the
                // paragraph that holds the marker.
                Text textdstrungcu = body.Descendants<Text>().FirstOrDefault(t => t.Text.Contains("$danhsachtrungcu"));
                if (textdstrungcu != null)
                {
                    Table table3 = DanhSachUCVTrungCu(iddaihoi, idkhuvuc);
                    var parent = textdstrungcu.Parent;
                    if (parent != null)
                    {
                        parent.Parent.InsertBeforeSelf(table3);
                        textdstrungcu.Remove();
                    }
                }
                // The vote-count table replaces $KiemPhieu. As with the other markers, nothing
                // happens if the marker is absent.
                Text textKP = body.Descendants<Text>().FirstOrDefault(t => t.Text.Contains("$KiemPhieu"));
                if (textKP != null)
                {
                    Table table4 = KiemPhieuBauCu(iddaihoi, idkhuvuc);
                    var parent = textKP.Parent;
                    if(textKP != null)
                    {
                        parent.Parent.InsertBeforeSelf(table4);
                        textKP.Remove();
                    }
                }
                // When soban is not supplied, the marker is cleared to an empty string.
                ReplaceTextInRun(body, "$soban", soban?.ToString() ?? "");

                // This writes the edited main part back into the temp file, before the using block
                // closes the package.
                doc.MainDocumentPart.Document.Save();
            }
            byte[] bytes;
            // The file is copied into memory first, so it can be deleted before the response is
            // returned.
            using (MemoryStream stream = new MemoryStream())
            {
                using (FileStream fileStream = new FileStream(filepath, FileMode.Open, FileAccess.Read))
                {
                    fileStream.CopyTo(stream);
                }
                bytes = stream.ToArray();
            }
            System.IO.File.Delete(filepath);
            // Every download gets this same fixed file name, whatever the congress or area.
            string fileName = "BienBanDangVien.docx";
            return File(bytes, "application/vnd.openxmlformats-officedocument.wordprocessingml.document", fileName);
        }

    }
}
