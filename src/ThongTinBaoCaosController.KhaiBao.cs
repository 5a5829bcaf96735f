using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using brivotix.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;
using TableCell = DocumentFormat.OpenXml.Wordprocessing.TableCell;
using TableRow = DocumentFormat.OpenXml.Wordprocessing.TableRow;

namespace brivotix.Controllers
{
    public partial class ThongTinBaoCaosController : Controller
    {

public ActionResult KhaiBao(ThongTinBaoCao thongTinBaoCao, ThongTinDaiHoi thongTinDaiHoi, DaiHoi daiHoi, int? iddaihoi, int? idkhuvuc)
{
    if (iddaihoi == null || idkhuvuc == null)
    {
        return HttpNotFound();
    }
    // Tìm kiếm thông tin trong cơ sở dữ liệu
    thongTinDaiHoi = db.ThongTinDaiHois.FirstOrDefault(dh => dh.IdDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value);
    thongTinBaoCao = db.ThongTinBaoCaos.FirstOrDefault(bc => bc.IDDaiHoi == iddaihoi.Value && bc.KhuVuc == idkhuvuc.Value);
    daiHoi = db.DaiHois.FirstOrDefault(dh => dh.ID == iddaihoi.Value && dh.IDKhuVuc == idkhuvuc.Value);
    if (thongTinDaiHoi == null || thongTinBaoCao == null || daiHoi == null)
    {
        return HttpNotFound();
    }

    // The member count uses the same congress and region filter as the lookups above.
    int soUyVien = db.UyViens.Where(dh => dh.IDDaiHoi == iddaihoi.Value && dh.KhuVuc == idkhuvuc.Value).Count();

    // Đường dẫn đến file Word gốc
    string filePath = Server.MapPath("~/Content/khaibao.docx");

    // Tạo file Word tạm thời
    string tempFilePath = Path.GetTempFileName();
    // Edits go to a copy, so the template on disk is never changed. Overwrite is set because
    // GetTempFileName has already created the file, empty.
    System.IO.File.Copy(filePath, tempFilePath, true);

    byte[] fileContents;

    // Mở file Word tạm thời và thay thế placeholder
    using (WordprocessingDocument doc = WordprocessingDocument.Open(tempFilePath, true))
    {
        Body body = doc.MainDocumentPart.Document.Body;

        ReplaceTextInRun(body, "$HuyenUy", thongTinBaoCao.DaiHoiLanThu ?? "");
         ReplaceTextInRun(body, "$DaiHoi", thongTinBaoCao.TenToChucDang ?? "");

        ReplaceText(body, "$NhiemKy", thongTinBaoCao.NhiemKy ?? "");
        // An empty date leaves the placeholder blank, shown in day/month/year order.
        ReplaceText(body, "$NgayBauCu", daiHoi.ThoiGian?.ToString("dd/MM/yyyy") ?? "");
        ReplaceText(body, "$ThoiGianGhiBienBan", thongTinBaoCao.ThoiGianGhiBienBan ?? "");

        // Thay thế $SoLuongCanBau thành thongTinDaiHoi.NumberOfVoters
        ReplaceText(body, "$SoLuongCanBau", thongTinDaiHoi.NumberOfVoters?.ToString() ?? "0");

        // Thay thế $SoLuongUyVien thành số lượng ủy viên
        ReplaceText(body, "$SoLuongUyVien", soUyVien.ToString());

        // Thay thế $truongbankiemphieu thành thongTinBaoCao.TruongBanKiemPhieu
        ReplaceTextInRun(body, "$truongbankiemphieu", thongTinBaoCao.TruongBanKiemPhieu ?? "");

        // Tìm kiếm từ khóa $uyvien và chèn bảng tại vị trí của nó
        var uyvienElement = body.Descendants<Text>().FirstOrDefault(t => t.Text.Contains("$uyvien"));
        // The search only matches a placeholder that sits whole inside one Text node. If it is
        // missing, no table is inserted and nothing fails.
        if (uyvienElement != null)
        {
            Table table = UyVien(iddaihoi, idkhuvuc);
            if (uyvienElement.Parent != null)
            {
                // The table goes in first, and only then is the placeholder removed, so the
                // insertion point still exists when it is needed.
                uyvienElement.Parent.Parent.InsertBeforeSelf(table);
                uyvienElement.Remove();
            }
        }

        // Thay thế $TongSoDaiBieuDuocTrieuTap thành số lượng đại biểu
        ReplaceText(body, "$TongSoDaiBieuDuocTrieuTap", thongTinDaiHoi.TotalDelegates?.ToString() ?? "0");

        // Thay thế $TongSoDaiBieuDuDaiHoi thành thongTinDaiHoi.DelegatesPresentOfficial
        ReplaceText(body, "$TongSoDaiBieuDuDaiHoi", thongTinDaiHoi.DelegatesPresentOfficial?.ToString() ?? "0");

        // Thay thế $SoDaiBieuBiBacTuCach thành thongTinDaiHoi.DelegatesDisqualified
        ReplaceText(body, "$SoDaiBieuBiBacTuCach", thongTinDaiHoi.DelegatesDisqualified?.ToString() ?? "0");

        // Thay thế $SoDaiBieuVangMat thành thongTinDaiHoi.DelegatesAbsent
        ReplaceText(body, "$SoDaiBieuVangMat", thongTinDaiHoi.DelegatesAbsent?.ToString() ?? "0");

        // Thay thế $SoDaiBieuCoMatKhiBauCu thành thongTinDaiHoi.DelegatesPresentDuringVoting
        ReplaceText(body, "$SoDaiBieuCoMatKhiBauCu", thongTinDaiHoi.DelegatesPresentDuringVoting?.ToString() ?? "0");

        ReplaceText(body, "$SoPhieuPhatRa", thongTinDaiHoi.SoPhieuPhatRa?.ToString() ?? "");
        ReplaceText(body, "$SoPhieuThuVao", thongTinDaiHoi.SoPhieuThuVao?.ToString() ?? "");
        ReplaceText(body, "$SoPhieuHopLe", thongTinDaiHoi.SoPhieuHopLe?.ToString() ?? "");
        ReplaceText(body, "$SoPhieuKhongHopLe", thongTinDaiHoi.SoPhieuKhongHopLe?.ToString() ?? "");

        // Thay thế $SoPhieuBauDuSoLuong và $SoPhieuBauThieuSoLuong
        var thongTinDaiHoiForBau = db.ThongTinDaiHois.FirstOrDefault(dh => dh.IdDaiHoi == iddaihoi && dh.KhuVuc == idkhuvuc);
        int soLuongCanBau = 0;
        if (thongTinDaiHoiForBau != null)
        {
            soLuongCanBau = thongTinDaiHoiForBau.NumberOfVoters ?? 0;
        }

        int soPhieuBauDuSoLuong = 0;
        // When NumberOfVoters is null or 0, this stays 0, so every ballot falls into the short
        // count below.
        if (soLuongCanBau > 0)
        {
            // Each ballot is one group of rows sharing pb.ID. A ballot counts as full only when
            // its checked rows equal NumberOfVoters exactly. For example, with 5 to elect, a
            // ballot with 5 checks is full, while one with 4 or 6 is not.
            soPhieuBauDuSoLuong = db.PhieuBaus.Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc
                                                          ).GroupBy(pb => pb.ID)
                                              .Count(g => g.Count(p => p.IsCheck) == soLuongCanBau);
        }

        ReplaceText(body, "$SoPhieuBauDuSoLuong", soPhieuBauDuSoLuong.ToString());

        // This uses the same filter and grouping as the full count, so the two totals stay
        // consistent.
        int tongSoPhieuBau = db.PhieuBaus.Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc
                                                 ).GroupBy(pb => pb.ID)
                                      .Count();
        // Short is everything not counted as full. For example, 120 ballots with 100 full gives
        // 20. Ballots with more checks than required also land here.
        int soPhieuBauThieuSoLuong = tongSoPhieuBau - soPhieuBauDuSoLuong;

