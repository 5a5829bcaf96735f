/*
 * Lists, creates and edits ThongTinDaiHoi records, each identified by the pair IdDaiHoi and
 * KhuVuc, through one brivotixEntities context held per controller instance. The Create form is
 * shown only when the DaiHoi and KhuVuc exist. Saving it requires a ThongTinBaoCao for the same
 * pair, then updates that pair's existing record or adds a new one. Edit overwrites the posted
 * record directly. Each successful save redirects to Index for the same pair, and Dispose releases
 * the context.
 */
using System;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using brivotix.Models;

namespace brivotix.Controllers
{
    /// <summary>
    /// Every action requires an authenticated user; anonymous requests are rejected before any
    /// action runs.
    /// </summary>
    [Authorize]
    public class ThongTinDaiHoisController : Controller
    {
        /// <summary>
        /// Shared by all actions of this controller instance and released only in Dispose.
        /// </summary>
        private brivotixEntities db = new brivotixEntities();


        public ActionResult Index(int? iddaihoi, int? idkhuvuc)
        {
            // No match gives an empty list, so the view renders with no rows instead of returning
            // not-found.
            var thongtin = db.ThongTinDaiHois.Where(tt => tt.IdDaiHoi == iddaihoi && tt.KhuVuc == idkhuvuc).ToList();
            return View(thongtin);
        }
   
        // GET: ThongTinDaiHois/Create
        public ActionResult Create(int? iddaihoi, int? idkhuvuc)
        {
            // The DaiHoi must also belong to the given KhuVuc; an existing DaiHoi under another
            // KhuVuc still yields 404.
            var dh = db.DaiHois.FirstOrDefault(d => d.ID == iddaihoi && d.IDKhuVuc == idkhuvuc);
            var kv = db.KhuVucs.FirstOrDefault(k => k.ID == idkhuvuc);
            if (dh == null || kv == null)
            {
                return HttpNotFound();
            }
            // Passes the pair and the display names to the form; none of this is stored in the
            // model.
            ViewBag.IdDaiHoi = iddaihoi;
            ViewBag.IdKhuVuc = idkhuvuc;
            ViewBag.TenDaiHoi = dh.TenDaiHoi;
            ViewBag.TenKhuVuc = kv.KhuVuc1;
            return View();
        }

