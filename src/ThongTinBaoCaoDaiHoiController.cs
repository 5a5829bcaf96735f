/*
 * Maintains one report per pair of iddaihoi and idkhuvuc, stored as two rows: one in
 * ThongTinBaoCaos and one in ThongTinDaiHois. Both rows are presented to views through the single
 * combined ThongTinBaoCaoDaiHoi model. Index reads both tables, refreshes the stored
 * TruongBanKiemPhieu and ThuKy names from UyViens, saves them, and builds the combined list plus a
 * derived delegate count. Create checks NumberOfVoters against the UngCuViens count, then either
 * inserts both rows through AddNewRecords or, only after a resubmission with confirmOverwrite,
 * overwrites the existing ones. Edit copies both rows into the combined model and back, and every
 * action shares the db context released in Dispose.
 */
using System;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using brivotix.Models;

namespace brivotix.Controllers
{
    /// <summary>
    /// Authorize on the class covers every action, so none of them runs for an anonymous request.
    /// </summary>
    [Authorize]
    public class ThongTinBaoCaoDaiHoiController : Controller
    {
        /// <summary>
        /// One context per controller instance, shared by all actions. Entities it loads stay
        /// tracked, which is why changing their properties and then calling SaveChanges is enough
        /// to update them.
        /// </summary>
        brivotixEntities db = new brivotixEntities();
        // GET: ThongTinBaoCaoDaiHoi
        public ActionResult Index(int? iddaihoi, int? idkhuvuc)
        {
            // Both ids are required here, and a missing one gives 404 with a message. Edit answers
            // the same case with 400.
            if (iddaihoi == null || idkhuvuc == null)
            {
                return HttpNotFound("Không tìm thấy đại hội hoặc khu vực.");
            }

            // All report rows for the pair are loaded into a list, so several rows can come back
            // and each one becomes a view item.
            var thongTinBaoCao = db.ThongTinBaoCaos.Where(x => x.IDDaiHoi == iddaihoi && x.KhuVuc == idkhuvuc).ToList();
            // Only the first of these rows is used. Its counts are attached to every item built
            // below.
            var thongTinDaiHoiList = db.ThongTinDaiHois.Where(x => x.IdDaiHoi == iddaihoi && x.KhuVuc == idkhuvuc).ToList();
            // The ?? 0 fallbacks never apply here, because both ids were checked for null above.
            var uyviens = db.UyViens.Where(x => x.IDDaiHoi == (iddaihoi ?? 0) && x.KhuVuc == (idkhuvuc ?? 0)).ToList();

            // Matching is on the exact ChucVu text. With no match the value is null, and with
            // duplicates whichever row comes first wins, since the query has no ordering.
            UyVien truongBanKiemPhieu = uyviens.FirstOrDefault(x => x.ChucVu == "Trưởng ban");
            UyVien thuKy = uyviens.FirstOrDefault(x => x.ChucVu == "Thư ký");

            // Replaces each stored name with the current UyVien name. Where no UyVien holds the
            // role, the stored name is kept.
            foreach (var item in thongTinBaoCao)
            {
                item.TruongBanKiemPhieu = truongBanKiemPhieu?.HoTenUyVien ?? item.TruongBanKiemPhieu;
                item.ThuKy = thuKy?.HoTenUyVien ?? item.ThuKy;
            }

            // Writes the name refresh to the database, so opening Index changes stored data. This
            // happens before the DaiHoi and KhuVuc checks below, so it is kept even when the
            // request ends in 404.
            db.SaveChanges();

            // Projects each report row into the combined model. If the pair has no ThongTinDaiHoi
            // row, every count field below comes out null.
            var thongTinBaoCaoDaiHoiList = thongTinBaoCao.Select(t =>
            {
                var thongTinDaiHoi = thongTinDaiHoiList.FirstOrDefault();

                // Here the names fall back to "" rather than to the stored value, so the view
                // shows an empty name when no UyVien holds the role.
                return new brivotix.Models.ThongTinBaoCaoDaiHoi
                {
                    TenToChucDang = t.TenToChucDang,
                    DaiHoiLanThu = t.DaiHoiLanThu,
                    ThoiGian = t.ThoiGian,
                    TruongBanKiemPhieu = truongBanKiemPhieu?.HoTenUyVien ?? "",
                    ThuKy = thuKy?.HoTenUyVien ?? "",
                    IDDaiHoi = t.IDDaiHoi,
                    KhuVuc = t.KhuVuc,
                    NhiemKy = t.NhiemKy,
                    ThoiGianGhiBienBan = t.ThoiGianGhiBienBan,
                    CongressType = thongTinDaiHoi?.CongressType,
                    NumberOfVoters = thongTinDaiHoi?.NumberOfVoters,
                    TotalDelegates = thongTinDaiHoi?.TotalDelegates,
                    DelegatesPresent = thongTinDaiHoi?.DelegatesPresent,
                    DelegatesPresentOfficial = thongTinDaiHoi?.DelegatesPresentOfficial,
                    OfficialDelegatesPresent = thongTinDaiHoi?.OfficialDelegatesPresent,
                    DelegatesDisqualified = thongTinDaiHoi?.DelegatesDisqualified,
                    OfficialDelegatesDisqualified = thongTinDaiHoi?.OfficialDelegatesDisqualified,
                    DelegatesAbsent = thongTinDaiHoi?.DelegatesAbsent,
                    OfficialDelegatesAbsent = thongTinDaiHoi?.OfficialDelegatesAbsent,
                    DelegatesPresentDuringVoting = thongTinDaiHoi?.DelegatesPresentDuringVoting,
                    OfficialDelegatesPresentDuringVoting = thongTinDaiHoi?.OfficialDelegatesPresentDuringVoting,
                    SoPhieuPhatRa = thongTinDaiHoi?.SoPhieuPhatRa,
                    SoPhieuThuVao = thongTinDaiHoi?.SoPhieuThuVao,
                    SoPhieuHopLe = thongTinDaiHoi?.SoPhieuHopLe,
                    SoPhieuKhongHopLe = thongTinDaiHoi?.SoPhieuKhongHopLe
                };
            }).ToList();

            // The DaiHoi must also belong to the given KhuVuc. A DaiHoi id paired with another
            // area's id finds nothing and leads to 404 below.
            var daiHoi = db.DaiHois.FirstOrDefault(d => d.ID == iddaihoi && d.IDKhuVuc == idkhuvuc);
            var khuVuc = db.KhuVucs.FirstOrDefault(k => k.ID == idkhuvuc);

            // A separate existence query that lets the view tell whether counts have been entered
            // yet.
            bool hasRecord = db.ThongTinDaiHois.Any(x => x.IdDaiHoi == iddaihoi && x.KhuVuc == idkhuvuc);
            ViewBag.HasRecord = hasRecord;


            // Queried again to compute the derived counts. When no row exists, giaTri1 and giaTri2
            // are never set.
            var record = db.ThongTinDaiHois.FirstOrDefault(d => d.IdDaiHoi == iddaihoi && d.KhuVuc == idkhuvuc);

            if (record != null)
            {
                // Null counts are treated as zero, so partly filled records still produce a
                // number.
                int totalDelegates = record.TotalDelegates ?? 0;
                int delegatesPresent = record.DelegatesPresent ?? 0;
                int delegatesDisqualified = record.DelegatesDisqualified ?? 0;
                int officialDelegatesDisqualified = record.OfficialDelegatesDisqualified ?? 0;
                int delegatesAbsent = record.DelegatesAbsent ?? 0;
                int officialDelegatesAbsent = record.OfficialDelegatesAbsent ?? 0;

                // For example, TotalDelegates 100, DelegatesDisqualified 3 and DelegatesAbsent 7
                // give 90. DelegatesPresent 80, OfficialDelegatesDisqualified 2 and
                // OfficialDelegatesAbsent 5 give 73. No clamping is applied, so inputs larger than
                // the total give a negative result.
                int giaTri1 = totalDelegates - delegatesDisqualified - delegatesAbsent;
                int giaTri2 = delegatesPresent - officialDelegatesDisqualified - officialDelegatesAbsent;
                // Exactly one of the two values is set, chosen by whether CongressType equals that
                // literal. A null CongressType counts as not equal, so giaTri2 is the one shown in
                // that case.
                ViewBag.giaTri1 = record.CongressType == "Đại hội đại biểu" ? (int?)giaTri1 : null;
                ViewBag.giaTri2 = record.CongressType != "Đại hội đại biểu" ? (int?)giaTri2 : null;
            }
            if (daiHoi == null || khuVuc == null)
            {
                return HttpNotFound("Không tìm thấy đại hội hoặc khu vực.");
            }
            ViewBag.IdDaiHoi = iddaihoi;
            ViewBag.IdKhuVuc = idkhuvuc;
            ViewBag.TenDaiHoi = daiHoi.TenDaiHoi;
            ViewBag.TenKhuVuc = khuVuc.KhuVuc1;

            return View(thongTinBaoCaoDaiHoiList);
        }






