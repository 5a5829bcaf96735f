/*
 * Fills a Word template with one congress and area's election figures, converts the result to PDF
 * through Word automation, and serves that PDF. The POST action looks up the three records for the
 * id pair, then fills placeholders in a temporary copy of the template and inserts the member and
 * ballot-classification tables. It saves the copy and has Word export a GUID-named PDF into the
 * temp folder. The PDF's path travels in the redirect's query string to ViewKhaiBao, which
 * rebuilds and checks it before returning the bytes.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PagedList;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Mvc;
using brivotix.Models;
using Application = Microsoft.Office.Interop.Word.Application;

namespace brivotix.Controllers
{
    public partial class ThongTinBaoCaosController : Controller
    {
        /// <summary>
        /// Both ids are required. The bound model parameters are replaced by database lookups, so
        /// posted values for them are ignored. A 404 is returned if any of the three records is
        /// missing for the id pair.
        /// </summary>
        [HttpPost]
        public ActionResult KhaiBaoView(ThongTinBaoCao thongTinBaoCao, ThongTinDaiHoi thongTinDaiHoi, DaiHoi daiHoi, int? iddaihoi, int? idkhuvuc)
        {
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
            // Counts the UyViens rows for this congress and area, which fills $SoLuongUyVien.
            int soLuongUyVien = db.UyViens.Where(dh => dh.IDDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value).Count();
            var path = Server.MapPath("~/Content/khaibao.docx");
            // The template is copied to a GUID-named temp file so the shared template is never
            // edited; the finally block below deletes this copy.
            var tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
            System.IO.File.Copy(path, tempPath, true);
            using (WordprocessingDocument doc = WordprocessingDocument.Open(tempPath, true))
            {
                var body = doc.MainDocumentPart.Document.Body;
                ReplaceTextInRun(body, "$HuyenUy", thongTinBaoCao.DaiHoiLanThu ?? "");
                ReplaceTextInRun(body, "$DaiHoi", thongTinBaoCao.TenToChucDang ?? "");
                ReplaceText(body, "$NhiemKy", thongTinBaoCao.NhiemKy ?? "");
                ReplaceText(body, "$NgayBauCu", daiHoi.ThoiGian?.ToString("dd/MM/yyyy") ?? "");
                ReplaceText(body, "$ThoiGianGhiBienBan", thongTinBaoCao.ThoiGianGhiBienBan ?? "");
                // Null values become empty text, except these delegate counts, which default to
                // "0". The four ballot counts below default to empty text.
                ReplaceText(body, "$SoLuongCanBau", thongTinDaiHoi.NumberOfVoters?.ToString() ?? "0");
                ReplaceText(body, "$SoLuongUyVien", soLuongUyVien.ToString());

                ReplaceTextInRun(body, "$truongbankiemphieu", thongTinBaoCao.TruongBanKiemPhieu ?? "");
                // Only the first Text containing $uyvien is handled. The table is inserted before
                // that Text's grandparent, normally the paragraph holding its run, and then the
                // Text alone is removed.
                var uyvienElement = body.Descendants<Text>().FirstOrDefault(t => t.Text.Contains("$uyvien"));
                if (uyvienElement != null)
                {
                    var table = UyVien(iddaihoi, idkhuvuc);
                    var parentText = uyvienElement.Parent;
                    if (parentText != null)
                    {
                        // Thay thế text bằng bảng
                        parentText.Parent.InsertBeforeSelf(table);

                        uyvienElement.Remove();
                    }
                }

                ReplaceText(body, "$TongSoDaiBieuDuocTrieuTap", thongTinDaiHoi.TotalDelegates?.ToString() ?? "0");
                ReplaceText(body, "$TongSoDaiBieuDuDaiHoi", thongTinDaiHoi.DelegatesPresentOfficial?.ToString() ?? "0");
                ReplaceText(body, "$SoDaiBieuBiBacTuCach", thongTinDaiHoi.DelegatesDisqualified?.ToString() ?? "0");
                ReplaceText(body, "$SoDaiBieuVangMat", thongTinDaiHoi.DelegatesAbsent?.ToString() ?? "0");
                ReplaceText(body, "$SoDaiBieuCoMatKhiBauCu", thongTinDaiHoi.DelegatesPresentDuringVoting?.ToString() ?? "0");
                ReplaceText(body, "$SoPhieuPhatRa", thongTinDaiHoi.SoPhieuPhatRa?.ToString() ?? "");
                ReplaceText(body, "$SoPhieuThuVao", thongTinDaiHoi.SoPhieuThuVao?.ToString() ?? "");
                ReplaceText(body, "$SoPhieuHopLe", thongTinDaiHoi.SoPhieuHopLe?.ToString() ?? "");
                ReplaceText(body, "$SoPhieuKhongHopLe", thongTinDaiHoi.SoPhieuKhongHopLe?.ToString() ?? "");

                var thongTinDaiHoiForBau = db.ThongTinDaiHois.FirstOrDefault(dh => dh.IdDaiHoi == iddaihoi && dh.KhuVuc == idkhuvuc);
                int soLuongCanBau = 0;
                if (thongTinDaiHoiForBau != null)
                {
                    soLuongCanBau = thongTinDaiHoiForBau.NumberOfVoters ?? 0;
                }

                // Ballot rows are grouped by ID. A group counts as complete when its IsCheck-true
                // rows equal NumberOfVoters. For example, with 5 to elect, a group with 5 checked
                // rows counts and one with 4 does not. If NumberOfVoters is unset or 0, the result
                // stays 0.
                int soPhieuBauDuSoLuong = 0;
                if (soLuongCanBau > 0)
                {
                    soPhieuBauDuSoLuong = db.PhieuBaus
                        .Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc)
                        .GroupBy(pb => pb.ID)
                        .Count(g => g.Count(p => p.IsCheck) == soLuongCanBau); // IsCheck là kiểu bool
                }

                ReplaceText(body, "$SoPhieuBauDuSoLuong", soPhieuBauDuSoLuong.ToString());

                var allGroups = db.PhieuBaus
                    .Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc)
                    .GroupBy(pb => pb.ID)
                    .Count();

                // Every group not counted as complete lands here, whether it has fewer or more
                // checked rows than the target. For example, 40 groups with 32 complete gives 8.
                int soPhieuBauThieuSoLuong = allGroups - soPhieuBauDuSoLuong;
                ReplaceText(body, "$SoPhieuBauThieuSoLuong", soPhieuBauThieuSoLuong.ToString());

                // Handled the same way as $uyvien, using the table built by PhanLoai.
                var phieuBauThieuElement = body.Descendants<Text>().FirstOrDefault(t => t.Text.Contains("$PhieuBauThieu"));
                if (phieuBauThieuElement != null)
                {
                    var table = PhanLoai(iddaihoi, idkhuvuc);
                    var parentText = phieuBauThieuElement.Parent;
                    if (parentText != null)
                    {
                        // Thay thế text bằng bảng
                        parentText.Parent.InsertBeforeSelf(table);

                        phieuBauThieuElement.Remove();
                    }
                }

                // The part must be saved before the using block closes the package, so that Word
                // later opens the filled copy.
                doc.MainDocumentPart.Document.Save();
            }

            // Word opens the filled copy and exports it as a PDF with a fresh GUID name in the
            // temp folder. The redirect passes that full path on to ViewKhaiBao.
            Application wordApplication = new Application();
            try
            {
                Microsoft.Office.Interop.Word.Documents documents = wordApplication.Documents;
                Microsoft.Office.Interop.Word.Document document = documents.Open(tempPath);
                string pdfPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.pdf");
                document.SaveAs2(pdfPath, Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatPDF);
                document.Close();
                return RedirectToAction("ViewKhaiBao", new { filePath = pdfPath });
            }
            finally
            {
                // Runs whether the export succeeds or throws: Word is quit and the temporary .docx
                // is deleted, while the PDF stays for ViewKhaiBao to read.
                wordApplication.Quit();
                System.IO.File.Delete(tempPath);
            }
        }

        public ActionResult ViewKhaiBao(string filePath)
        {
            // Only a GUID-named .pdf directly in the temp folder, as the view actions write it,
            // is served.
            Guid reportId;
            // Only the file name without its extension is parsed, so any directory part of the
            // incoming path is ignored. A name like report.pdf fails parsing and yields a 404.
            if (!Guid.TryParse(Path.GetFileNameWithoutExtension(filePath ?? ""), out reportId))
            {
                return HttpNotFound();
            }
            // The path is rebuilt from the parsed GUID and the temp folder alone, so only files
            // the view actions could have written can be reached.
            filePath = Path.Combine(Path.GetTempPath(), reportId + ".pdf");
            if (!System.IO.File.Exists(filePath))
            {
                return HttpNotFound();
            }

            ViewBag.Title = "Khai báo thông tin cuộc bầu cử";
            // The whole PDF is read into memory and returned with the application/pdf content
            // type.
            byte[] pdfBytes = System.IO.File.ReadAllBytes(filePath);
            return File(pdfBytes, "application/pdf");
        }
    }
}
