/*
 * Manages the single report-information record kept for each pairing of a DaiHoi and a KhuVuc.
 * Index lists the records matching both ids. The Create and Edit GET actions load that pair's
 * display names into ViewBag for their views. Create POST works as an upsert on the pair, and Edit
 * POST saves the posted entity as modified. After a successful save, both POST actions redirect to
 * Index using the ids taken from the posted record.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using brivotix.Models;

namespace brivotix.Controllers
{
    [Authorize]
    public partial class ThongTinBaoCaosController : Controller
    { 

        // GET: ThongTinBaoCaos
        public ActionResult Index(int? iddaihoi, int? idkhuvuc)
        {


            // Both ids must match, so the list holds only records for this exact DaiHoi and KhuVuc
            // pairing.
            var r = db.ThongTinBaoCaos.Where(tt => tt.IDDaiHoi == iddaihoi && tt.KhuVuc == idkhuvuc).ToList();
            ViewBag.IdDaiHoi = iddaihoi;

            // The ids go back to the view so its links can keep the same filter.
            ViewBag.IdKhuVuc = idkhuvuc;


            return View(r);


        }

        // GET: ThongTinBaoCaos/Create
        public ActionResult Create(int? iddaihoi, int? idkhuvuc)
        {
            // The DaiHoi is looked up by its ID and by its IDDaiHoi/IDKhuVuc ownership, so a
            // DaiHoi id paired with another KhuVuc's id gives null here.
            DaiHoi dh = db.DaiHois.FirstOrDefault(d => d.ID == iddaihoi && d.IDKhuVuc == idkhuvuc);
            KhuVuc kv = db.KhuVucs.FirstOrDefault(k => k.ID == idkhuvuc);
            // A missing DaiHoi, or one that doesn't belong to this KhuVuc, returns 404 before any
            // ViewBag value is read.
            if (dh == null || kv == null)
            {
                return HttpNotFound();
            }
            ViewBag.IdDaiHoi = iddaihoi;

            ViewBag.IdKhuVuc = idkhuvuc;

            ViewBag.TenDaiHoi = dh.TenDaiHoi;

            // The KhuVuc entity's name is read from KhuVuc1.
            ViewBag.TenKhuVuc = kv.KhuVuc1;
            return View();
        }

        // POST: ThongTinBaoCaos/Create
        // To protect from overposting attacks, enable the specific properties you want to bind to, for 
        // more details see https://go.microsoft.com/fwlink/?LinkId=317598.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Create([Bind(Include = "TenToChucDang,DaiHoiLanThu,ThoiGian,TruongBanKiemPhieu,ThuKy,IDDaiHoi,KhuVuc,NhiemKy,ThoiGianGhiBienBan")] ThongTinBaoCao thongTinBaoCao, int? iddaihoi, int? idkhuvuc)
        {
            if (ModelState.IsValid)
            {

                // The match uses the pair from the posted form fields, not the iddaihoi/idkhuvuc
                // parameters. If a record for IDDaiHoi=3, KhuVuc=7 already exists, its fields are
                // overwritten instead of a second row being added.
                var thongTin = db.ThongTinBaoCaos.FirstOrDefault(t => t.IDDaiHoi == thongTinBaoCao.IDDaiHoi && t.KhuVuc == thongTinBaoCao.KhuVuc);
                if (thongTin != null)
                {
                    thongTin.TenToChucDang = thongTinBaoCao.TenToChucDang;
                    thongTin.DaiHoiLanThu = thongTinBaoCao.DaiHoiLanThu;
                    thongTin.ThoiGian = thongTinBaoCao.ThoiGian;
                    thongTin.TruongBanKiemPhieu = thongTinBaoCao.TruongBanKiemPhieu;
                    thongTin.ThuKy = thongTinBaoCao.ThuKy;
                    thongTin.IDDaiHoi = thongTinBaoCao.IDDaiHoi;
                    thongTin.KhuVuc = thongTinBaoCao.KhuVuc;
                    thongTin.NhiemKy = thongTinBaoCao.NhiemKy;
                    thongTin.ThoiGianGhiBienBan = thongTinBaoCao.ThoiGianGhiBienBan;
                    // The found record is tracked by db, so marking it Modified makes SaveChanges
                    // write all of its columns.
                    db.Entry(thongTin).State = System.Data.Entity.EntityState.Modified;

                }
                else
                {
                    db.ThongTinBaoCaos.Add(thongTinBaoCao);
                }
                ViewBag.IdDaiHoi = iddaihoi;

                ViewBag.IdKhuVuc = idkhuvuc;

               
                db.SaveChanges();
                // The redirect uses the posted pair, so Index shows the record that was just
                // saved.
                return RedirectToAction("Index", new { iddaihoi = thongTinBaoCao.IDDaiHoi, idkhuvuc = thongTinBaoCao.KhuVuc });
            }

            // When validation fails, the posted values are shown again and nothing is saved.
            return View(thongTinBaoCao);
        }


        // GET: ThongTinBaoCaos/Edit/5
        public ActionResult Edit(int? iddaihoi, int? idkhuvuc)
        {
            // The report is found by the same pair Index filters on, and the first match is
            // edited.
            ThongTinBaoCao thongTinBaoCao = db.ThongTinBaoCaos.FirstOrDefault(t => t.KhuVuc == idkhuvuc && t.IDDaiHoi == iddaihoi);
            if (thongTinBaoCao == null)
            {
                return HttpNotFound();
            }
            DaiHoi dh = db.DaiHois.FirstOrDefault(d => d.ID == iddaihoi && d.IDKhuVuc == idkhuvuc);
            KhuVuc kv = db.KhuVucs.FirstOrDefault(k => k.ID == idkhuvuc);
            ViewBag.IdDaiHoi = iddaihoi;

            ViewBag.IdKhuVuc = idkhuvuc;

            ViewBag.TenDaiHoi = dh.TenDaiHoi;

            ViewBag.TenKhuVuc = kv.KhuVuc1;

            return View(thongTinBaoCao);


        }



        // POST: ThongTinBaoCaos/Edit/5
        // To protect from overposting attacks, enable the specific properties you want to bind to, for 
        // more details see https://go.microsoft.com/fwlink/?LinkId=317598.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit([Bind(Include = "TenToChucDang,DaiHoiLanThu,ThoiGian,TruongBanKiemPhieu,ThuKy,IDDaiHoi,KhuVuc,NhiemKy,ThoiGianGhiBienBan")] ThongTinBaoCao thongTinBaoCao, int? iddaihoi, int? idkhuvuc)
        {
            if (ModelState.IsValid)
            {
                // Attaching the bound object as Modified makes SaveChanges update every column.
                // Any property left out of the Bind list is written with its default value.
                db.Entry(thongTinBaoCao).State = EntityState.Modified;
                ViewBag.IdDaiHoi = iddaihoi;

                ViewBag.IdKhuVuc = idkhuvuc;
                db.SaveChanges();
                return RedirectToAction("Index", new { iddaihoi = thongTinBaoCao.IDDaiHoi, idkhuvuc = thongTinBaoCao.KhuVuc });
            }

            return View(thongTinBaoCao);
        }
    }
}