        /// <summary>
        /// Only checks that the DaiHoi exists and belongs to the KhuVuc. A null id matches no row,
        /// so it also ends in 404.
        /// </summary>
        public ActionResult Create(int? iddaihoi, int? idkhuvuc)
        {
            // Lấy thông tin từ cơ sở dữ liệu
            var daiHoi = db.DaiHois.FirstOrDefault(d => d.ID == iddaihoi && d.IDKhuVuc == idkhuvuc);
            var khuVuc = db.KhuVucs.FirstOrDefault(k => k.ID == idkhuvuc);
            if (daiHoi == null || khuVuc == null)
            {
                return HttpNotFound("Không tìm thấy đại hội hoặc khu vực.");
            }

            ViewBag.IdDaiHoi = iddaihoi;
            ViewBag.IdKhuVuc = idkhuvuc;
            ViewBag.TenDaiHoi = daiHoi.TenDaiHoi;
            ViewBag.TenKhuVuc = khuVuc.KhuVuc1;



            // Renders an empty form; the view reads the ids and names from ViewBag only.
            return View();
        }

        // POST: ThongTinBaoCaoDaiHoi/Create
        // Phương thức POST để xử lý dữ liệu gửi từ form
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Create(int? iddaihoi, int? idkhuvuc, brivotix.Models.ThongTinBaoCaoDaiHoi thongTinBaoCaoDaiHoi, bool confirmOverwrite = false)
        {

            // Set before validation so that every re-rendered form, including the invalid-model
            // one at the end, still gets the ids.
            ViewBag.IDDaiHoi = iddaihoi;
            ViewBag.IDKhuVuc = idkhuvuc;


            // When binding or validation fails, the posted model goes back to the form with only
            // the ids in ViewBag.
            if (ModelState.IsValid)
            {
                // Looked up before any change, to decide between inserting and overwriting.
                var thongTinBaoCao = db.ThongTinBaoCaos
                                      .FirstOrDefault(x => x.IDDaiHoi == (iddaihoi ?? 0) && x.KhuVuc == (idkhuvuc ?? 0));

                var thongTinDaiHoi = db.ThongTinDaiHois
                                                    .FirstOrDefault(x => x.IdDaiHoi == (iddaihoi ?? 0) && x.KhuVuc == (idkhuvuc ?? 0));

                // Number of candidates registered for this pair. It is the upper bound for
                // NumberOfVoters.
                var ungCuViens = db.UngCuViens.Where(ucv => ucv.IDDaiHoi == iddaihoi && ucv.KhuVuc == idkhuvuc).Count();

                // With 5 candidates, a NumberOfVoters of 5 is accepted and 6 is rejected.
                if (thongTinBaoCaoDaiHoi.NumberOfVoters > ungCuViens)
                {
                    // Sent through TempData rather than ModelState, so the form is returned with
                    // its posted values and carries no field error.
                    TempData["ErrorMessage"] = $"Số người tham gia không thể lớn hơn số ứng cử viên. Số ứng cử viên hiện tại: {ungCuViens}";

                    var daiHoi = db.DaiHois.FirstOrDefault(d => d.ID == iddaihoi && d.IDKhuVuc == idkhuvuc);
                    var khuVuc = db.KhuVucs.FirstOrDefault(k => k.ID == idkhuvuc);

                    ViewBag.IdDaiHoi = iddaihoi;
                    ViewBag.IdKhuVuc = idkhuvuc;
                    ViewBag.TenDaiHoi = daiHoi.TenDaiHoi;
                    ViewBag.TenKhuVuc = khuVuc.KhuVuc1;

                    return View(thongTinBaoCaoDaiHoi);
                }

                // If either row already exists, the first post saves nothing and only sets
                // RecordExists. The form must be posted again with confirmOverwrite true to reach
                // the overwrite below.
                if (thongTinBaoCao != null || thongTinDaiHoi != null)
                {
                    if (!confirmOverwrite)
                    {
                        ViewBag.RecordExists = true;
                        return View(thongTinBaoCaoDaiHoi);
                    }
                    // Chỉ có một trong hai bản ghi: thêm bản ghi còn thiếu rồi ghi giá trị vào cả hai
                    thongTinBaoCao = thongTinBaoCao ?? db.ThongTinBaoCaos.Add(new brivotix.Models.ThongTinBaoCao());
                    thongTinDaiHoi = thongTinDaiHoi ?? db.ThongTinDaiHois.Add(new brivotix.Models.ThongTinDaiHoi());

                    // SetValues copies the posted fields onto the tracked row, whether it was
                    // found or just added. The single SaveChanges below then updates or inserts
                    // it. The names come from the form here, while AddNewRecords takes them from
                    // UyViens.
                    db.Entry(thongTinBaoCao).CurrentValues.SetValues(new brivotix.Models.ThongTinBaoCao
                    {
                        TenToChucDang = thongTinBaoCaoDaiHoi.TenToChucDang,
                        DaiHoiLanThu = thongTinBaoCaoDaiHoi.DaiHoiLanThu,
                        ThoiGian = thongTinBaoCaoDaiHoi.ThoiGian,
                        TruongBanKiemPhieu = thongTinBaoCaoDaiHoi.TruongBanKiemPhieu,
                        ThuKy = thongTinBaoCaoDaiHoi.ThuKy,
                        IDDaiHoi = iddaihoi ?? 0,
                        KhuVuc = idkhuvuc ?? 0,
                        NhiemKy = thongTinBaoCaoDaiHoi.NhiemKy,
                        ThoiGianGhiBienBan = thongTinBaoCaoDaiHoi.ThoiGianGhiBienBan,
                    });

                    // The route ids are written into IdDaiHoi and KhuVuc, so the row stays tied to
                    // this pair whatever ids the form carried.
                    db.Entry(thongTinDaiHoi).CurrentValues.SetValues(new brivotix.Models.ThongTinDaiHoi
                    {
                        IdDaiHoi = iddaihoi ?? 0,
                        CongressType = thongTinBaoCaoDaiHoi.CongressType,
                        NumberOfVoters = thongTinBaoCaoDaiHoi.NumberOfVoters,
                        TotalDelegates = thongTinBaoCaoDaiHoi.TotalDelegates,
                        DelegatesPresent = thongTinBaoCaoDaiHoi.DelegatesPresent,
                        DelegatesPresentOfficial = thongTinBaoCaoDaiHoi.DelegatesPresentOfficial,
                        OfficialDelegatesPresent = thongTinBaoCaoDaiHoi.OfficialDelegatesPresent,
                        DelegatesDisqualified = thongTinBaoCaoDaiHoi.DelegatesDisqualified,
                        OfficialDelegatesDisqualified = thongTinBaoCaoDaiHoi.OfficialDelegatesDisqualified,
                        DelegatesAbsent = thongTinBaoCaoDaiHoi.DelegatesAbsent,
                        OfficialDelegatesAbsent = thongTinBaoCaoDaiHoi.OfficialDelegatesAbsent,
                        DelegatesPresentDuringVoting = thongTinBaoCaoDaiHoi.DelegatesPresentDuringVoting,
                        OfficialDelegatesPresentDuringVoting = thongTinBaoCaoDaiHoi.OfficialDelegatesPresentDuringVoting,
                        SoPhieuPhatRa = thongTinBaoCaoDaiHoi.SoPhieuPhatRa,
                        SoPhieuThuVao = thongTinBaoCaoDaiHoi.SoPhieuThuVao,
                        SoPhieuHopLe = thongTinBaoCaoDaiHoi.SoPhieuHopLe,
                        SoPhieuKhongHopLe = thongTinBaoCaoDaiHoi.SoPhieuKhongHopLe,
                        KhuVuc = idkhuvuc ?? 0
                    });
                }
                else
                {
                    // Neither row exists yet, so both are staged as new rows.
                    AddNewRecords(iddaihoi, idkhuvuc, thongTinBaoCaoDaiHoi);
                }

                // One SaveChanges commits both rows together, in a single call. The redirect to
                // Index then rebuilds the combined view from the database.
                db.SaveChanges();
                return RedirectToAction("Index", "ThongTinBaoCaoDaiHoi", new { iddaihoi, idkhuvuc });
            }

            return View(thongTinBaoCaoDaiHoi);
        }

