/*
 * Fills a copy of a Word template with report values and generated tables, converts it to PDF
 * through Word automation, and hands the PDF to a second action that returns it to the browser.
 * BienBanDVView loads the three records matching both ids and copies the template to a GUID-named
 * .docx in the temp folder. It then replaces text placeholders and swaps marker text for tables,
 * saves, and has Word write a GUID-named PDF beside it. Only the path travels in the redirect;
 * ViewBienBanDV keeps just the GUID from that path and reads the PDF from the temp folder.
 */
using DocumentFormat.OpenXml.Bibliography;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using brivotix.Models;
using PagedList;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Office2019.Word.Cid;
using w = DocumentFormat.OpenXml.Wordprocessing;
using Application = Microsoft.Office.Interop.Word.Application;
using WordDoc = Microsoft.Office.Interop.Word.Document;
namespace brivotix.Controllers
{
    public partial class ThongTinBaoCaosController : Controller
    { 
        public ActionResult BienBanDVView(ThongTinBaoCao thongTinBaoCao , ThongTinDaiHoi thongTinDaiHoi , DaiHoi daiHoi, int? iddaihoi, int? idkhuvuc, int? soban)
        {
            // Both ids are required; soban may be null and then fills "$soban" with an empty
            // string.
            if (iddaihoi == null || idkhuvuc == null)
            {
                return HttpNotFound();
            }
            // The three model parameters are overwritten here with the first rows matching both
            // ids, so values bound from the request do not reach the document.
            thongTinDaiHoi = db.ThongTinDaiHois.FirstOrDefault(dh => dh.IdDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value);
            thongTinBaoCao = db.ThongTinBaoCaos.FirstOrDefault(bc => bc.IDDaiHoi == iddaihoi.Value && bc.KhuVuc == idkhuvuc.Value);
            daiHoi = db.DaiHois.FirstOrDefault(dh => dh.ID == iddaihoi.Value && dh.IDKhuVuc == idkhuvuc.Value);
            // Any missing record ends the request before a temp file is created.
            if (thongTinDaiHoi == null || thongTinBaoCao == null || daiHoi == null)
            {
                return HttpNotFound();
            }
            // These counts fill "$SLUY" and "$CanBau" below.
            var soluongUyVien = db.UyViens.Where(dh => dh.IDDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value).Count();
            var soLuongUngCuVien = db.UngCuViens.Where(dh => dh.IDDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value).Count();
            string templatePath = Server.MapPath("~/Content/bbtdv.docx"); // Path to your template file
            // A fresh GUID per request gives each call its own copy, and the template itself is
            // never opened for writing.
            string tempDocx = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
            System.IO.File.Copy(templatePath, tempDocx, true);
            // Disposing the package at the end of this block releases the file before Word opens
            // it.
            using (WordprocessingDocument currentDoc = WordprocessingDocument.Open(tempDocx, true))
            {
                // Xử lý phần văn bản
                Body body = currentDoc.MainDocumentPart.Document.Body;

                ReplaceTextInRun(body, "$HuyenUy", thongTinBaoCao.DaiHoiLanThu ?? "");
                ReplaceTextInRun(body, "$DaiHoi", thongTinBaoCao.TenToChucDang ?? "");
                ReplaceTextInRun(body, "$NhiemKy", thongTinBaoCao.NhiemKy ?? "");
                // Quoted parts of the format are literal text, giving "ngày dd tháng MM năm yyyy"
                // with two-digit day and month; a null ThoiGian yields an empty string.
                ReplaceTextInRun(body, "$NgayBauCu", daiHoi.ThoiGian?.ToString("'ngày 'dd' tháng 'MM' năm 'yyyy") ?? "");
                ReplaceTextInRun(body, "$thoigianbb", thongTinBaoCao.ThoiGianGhiBienBan ?? "");
                ReplaceTextInRun(body, "$CanBau", soLuongUngCuVien.ToString());
                ReplaceTextInRun(body, "$SLUY", soluongUyVien.ToString());
                ReplaceTextInRun(body, "$truongbankiemphieu", thongTinBaoCao.TruongBanKiemPhieu ?? "");
                // Only the first Text containing the marker is used. The table goes before the
                // Text's grandparent, normally the paragraph, and only the Text element is
                // removed, so the now-empty run and paragraph remain.
                var ungCuVienText = body.Descendants<Text>().FirstOrDefault(t => t.Text.Contains("$UngCuVien"));
                if (ungCuVienText != null)
                {
                    Table newTable = UngCuVien(iddaihoi, idkhuvuc);
                    var parent = ungCuVienText.Parent;
                    if (parent != null)
                    {
                        parent.Parent.InsertBeforeSelf(newTable);
                        ungCuVienText.Remove();
                    }
                }
                var uyVienText = body.Descendants<Text>().FirstOrDefault(t => t.Text.Contains("$uyvien"));
                if (uyVienText != null)
                {
                    Table newTable = UyVien(iddaihoi, idkhuvuc);
                    var parent = uyVienText.Parent;
                    if (parent != null)
                    {
                        parent.Parent.InsertBeforeSelf(newTable);
                        uyVienText.Remove();
                    }
                }
                // Delegate counts fall back to "0" when null, while the ballot counts below fall
                // back to an empty string.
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
                // NumberOfVoters is the exact number of marks a ballot must carry to count as
                // full; without a row it stays 0.
                var thongtinDaiHoi = db.ThongTinDaiHois.FirstOrDefault(dh => dh.IdDaiHoi == iddaihoi && dh.KhuVuc == idkhuvuc);
                int soLuongCanBau = 0;
                if (thongtinDaiHoi != null)
                {
                    soLuongCanBau = thongtinDaiHoi.NumberOfVoters ?? 0;
                }
                int soLuongDu = 0;
                if (soLuongCanBau > 0)
                {
                    // Rows are grouped per ballot ID, and a ballot counts when exactly
                    // soLuongCanBau of its rows have IsCheck true. With 3 required, a ballot with
                    // three checked rows and one unchecked row counts; one with two checked does
                    // not. When soLuongCanBau is 0 the query is skipped and the count stays 0.
                    soLuongDu = db.PhieuBaus.Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc)
                        .GroupBy(pb => pb.ID)
                        .Count(g => g.Count(p => p.IsCheck == true) == soLuongCanBau);
                }
                ReplaceText(body, "$SoPhieuBauDuSoLuong", soLuongDu.ToString());
                // Counts distinct ballot IDs, so the difference covers every ballot without
                // exactly the required marks, whether it has fewer or more. For 50 ballots with 42
                // full, "$SoPhieuBauThieuSoLuong" becomes 8.
                int tongSoLuongCheck = db.PhieuBaus.Where(pb => (pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc)).GroupBy(pb => pb.ID).Count();
                int sothuathieu = tongSoLuongCheck - soLuongDu;
                ReplaceText(body, "$SoPhieuBauThieuSoLuong", sothuathieu.ToString());
                var getTextPhieuBauThieuSoLuong = body.Descendants<Text>().FirstOrDefault(t => t.Text.Contains("$PhieuBauThieu"));
                if (getTextPhieuBauThieuSoLuong != null)
                {
                    // The same marker-to-table swap as above, here for the table PhanLoai returns.
                    Table newTable = PhanLoai(iddaihoi ,  idkhuvuc);
                    var parent = getTextPhieuBauThieuSoLuong.Parent;
                    if (parent != null)
                    {
                        parent.Parent.InsertBeforeSelf(newTable);
                        getTextPhieuBauThieuSoLuong.Remove();
                    }
                }
                var gettextdanhsachTrungCu = body.Descendants<Text>().FirstOrDefault(t => t.Text.Contains("$danhsachtrungcu"));
                if (gettextdanhsachTrungCu != null)
                {
                    Table newTable = DanhSachUCVTrungCu(iddaihoi, idkhuvuc);
                    var parent = gettextdanhsachTrungCu.Parent;
                    if (parent != null)
                    {
                        parent.Parent.InsertBeforeSelf(newTable);
                        gettextdanhsachTrungCu.Remove();
                    }
                }
                var gettextKiemphieu = body.Descendants<Text>().FirstOrDefault(t => t.Text.Contains("$KiemPhieu"));
                if (gettextKiemphieu != null)
                {
                    Table newTable = KiemPhieuBauCu(iddaihoi, idkhuvuc);
                    var parent = gettextKiemphieu.Parent;
                    if (parent != null)
                    {
                        parent.Parent.InsertBeforeSelf(newTable);
                        gettextKiemphieu.Remove();
                    }
                }
                // This placeholder is replaced after all tables are inserted.
                ReplaceTextInRun(body, "$soban", soban?.ToString() ?? ""); 

                // Saving before disposal writes the edited body back into the temp .docx that Word
                // converts next.
                currentDoc.MainDocumentPart.Document.Save();
            }
            // A separate Word instance is started for each request; the finally block quits it and
            // deletes the temp .docx whether conversion succeeds or throws.
            var wordApp = new Microsoft.Office.Interop.Word.Application();
            try
            {
                var wordDocuments = wordApp.Documents;
                var wordDoc = wordDocuments.Open(tempDocx);
                // The PDF gets its own GUID name, the only form ViewBienBanDV will accept, and it
                // stays in the temp folder after this request.
                string pdfPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.pdf");
                wordDoc.SaveAs2(pdfPath, Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatPDF);
                wordDoc.Close();
                // The redirect puts the full PDF path in the query string; the receiving action
                // uses only its GUID part.
                return RedirectToAction("ViewBienBanDV", new { filePath = pdfPath });
            }
            finally
            {
                wordApp.Quit();
                System.IO.File.Delete(tempDocx);
            }
        }
        /// <summary>
        /// Streams a previously generated PDF; any path whose file name is not a GUID, or whose
        /// rebuilt file is absent, returns 404.
        /// </summary>
        public ActionResult ViewBienBanDV(string filePath)
        {
            // Only a GUID-named .pdf directly in the temp folder, as the view actions write it,
            // is served.
            Guid reportId;
            // Only the file name stem is read, so directories and extension in filePath are
            // ignored; a null path becomes "" and fails the parse.
            if (!Guid.TryParse(Path.GetFileNameWithoutExtension(filePath ?? ""), out reportId))
            {
                return HttpNotFound();
            }
            // Rebuilding the path from the parsed Guid means, for example, "C:\x\{guid}.txt"
            // becomes "{temp}\{guid}.pdf", so only files in the temp folder ending in .pdf are
            // reached.
            filePath = Path.Combine(Path.GetTempPath(), reportId + ".pdf");
            if (!System.IO.File.Exists(filePath))
            {
                return HttpNotFound();
            }
            ViewBag.Title = "Biên bản đảng viên";
            // The whole file is loaded into memory, and it is not deleted here, so the same link
            // can be requested again.
            byte[] fileBytes = System.IO.File.ReadAllBytes(filePath);
            return File(fileBytes, "application/pdf");
        }
    }
}
