/*
 * Manages PhieuBau rows for one IDDaiHoi and KhuVuc pair, where each PhieuBau ID stands for a
 * group holding one row per UngCuVien of that pair with an IsCheck flag. NhapPhieuBau shows the
 * entry form, and ThemPhieuBau posts the selected UngCuVien IDs back and adds numberOfCopies new
 * groups, filling unused IDs first. Index pages through all rows of the pair. Edit and Delete load
 * one whole group, and their POST actions rewrite its IsCheck flags or remove it. The posted
 * actions check ThongTinDaiHoi.NumberOfVoters for the same pair, and all actions share the single
 * context db.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using PagedList;
using brivotix.Models;

namespace brivotix.Controllers
{
    /// <summary>
    /// Every action requires an authenticated user.
    /// </summary>
    [Authorize]
    public class PhieuBausController : Controller
    {
        /// <summary>
        /// One context per controller instance; every query and SaveChanges goes through it, and
        /// Dispose releases it.
        /// </summary>
        private brivotixEntities db = new brivotixEntities();

        /// <summary>
        /// Lists the UngCuViens of the pair and stores the pair in ViewBag so the form can post it
        /// to ThemPhieuBau, whose pair parameters are non-nullable.
        /// </summary>
        public ActionResult NhapPhieuBau(int? iddaihoi, int? idkhuvuc)
        {
            var ungCuViens = db.UngCuViens.Where(ucv => ucv.IDDaiHoi == iddaihoi && ucv.KhuVuc == idkhuvuc).ToList();
            ViewBag.IDDaiHoi = iddaihoi;
            ViewBag.IDKhuVuc = idkhuvuc;
            return View(ungCuViens);
        }


        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ThemPhieuBau(int[] selectedCandidates, int? numberOfCopies, string quickSubmit, int iddaihoi, int idkhuvuc)
        {
            // No groups are created until a ThongTinDaiHoi row exists for the pair; the error
            // travels in TempData because the response is a redirect.
            var thongTinDaiHoi = db.ThongTinDaiHois.FirstOrDefault(ucv => ucv.IdDaiHoi == iddaihoi && ucv.KhuVuc == idkhuvuc);
            if (thongTinDaiHoi == null)
            {
                TempData["ErrorMessage"] = "Thông tin đại hội cần được nhập trước để tiếp tục.";
                return RedirectToAction("NhapPhieuBau", new { idkhuvuc = idkhuvuc, iddaihoi = iddaihoi });
            }

            // Kiểm tra số lượng ứng cử viên đã chọn có vượt quá NumberOfVoters không
            if (selectedCandidates != null && selectedCandidates.Length > thongTinDaiHoi.NumberOfVoters)
            {
                // A null selectedCandidates passes this check, and every row is then created with
                // IsCheck false. If NumberOfVoters is null, the lifted comparison is false and any
                // count passes.
                TempData["ErrorMessage"] = "Số ứng cử viên đã được chọn không được lớn hơn " + thongTinDaiHoi.NumberOfVoters.ToString();
                return RedirectToAction("NhapPhieuBau", new { idkhuvuc = idkhuvuc, iddaihoi = iddaihoi });
            }

            // Find the largest ID
            var maxid = db.PhieuBaus.Max(pb => (int?)pb.ID);
            // The maximum is taken over the whole table, not just this pair, and an empty table
            // gives 0.
            int nextPhieuBauId = maxid ?? 0;

            // The list holds one ID per row, so it has repeats; Except below yields distinct
            // values.
            var existingIds = db.PhieuBaus
                .Where(ucv => ucv.IDDaiHoi == iddaihoi && ucv.KhuVuc == idkhuvuc)
                .Select(pb => pb.ID)
                .ToList();

            // Generate a list of missing IDs
            var missingIds = Enumerable.Range(1, nextPhieuBauId)
                                       .Except(existingIds)
                                       .ToList();

            // Each new group gets exactly these UngCuViens, loaded once before the loop.
            var ungCuViens = db.UngCuViens.Where(ucv => ucv.IDDaiHoi == iddaihoi && ucv.KhuVuc == idkhuvuc).ToList();
            int newPhieubausnhapthem = 0;
            int phieumax = 0;
            // A null numberOfCopies makes the lifted comparison false, so, as with 0, no group is
            // added.
            for (int i = 0; i < numberOfCopies; i++)
            {
                int phieuid;
                // Unused IDs are taken in ascending order, because Range is ascending and Except
                // keeps that order. Example: table max 5 and pair IDs 1, 2, 4 give missingIds [3,
                // 5], so three copies get IDs 3, 5 and 6.
                if (!missingIds.Any())
                {
                    phieuid = ++nextPhieuBauId;
                }
                else
                {
                    phieuid = missingIds.First();
                }

                if (missingIds.Any())
                {
                    // Removing the consumed ID keeps the next pass from reusing it.
                    missingIds.RemoveAt(0);
                }

                // Selected IDs that match no UngCuVien of the pair are ignored. With no
                // UngCuViens, an ID is still consumed and counted but no row is added.
                foreach (var ungCuVien in ungCuViens)
                {
                    var phieuMoi = new PhieuBau
                    {
                        IDUngCuVien = ungCuVien.ID,
                        ID = phieuid,
                        IsCheck = selectedCandidates != null && selectedCandidates.Contains(ungCuVien.ID),
                        KhuVuc = ungCuVien.KhuVuc,
                        IDDaiHoi = ungCuVien.IDDaiHoi
                    };
                    db.PhieuBaus.Add(phieuMoi);
                   
                }
                // Counts groups, not rows.
                newPhieubausnhapthem++;
            }

            // This query reads the database before SaveChanges, so the groups added above are not
            // in it. That is why they are added on the next line, e.g. 4 saved groups plus 3 new
            // ones reports 7.
            int newphieu = db.PhieuBaus.Where(pb => pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc).GroupBy(pb => pb.ID).Count();
            phieumax = newphieu + newPhieubausnhapthem;
            TempData["SuccessMessage"] = string.Format("Đã nhập thành công {0} phiếu bầu mới. Tổng số phiếu hiện tại: {1}.", newPhieubausnhapthem, phieumax);
            ViewBag.IDDaiHoi = iddaihoi;
            ViewBag.IDKhuVuc = idkhuvuc;
            // Save changes
            db.SaveChanges();

            // Redirecting after the POST returns the user to the entry form of the same pair.
            return RedirectToAction("NhapPhieuBau", "PhieuBaus", new { idkhuvuc = idkhuvuc, iddaihoi = iddaihoi });
        }



        /// <summary>
        /// The name comes from a subquery that matches the UngCuVien by ID and by the same pair,
        /// joining Dem and Ten with a space.
        /// </summary>
        public ActionResult Index(int? searchID, int iddaihoi, int idkhuvuc, int? page)
        {

            var phieuBausQuery = db.PhieuBaus
        .Where(pb => pb.KhuVuc == idkhuvuc && pb.IDDaiHoi == iddaihoi)
        .Select(pb => new PhieuBauViewModel
        {
            ID = pb.ID,
            IDUngCuVien = pb.IDUngCuVien,
            IsChecked = pb.IsCheck,
            TenUngCuVien = db.UngCuViens
                              .Where(u => u.ID == pb.IDUngCuVien && u.KhuVuc == idkhuvuc && u.IDDaiHoi == iddaihoi)
                              .Select(u => u.Dem + " " + u.Ten)
                              .FirstOrDefault(),
            KhuVuc = idkhuvuc, // Add KhuVuc
            IDDaiHoi = iddaihoi // Add IDDaiHoi
        });
            // The search narrows the list to one group ID but leaves paging in place.
            if (searchID.HasValue)
            {
                phieuBausQuery = phieuBausQuery.Where(pb => pb.ID == searchID.Value);
            }

            int pageSize = 10;
            int pageNumber = page ?? 1;
            // All matching rows are loaded and then paged in memory, ten rows per page. A group
            // can therefore be split across pages.
            var pagedPhieuBaus = phieuBausQuery.OrderBy(pb => pb.ID).ThenBy(pb => pb.IDUngCuVien).ToList().ToPagedList(pageNumber, pageSize);

            // Lưu ID của trang cuối cùng của trang trước đó
            int? previousPageLastId = null;
            // For page 3, the first 20 rows in ID order are read and the ID of the 20th is kept.
            // Because ordering is by ID alone, tie order does not change that ID.
            if (pageNumber > 1)
            {
                var previousPageItems = phieuBausQuery.OrderBy(pb => pb.ID).Take((pageNumber - 1) * pageSize).ToList();
                previousPageLastId = previousPageItems.LastOrDefault()?.ID;
            }
            // Pass the last ID of the previous page to the View
            ViewBag.PreviousID = previousPageLastId;

            ViewBag.IDDaiHoi = iddaihoi;
            ViewBag.IDKhuVuc = idkhuvuc;
            return View(pagedPhieuBaus);
        }
     

        /// <summary>
        /// The single row identified by iducv only confirms the group exists; the view receives
        /// every row of the group idphieu.
        /// </summary>
        public ActionResult Edit(int iddaihoi, int idkhuvuc, int idphieu, int iducv)
        {
            var originalPhieuBau = db.PhieuBaus.FirstOrDefault(pb => pb.ID == idphieu &&
                                                     pb.IDDaiHoi == iddaihoi &&
                                                     pb.KhuVuc == idkhuvuc &&
                                                     pb.IDUngCuVien == iducv
                                                     );
            if (originalPhieuBau == null)
            {
                return HttpNotFound();
            }

            // Unlike Index, the name subquery here matches the UngCuVien by ID only.
            var phieuBausQuery = db.PhieuBaus
                .Where(pb => pb.ID == idphieu && pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc)
                .Select(pb => new PhieuBauViewModel
                {
                    ID = pb.ID,
                    IDUngCuVien = pb.IDUngCuVien,
                    IsChecked = pb.IsCheck,
                    TenUngCuVien = db.UngCuViens
                                      .Where(u => u.ID == pb.IDUngCuVien)
                                      .Select(u => u.Dem + " " + u.Ten)
                                      .FirstOrDefault(),
                    KhuVuc = idkhuvuc, // Add KhuVuc
                    IDDaiHoi = iddaihoi // Add IDDaiHoi
                });

            var viewModels = phieuBausQuery.ToList();
            ViewBag.iducv = originalPhieuBau.IDUngCuVien;
            ViewBag.IDPhieu = originalPhieuBau.ID;
            ViewBag.IDKhuVuc = originalPhieuBau.KhuVuc;
            ViewBag.IDDaiHoi = originalPhieuBau.IDDaiHoi;
            return View(viewModels);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit(List<PhieuBauViewModel> viewModel, int iddaihoi, int idkhuvuc, int idphieu, int iducv)
        {
            // The check uses the pair from the route values, not the pair carried in the posted
            // items.
            var thongTinDaiHoi = db.ThongTinDaiHois.FirstOrDefault(t => t.IdDaiHoi == iddaihoi && t.KhuVuc == idkhuvuc);
            if (thongTinDaiHoi == null)
            {
                // Xử lý trường hợp không tìm thấy thông tin Đại Hội phù hợp
                TempData["ErrorMessage"] = "Không tìm thấy thông tin Đại Hội cho khu vực này.";
                return View(viewModel); // Trả về view hiện tại với thông báo lỗi
            }
            // A null NumberOfVoters counts as 0, so any checked item is then over the limit.
            // Example: a limit of 3 with 4 checked redirects back to the GET Edit.
            int numberOfVoters = thongTinDaiHoi.NumberOfVoters ?? 0;
            int selectedCount = viewModel.Count(v => v.IsChecked);
            if (selectedCount > numberOfVoters)
            {
                TempData["ErrorMessage"] = $"Số lượng phiếu đã chọn đã vượt quá số người cần bầu là ({numberOfVoters}).";
                return RedirectToAction("Edit", "PhieuBaus", new {  iddaihoi, idkhuvuc, idphieu, iducv });
            }

            // The limit check above runs before model validation.
            if (ModelState.IsValid)
            {
                foreach (var item in viewModel)
                {
                    // Each posted item is matched by its own ID and IDUngCuVien within the route
                    // pair. Items with no matching row are skipped without an error.
                    var phieuBau = db.PhieuBaus.FirstOrDefault(pb => pb.ID == item.ID &&
                                                                      pb.IDDaiHoi == iddaihoi &&
                                                                      pb.KhuVuc == idkhuvuc &&
                                                                      pb.IDUngCuVien == item.IDUngCuVien);

                    if (phieuBau != null)
                    {
                        phieuBau.IsCheck = item.IsChecked;
                        db.Entry(phieuBau).State = System.Data.Entity.EntityState.Modified;
                    }
                }
                

                // One SaveChanges writes all flag changes together after the loop.
                db.SaveChanges();
                return RedirectToAction("Index", "PhieuBaus", new {  iddaihoi, idkhuvuc});

            }
            else
            {
                ViewBag.IDKhuVuc = idkhuvuc;
                ViewBag.IDDaiHoi = iddaihoi;
                return View(viewModel); // Trả về view hiện tại với ModelState.IsValid = false
            }
        }



        /// <summary>
        /// Confirms that group idphieu has at least one row, then shows all of its rows.
        /// </summary>
        public ActionResult Delete(int iddaihoi, int idkhuvuc, int idphieu)
        {
            var phieuToDelete = db.PhieuBaus.FirstOrDefault(pb => pb.ID == idphieu &&
                                                     pb.IDDaiHoi == iddaihoi &&
                                                     pb.KhuVuc == idkhuvuc);
            if (phieuToDelete == null)
            {
                return HttpNotFound();
            }

            var phieuBausQuery = db.PhieuBaus
                .Where(pb => pb.ID == idphieu && pb.IDDaiHoi == iddaihoi && pb.KhuVuc == idkhuvuc)
                .Select(pb => new PhieuBauViewModel
                {
                    ID = pb.ID,
                    IDUngCuVien = pb.IDUngCuVien,
                    IsChecked = pb.IsCheck,
                    TenUngCuVien = db.UngCuViens
                                      .Where(u => u.ID == pb.IDUngCuVien)
                                      .Select(u => u.Dem + " " + u.Ten)
                                      .FirstOrDefault(),
                    KhuVuc = idkhuvuc, // Add KhuVuc
                    IDDaiHoi = iddaihoi // Add IDDaiHoi
                });

            var viewModels = phieuBausQuery.ToList();
            ViewBag.IDKhuVuc = idkhuvuc;
            ViewBag.IDDaiHoi = iddaihoi;
            return View(viewModels);
        }



        /// <summary>
        /// Both the route name and the method name are DeleteConfirmed, so the form has to post to
        /// that name rather than to Delete.
        /// </summary>
        [HttpPost, ActionName("DeleteConfirmed")]
        [ValidateAntiForgeryToken]
        public ActionResult DeleteConfirmed(int iddaihoi, int idkhuvuc, int idphieu)
        {
            var phieusToDelete = db.PhieuBaus.Where(pb => pb.ID == idphieu &&
                                                          pb.IDDaiHoi == iddaihoi &&
                                                          pb.KhuVuc == idkhuvuc);
            // The filter is a query object, so RemoveRange enumerates it and removes every row of
            // the group. An ID with no rows removes nothing.
            if (phieusToDelete != null)
            {
                db.PhieuBaus.RemoveRange(phieusToDelete);
                db.SaveChanges();
            }
            return RedirectToAction("Index", "PhieuBaus", new { iddaihoi, idkhuvuc });
        }

        /// <summary>
        /// Releases the context together with the controller.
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