        /// <summary>
        /// Stages one new row in each table without saving; the caller must call SaveChanges. The
        /// posted TruongBanKiemPhieu and ThuKy are ignored in favour of the UyVien names, with ""
        /// when no UyVien holds the role.
        /// </summary>
        private void AddNewRecords(int? iddaihoi, int? idkhuvuc, brivotix.Models.ThongTinBaoCaoDaiHoi thongTinBaoCaoDaiHoi)
        {

            var uyviens = db.UyViens.Where(x => x.IDDaiHoi == (iddaihoi ?? 0) && x.KhuVuc == (idkhuvuc ?? 0)).ToList();
            UyVien truongBanKiemPhieu = uyviens.FirstOrDefault(x => x.ChucVu == "Trưởng ban");
            UyVien thuKy = uyviens.FirstOrDefault(x => x.ChucVu == "Thư ký");
            // Thêm mới vào ThongTinBaoCao
            var newThongTinBaoCao = new brivotix.Models.ThongTinBaoCao
            {
                TenToChucDang = thongTinBaoCaoDaiHoi.TenToChucDang,
                DaiHoiLanThu = thongTinBaoCaoDaiHoi.DaiHoiLanThu,
                ThoiGian = thongTinBaoCaoDaiHoi.ThoiGian,
                TruongBanKiemPhieu = truongBanKiemPhieu?.HoTenUyVien ?? "",
                ThuKy = thuKy?.HoTenUyVien ?? "",
                IDDaiHoi = iddaihoi ?? 0,
                KhuVuc = idkhuvuc ?? 0,
                NhiemKy = thongTinBaoCaoDaiHoi.NhiemKy,
                ThoiGianGhiBienBan = thongTinBaoCaoDaiHoi.ThoiGianGhiBienBan
            };
            // Add only marks the row for insertion; nothing reaches the database until the caller
            // saves.
            db.ThongTinBaoCaos.Add(newThongTinBaoCao);

            // Thêm mới vào ThongTinDaiHoi
            var newThongTinDaiHoi = new brivotix.Models.ThongTinDaiHoi
            {
                IdDaiHoi = iddaihoi ?? 0,
                CongressType = thongTinBaoCaoDaiHoi.CongressType,
                NumberOfVoters = thongTinBaoCaoDaiHoi.NumberOfVoters,
                TotalDelegates = thongTinBaoCaoDaiHoi.TotalDelegates,
                DelegatesPresent = thongTinBaoCaoDaiHoi.DelegatesPresent,
                DelegatesPresentOfficial = thongTinBaoCaoDaiHoi.DelegatesPresentOfficial,
                OfficialDelegatesPresent = thongTinBaoCaoDaiHoi.OfficialDelegatesPresent,
                DelegatesDisqualified = thongTinBaoCaoDaiHoi.DelegatesDisqualified,
                OfficialDelegatesDisqualified = thongTinBaoCaoDaiHoi.OfficialDelegatesDisqualified,
                DelegatesAbsent = thongTinBaoCaoDaiHoi.DelegatesAbsent,
                OfficialDelegatesAbsent = thongTinBaoCaoDaiHoi.OfficialDelegatesAbsent,
                DelegatesPresentDuringVoting = thongTinBaoCaoDaiHoi.DelegatesPresentDuringVoting,
                OfficialDelegatesPresentDuringVoting = thongTinBaoCaoDaiHoi.OfficialDelegatesPresentDuringVoting,
                SoPhieuPhatRa = thongTinBaoCaoDaiHoi.SoPhieuPhatRa,
                SoPhieuThuVao = thongTinBaoCaoDaiHoi.SoPhieuThuVao,
                SoPhieuHopLe = thongTinBaoCaoDaiHoi.SoPhieuHopLe,
                SoPhieuKhongHopLe = thongTinBaoCaoDaiHoi.SoPhieuKhongHopLe,
                KhuVuc = idkhuvuc ?? 0
            };
            db.ThongTinDaiHois.Add(newThongTinDaiHoi);
        }