        // POST: ThongTinDaiHois/Create
        // To protect from overposting attacks, enable the specific properties you want to bind to, for 
        // more details see https://go.microsoft.com/fwlink/?LinkId=317598.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Create([Bind(Include = "IdDaiHoi,CongressType,NumberOfVoters,TotalDelegates,DelegatesPresent,DelegatesPresentOfficial,OfficialDelegatesPresent,DelegatesDisqualified,OfficialDelegatesDisqualified,DelegatesAbsent,OfficialDelegatesAbsent,DelegatesPresentDuringVoting,OfficialDelegatesPresentDuringVoting,SoPhieuPhatRa,SoPhieuThuVao,SoPhieuHopLe,SoPhieuKhongHopLe,KhuVuc")] ThongTinDaiHoi thongTinDaiHoi, int? iddaihoi, int? idkhuvuc)
        {
            // Keys come from the posted model, not from the iddaihoi and idkhuvuc parameters, so
            // the form must post IdDaiHoi and KhuVuc.
            var thongTinBaoCao = db.ThongTinBaoCaos.FirstOrDefault(t => t.IDDaiHoi == thongTinDaiHoi.IdDaiHoi && t.KhuVuc == thongTinDaiHoi.KhuVuc);
            if (thongTinBaoCao != null)
            {
                if (ModelState.IsValid)
                {
                    // Acts as an upsert: a second Create for the same pair overwrites the first
                    // record's values instead of adding another row.
                    var checkTTDH = db.ThongTinDaiHois.FirstOrDefault(t => t.IdDaiHoi == thongTinDaiHoi.IdDaiHoi && t.KhuVuc == thongTinDaiHoi.KhuVuc);
                    if (checkTTDH != null)
                    {

                        // Copies every bound field except the two keys, which already match by the
                        // lookup above.
                        checkTTDH.CongressType = thongTinDaiHoi.CongressType;
                        checkTTDH.NumberOfVoters = thongTinDaiHoi.NumberOfVoters;
                        checkTTDH.TotalDelegates = thongTinDaiHoi.TotalDelegates;
                        checkTTDH.DelegatesPresent = thongTinDaiHoi.DelegatesPresent;
                        checkTTDH.DelegatesPresentOfficial = thongTinDaiHoi.DelegatesPresentOfficial;
                        checkTTDH.OfficialDelegatesPresent = thongTinDaiHoi.OfficialDelegatesPresent;
                        checkTTDH.DelegatesDisqualified = thongTinDaiHoi.DelegatesDisqualified;
                        checkTTDH.OfficialDelegatesDisqualified = thongTinDaiHoi.OfficialDelegatesDisqualified;
                        checkTTDH.DelegatesAbsent = thongTinDaiHoi.DelegatesAbsent;
                        checkTTDH.OfficialDelegatesAbsent = thongTinDaiHoi.OfficialDelegatesAbsent;
                        checkTTDH.DelegatesPresentDuringVoting = thongTinDaiHoi.DelegatesPresentDuringVoting;
                        checkTTDH.OfficialDelegatesPresentDuringVoting = thongTinDaiHoi.OfficialDelegatesPresentDuringVoting;
                        checkTTDH.SoPhieuPhatRa = thongTinDaiHoi.SoPhieuPhatRa;
                        checkTTDH.SoPhieuThuVao = thongTinDaiHoi.SoPhieuThuVao;
                        checkTTDH.SoPhieuHopLe = thongTinDaiHoi.SoPhieuHopLe;
                        checkTTDH.SoPhieuKhongHopLe = thongTinDaiHoi.SoPhieuKhongHopLe;
                        // Marks the whole entity modified, so all its columns are written on save.
                        db.Entry(checkTTDH).State = EntityState.Modified;
                    }
                    else
                    {
                        db.ThongTinDaiHois.Add(thongTinDaiHoi);
                    }
                    // One save covers either the update or the insert.
                    db.SaveChanges();
                    return RedirectToAction("Index", new { iddaihoi = thongTinDaiHoi.IdDaiHoi, idkhuvuc = thongTinDaiHoi.KhuVuc });
                }
                else
                {
                    // Redirects back to the Create GET with the message in TempData; the posted
                    // values are not carried back into the form.
                    TempData["ErrorMessage"] = "Dữ liệu không hợp lệ. Vui lòng kiểm tra lại.";
                    return RedirectToAction("Create", "ThongTinDaiHois", new { iddaihoi = thongTinDaiHoi.IdDaiHoi, idkhuvuc = thongTinDaiHoi.KhuVuc });
                }
            }
            else
            {
                // Without a ThongTinBaoCao for the pair nothing is saved, whatever the model
                // state.
                TempData["ErrorMessage"] = "Cần nhập thông tin báo cáo trước.";
                return RedirectToAction("Create", "ThongTinDaiHois", new { iddaihoi = thongTinDaiHoi.IdDaiHoi, idkhuvuc = thongTinDaiHoi.KhuVuc });
            }
            
        }

        // GET: ThongTinDaiHois/Edit/5
        public ActionResult Edit(int? iddaihoi, int? idkhuvuc)
        {
            // Looks the record up by the pair; when it is missing the response is 404.
            var thongTinDaiHoi = db.ThongTinDaiHois.FirstOrDefault(t => t.KhuVuc == idkhuvuc && t.IdDaiHoi == iddaihoi);

            if (thongTinDaiHoi == null)
            {
                return HttpNotFound();
            }
            ViewBag.IdDaiHoi = iddaihoi;
            ViewBag.IdKhuVuc = idkhuvuc;
            return View(thongTinDaiHoi);
        }
        // POST: ThongTinDaiHois/Edit/5
        // To protect from overposting attacks, enable the specific properties you want to bind to, for 
        // more details see https://go.microsoft.com/fwlink/?LinkId=317598.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit([Bind(Include = "IdDaiHoi,CongressType,NumberOfVoters,TotalDelegates,DelegatesPresent,DelegatesPresentOfficial,OfficialDelegatesPresent,DelegatesDisqualified,OfficialDelegatesDisqualified,DelegatesAbsent,OfficialDelegatesAbsent,DelegatesPresentDuringVoting,OfficialDelegatesPresentDuringVoting,SoPhieuPhatRa,SoPhieuThuVao,SoPhieuHopLe,SoPhieuKhongHopLe,KhuVuc")] ThongTinDaiHoi thongTinDaiHoi, int? iddaihoi, int? idkhuvuc)
        {
            if (ModelState.IsValid)
            {
                // Attaches the posted object without reloading it, so every mapped property is
                // written from it, including any not in the Bind list, which keep whatever the
                // binder left.
                db.Entry(thongTinDaiHoi).State = EntityState.Modified;
                ViewBag.IdDaiHoi = iddaihoi;
                ViewBag.IdKhuVuc = idkhuvuc;
                db.SaveChanges();
                return RedirectToAction("Index", new { iddaihoi = thongTinDaiHoi.IdDaiHoi, idkhuvuc = thongTinDaiHoi.KhuVuc });
            }
            // Redisplays the form with the posted values and the validation errors.
            return View(thongTinDaiHoi);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Frees the context only on explicit disposal, not from a finalizer.
                db.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