        ReplaceText(body, "$SoPhieuBauThieuSoLuong", soPhieuBauThieuSoLuong.ToString());

        // Tìm kiếm từ khóa $PhieuBauThieu và chèn bảng tại vị trí của nó
        var phieuBauThieuElement = body.Descendants<Text>().FirstOrDefault(t => t.Text.Contains("$PhieuBauThieu"));
        // The same rule applies here: insert at the placeholder's position, then drop the
        // placeholder text.
        if (phieuBauThieuElement != null)
        {
            Table table = PhanLoai(iddaihoi, idkhuvuc);
            if (phieuBauThieuElement.Parent != null)
            {
                phieuBauThieuElement.Parent.Parent.InsertBeforeSelf(table);
                phieuBauThieuElement.Remove();
            }
        }

        // Save the file after modifications
        doc.MainDocumentPart.Document.Save();
    }

    // Tạo byte array từ file Word tạm thời
    using (MemoryStream ms = new MemoryStream())
    {
        // The file is read only after the using block has disposed the document, so all saved
        // parts are flushed to disk.
        using (FileStream fs = new FileStream(tempFilePath, FileMode.Open, FileAccess.Read))
        {
            fs.CopyTo(ms);
        }
        // The bytes are held in memory so the temp file can be deleted before the response is
        // returned.
        fileContents = ms.ToArray();
    }

    // Xóa file tạm thời
    System.IO.File.Delete(tempFilePath);

    string fileName = "KhaiBaoDangVien.docx";

    // Trả về FileResult
    return File(fileContents, "application/vnd.openxmlformats-officedocument.wordprocessingml.document", fileName);
}

    }
}
