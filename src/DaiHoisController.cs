/*
 * Lists congresses for a logged-in user, narrowed to one area when a nonzero area number is given,
 * ordered by area and then ID. It also passes the view a map from area IDs to area names.
 */
using System.Linq;
using System.Web.Mvc;
using brivotix.Models;

namespace brivotix.Controllers
{
    [Authorize]
    public class DaiHoisController : Controller
    {
        private brivotixEntities db = new brivotixEntities();

        // GET: DaiHois
        public ActionResult Index(int? khuVuc)
        {
            var daiHois = db.DaiHois.AsQueryable();

            // Khu vực 0 (Quản lí) hoặc không có khu vực: xem tất cả đại hội
            if (khuVuc != null && khuVuc != 0)
            {
                daiHois = daiHois.Where(d => d.IDKhuVuc == khuVuc);
            }

            // Built from every area row. ToDictionary throws if two rows share an ID.
            ViewBag.KhuVucNames = db.KhuVucs.ToDictionary(k => k.ID, k => k.KhuVuc1);
            return View(daiHois.OrderBy(d => d.IDKhuVuc).ThenBy(d => d.ID).ToList());
        }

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