        // GET: ThongTinBaoCaoDaiHoi/Edit
        public ActionResult Edit(int? iddaihoi, int? idkhuvuc)
        {

            // Missing ids are treated as a malformed request and get 400, not 404.
            if (iddaihoi == null || idkhuvuc == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            var thongTinBaoCao = db.ThongTinBaoCaos.FirstOrDefault(d => d.IDDaiHoi == iddaihoi && d.KhuVuc == idkhuvuc);
            var thongTinDaiHoi = db.ThongTinDaiHois.FirstOrDefault(d => d.IdDaiHoi == iddaihoi && d.KhuVuc == idkhuvuc);

            // Both rows must exist to edit. A pair that has only one of them gets 404 here, while
            // Create's overwrite path fills in the missing row.
            if (thongTinBaoCao == null || thongTinDaiHoi == null)
            {
                return HttpNotFound();
            }

            // Flattens both rows into the single model the edit form binds to. The form posts that
            // model back to the Edit POST below.
            var thongTinBaoCaoDaiHoi = new brivotix.Models.ThongTinBaoCaoDaiHoi
            {
                IDDaiHoi = thongTinBaoCao.IDDaiHoi,
                KhuVuc = thongTinBaoCao.KhuVuc,
                TenToChucDang = thongTinBaoCao.TenToChucDang,
                DaiHoiLanThu = thongTinBaoCao.DaiHoiLanThu,
                ThoiGian = thongTinBaoCao.ThoiGian,
                TruongBanKiemPhieu = thongTinBaoCao.TruongBanKiemPhieu,
                ThuKy = thongTinBaoCao.ThuKy,
                NhiemKy = thongTinBaoCao.NhiemKy,
                ThoiGianGhiBienBan = thongTinBaoCao.ThoiGianGhiBienBan,

                CongressType = thongTinDaiHoi.CongressType,
                NumberOfVoters = thongTinDaiHoi.NumberOfVoters,
                TotalDelegates = thongTinDaiHoi.TotalDelegates,
                DelegatesPresent = thongTinDaiHoi.DelegatesPresent,
                DelegatesPresentOfficial = thongTinDaiHoi.DelegatesPresentOfficial,
                OfficialDelegatesPresent = thongTinDaiHoi.OfficialDelegatesPresent,
                DelegatesDisqualified = thongTinDaiHoi.DelegatesDisqualified,
                OfficialDelegatesDisqualified = thongTinDaiHoi.OfficialDelegatesDisqualified,
                DelegatesAbsent = thongTinDaiHoi.DelegatesAbsent,
                OfficialDelegatesAbsent = thongTinDaiHoi.OfficialDelegatesAbsent,
                DelegatesPresentDuringVoting = thongTinDaiHoi.DelegatesPresentDuringVoting,
                OfficialDelegatesPresentDuringVoting = thongTinDaiHoi.OfficialDelegatesPresentDuringVoting,

                SoPhieuPhatRa = thongTinDaiHoi.SoPhieuPhatRa,
                SoPhieuThuVao = thongTinDaiHoi.SoPhieuThuVao,
                SoPhieuHopLe = thongTinDaiHoi.SoPhieuHopLe,
                SoPhieuKhongHopLe = thongTinDaiHoi.SoPhieuKhongHopLe,

            };
            var daiHoi = db.DaiHois.FirstOrDefault(d => d.ID == iddaihoi && d.IDKhuVuc == idkhuvuc);
            var khuVuc = db.KhuVucs.FirstOrDefault(k => k.ID == idkhuvuc);

            // These ViewBag keys use the IDDaiHoi spelling, as Create POST does. Index and Create
            // GET use IdDaiHoi.
            ViewBag.IDDaiHoi = iddaihoi;
            ViewBag.IDKhuVuc = idkhuvuc;
            ViewBag.TenDaiHoi = daiHoi.TenDaiHoi;
            ViewBag.TenKhuVuc = khuVuc.KhuVuc1;





            return View(thongTinBaoCaoDaiHoi);


        }

        // POST: ThongTinBaoCaoDaiHoi/Edit
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit(int? iddaihoi, int? idkhuvuc, brivotix.Models.ThongTinBaoCaoDaiHoi thongTinBaoCaoDaiHoi)
        {

            // Same id rule as Edit GET: a missing id gives 400 before validation runs.
            if (iddaihoi == null || idkhuvuc == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            if (ModelState.IsValid)
            {
                try
                {
                    // Rows are found by the route ids, not by the IDDaiHoi and KhuVuc in the
                    // posted model. Those posted ids are never copied, so an edit cannot move a
                    // report to another pair.
                    var thongTinBaoCao = db.ThongTinBaoCaos.FirstOrDefault(d => d.IDDaiHoi == iddaihoi && d.KhuVuc == idkhuvuc);
                    var thongTinDaiHoi = db.ThongTinDaiHois.FirstOrDefault(d => d.IdDaiHoi == iddaihoi && d.KhuVuc == idkhuvuc);


                    if (thongTinBaoCao == null || thongTinDaiHoi == null)
                    {
                        return HttpNotFound();
                    }


                    // Names are stored exactly as posted. Index replaces them with UyVien names
                    // whenever a matching UyVien exists.
                    thongTinBaoCao.TenToChucDang = thongTinBaoCaoDaiHoi.TenToChucDang;
                    thongTinBaoCao.DaiHoiLanThu = thongTinBaoCaoDaiHoi.DaiHoiLanThu;
                    thongTinBaoCao.ThoiGian = thongTinBaoCaoDaiHoi.ThoiGian;
                    thongTinBaoCao.TruongBanKiemPhieu = thongTinBaoCaoDaiHoi.TruongBanKiemPhieu;
                    thongTinBaoCao.ThuKy = thongTinBaoCaoDaiHoi.ThuKy;
                    thongTinBaoCao.NhiemKy = thongTinBaoCaoDaiHoi.NhiemKy;
                    thongTinBaoCao.ThoiGianGhiBienBan = thongTinBaoCaoDaiHoi.ThoiGianGhiBienBan;

                    // Every count field is overwritten with the posted value, so a field left
                    // blank in the form is saved as whatever the binder produced for it.
                    thongTinDaiHoi.CongressType = thongTinBaoCaoDaiHoi.CongressType;
                    thongTinDaiHoi.NumberOfVoters = thongTinBaoCaoDaiHoi.NumberOfVoters;
                    thongTinDaiHoi.TotalDelegates = thongTinBaoCaoDaiHoi.TotalDelegates;
                    thongTinDaiHoi.DelegatesPresent = thongTinBaoCaoDaiHoi.DelegatesPresent;
                    thongTinDaiHoi.DelegatesPresentOfficial = thongTinBaoCaoDaiHoi.DelegatesPresentOfficial;
                    thongTinDaiHoi.OfficialDelegatesPresent = thongTinBaoCaoDaiHoi.OfficialDelegatesPresent;
                    thongTinDaiHoi.DelegatesDisqualified = thongTinBaoCaoDaiHoi.DelegatesDisqualified;
                    thongTinDaiHoi.OfficialDelegatesDisqualified = thongTinBaoCaoDaiHoi.OfficialDelegatesDisqualified;
                    thongTinDaiHoi.DelegatesAbsent = thongTinBaoCaoDaiHoi.DelegatesAbsent;
                    thongTinDaiHoi.OfficialDelegatesAbsent = thongTinBaoCaoDaiHoi.OfficialDelegatesAbsent;
                    thongTinDaiHoi.DelegatesPresentDuringVoting = thongTinBaoCaoDaiHoi.DelegatesPresentDuringVoting;
                    thongTinDaiHoi.OfficialDelegatesPresentDuringVoting = thongTinBaoCaoDaiHoi.OfficialDelegatesPresentDuringVoting;

                    thongTinDaiHoi.SoPhieuPhatRa = thongTinBaoCaoDaiHoi.SoPhieuPhatRa;
                    thongTinDaiHoi.SoPhieuThuVao = thongTinBaoCaoDaiHoi.SoPhieuThuVao;
                    thongTinDaiHoi.SoPhieuHopLe = thongTinBaoCaoDaiHoi.SoPhieuHopLe;
                    thongTinDaiHoi.SoPhieuKhongHopLe = thongTinBaoCaoDaiHoi.SoPhieuKhongHopLe;

                    // Both tracked rows are saved in one call, and the redirect shows the
                    // refreshed Index.
                    db.SaveChanges();
                    return RedirectToAction("Index", "ThongTinBaoCaoDaiHoi", new { iddaihoi, idkhuvuc });
                }
                catch (Exception ex)
                {
                    // Any exception from the lookups or from SaveChanges becomes a form-level
                    // error carrying its message. The posted model is then re-rendered below.
                    ModelState.AddModelError("", "Có lỗi xảy ra: " + ex.Message);
                }
            }

            // Reached after a caught error or an invalid model. ViewBag then holds neither ids nor
            // names, because they are set only in the GET action.
            return View(thongTinBaoCaoDaiHoi);
        }

        /// <summary>
        /// Releases the shared context when MVC disposes the controller at the end of the request.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                db.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
