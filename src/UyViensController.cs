/*
 * Manages the members of one "đại hội" and "khu vực" pair, and every query and write is scoped by
 * both ids. Members can be created and edited one at a time through forms, batch-saved as JSON
 * from the page, deleted by AJAX, or imported from an Excel sheet. After a write, each form and
 * import action redirects back to Index with the same pair of ids, and the pair is also passed
 * through ViewBag. All actions share one Entity Framework context, which is released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using brivotix.Models;
using Newtonsoft.Json;
using System.IO;
using OfficeOpenXml;

namespace brivotix.Controllers
{
    /// <summary>
    /// Every action requires an authenticated user.
    /// </summary>
    [Authorize]
    public class UyViensController : Controller
    {
        /// <summary>
        /// One context per controller instance, shared by all actions handling the request and
        /// disposed with the controller.
        /// </summary>
        private brivotixEntities db = new brivotixEntities();

        // GET: UyViens
        public ActionResult Index(int? iddaihoi, int? idkhuvuc)
        {
            // Loads only members matching both ids and eagerly loads their DaiHoi so the view can
            // read it without lazy loading.
            var uyViens = db.UyViens
                .Where(u => u.IDDaiHoi == iddaihoi && u.KhuVuc == idkhuvuc)
                .Include(u => u.DaiHoi)
                .ToList();

            ViewBag.IDDaiHoi = iddaihoi;
            ViewBag.IDKhuVuc = idkhuvuc;

            // The area name is only looked up when an area id was given; an unknown id leaves
            // KhuVucName null.
            if (idkhuvuc != null)
            {
                var khuVuc = db.KhuVucs.Find(idkhuvuc);
                ViewBag.KhuVucName = khuVuc?.KhuVuc1;
            }


            return View(uyViens);
        }

        public ActionResult Create(int? idkhuvuc, int? iddaihoi)
        {
            // Both ids are handed to the view so the form can post them back to the POST overload.
            ViewBag.IDDaiHoi = iddaihoi;
            ViewBag.IDKhuVuc =  idkhuvuc;
            return View();
        }

        // POST: UyViens/Create
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Create(UyVien uyVien, int idkhuvuc, int iddaihoi)
        {
            // The scope comes from the posted route values and overwrites whatever the bound model
            // carried.
            uyVien.KhuVuc = idkhuvuc;
            uyVien.IDDaiHoi = iddaihoi;

            //kiểm tra ID có bị trùng lặp trong cùng đại hội và khu vực không
            var existingUyVien = db.UyViens.Any(u => u.ID == uyVien.ID
                                                 && u.KhuVuc == idkhuvuc
                                                 && u.IDDaiHoi == iddaihoi);
            // The empty key makes this a model-level error, shown in the validation summary rather
            // than beside a field.
            if (existingUyVien)
            {
                ModelState.AddModelError("", "ID đã tồn tại");
            }

            // Nếu dữ liệu không hợp lệ, trả lại view để sửa
            if (!ModelState.IsValid)
            {

                // ViewBag is refilled because the redisplayed form needs the ids again to post
                // back.
                ViewBag.IDKhuVuc = idkhuvuc;
                ViewBag.IDDaiHoi = iddaihoi;
                return View(uyVien);
            }

            // Nếu dữ liệu hợp lệ, thêm vào cơ sở dữ liệu
            db.UyViens.Add(uyVien);
            db.SaveChanges();

            // Anonymous object member names become the idkhuvuc and iddaihoi query values that
            // Index expects.
            return RedirectToAction("Index", "UyViens", new { idkhuvuc, iddaihoi });

        }

        // GET: UyViens/Edit/5
        public ActionResult Edit(int? iddaihoi, int? idkhuvuc, int? id)
        {
            // Without an id there is no member to find, so the request is rejected with 400.
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            // The lookup uses all three ids, so an id that exists under another scope gives 404.
            UyVien uyVien = db.UyViens.FirstOrDefault(u => u.ID == id && u.KhuVuc == idkhuvuc && u.IDDaiHoi == iddaihoi);
            if (uyVien == null)
            {
                return HttpNotFound();
            }
            // The event name is found only if the event belongs to the given area; otherwise
            // DaiHoiName stays null.
            DaiHoi daiHoi = db.DaiHois.FirstOrDefault(d => d.ID == iddaihoi && d.IDKhuVuc == idkhuvuc);
            ViewBag.DaiHoiName = daiHoi?.TenDaiHoi;

            KhuVuc khuVuc = db.KhuVucs.Find(idkhuvuc);
            ViewBag.KhuVucName = khuVuc?.KhuVuc1;
            
            ViewBag.ID = id; // Để đảm bảo trường ID không bị thiếu trong View.
            
            ViewBag.IDDaiHoi = iddaihoi;
            ViewBag.IDKhuVuc = idkhuvuc;

            return View(uyVien);
        }

        // POST: UyViens/Edit/5
        // To protect from overposting attacks, enable the specific properties you want to bind to, for 
        // more details see https://go.microsoft.com/fwlink/?linkid=2123754.
        [HttpPost]
        [ValidateAntiForgeryToken]
        //Kiểm tra ID, iddaihoi, và idkhuvuc
        public ActionResult Edit(int iddaihoi, int idkhuvuc, int id,
                                     [Bind(Include = "ID,HoTenUyVien")] UyVien uyVien)
        {
            // The record is located by the route id, not by the bound ID, and the Bind list lets
            // only ID and HoTenUyVien come from the form.
            UyVien existingUyVien = db.UyViens.FirstOrDefault(
                u => u.ID == id && u.KhuVuc == idkhuvuc && u.IDDaiHoi == iddaihoi
                );

            // Nếu không tìm thấy bản ghi
            if (existingUyVien == null)
            {
                return HttpNotFound();
            }


            //Cập nhật chỉ thông tin cần thiết
            if (ModelState.IsValid)
            {
                // Only the name is copied onto the tracked entity, so scope and position stay as
                // stored.
                existingUyVien.HoTenUyVien = uyVien.HoTenUyVien;

                db.Entry(existingUyVien).State = System.Data.Entity.EntityState.Modified;
                db.SaveChanges();
                return RedirectToAction("Index", new { idkhuvuc = idkhuvuc, iddaihoi = iddaihoi });
            }

            // On invalid input the form is redisplayed with the ids it needs to post again.
            ViewBag.ID = id;
            ViewBag.IDDaiHoi = iddaihoi;
            ViewBag.IDKhuVuc = idkhuvuc;

            return View(uyVien);
        }
        public ActionResult DownloadSample(int iddaihoi, int idkhuvuc)
        {
            // Serves a fixed template workbook from Content; the two ids do not affect the result.
            var filePath = Server.MapPath("~/Content/mau2.xlsx");
            if (System.IO.File.Exists(filePath))
            {
                var fileBytes = System.IO.File.ReadAllBytes(filePath);
                var fileName = "mau2.xlsx";
                // The MIME type marks the bytes as an .xlsx workbook, and fileName sets the
                // download name.
                return File(fileBytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
            }
            return HttpNotFound("File mẫu không tồn tại.");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Save(string data, int IDDaiHoi, int IDKhuVuc)
        {
            try
            {
                // Every outcome of Save, including errors, is returned as JSON with success and
                // message, so the calling script never gets an error page.
                if (string.IsNullOrEmpty(data))
                {
                    return Json(new { success = false, message = "Không có dữ liệu để lưu." });
                }

                // data is expected to be a JSON array of UyVien objects.
                var uyViens = JsonConvert.DeserializeObject<List<UyVien>>(data);

                if (uyViens == null || !uyViens.Any())
                {
                    return Json(new { success = false, message = "Dữ liệu không hợp lệ." });
                }
                // Kiểm tra chỉ được có 1 Trưởng ban và 1 Thư ký
                var truongBanCount = uyViens.Count(x => x.ChucVu == "Trưởng ban");
                var thuKyCount = uyViens.Count(x => x.ChucVu == "Thư ký");

                // Only the posted list is counted, not rows already stored; for example two "Thư
                // ký" entries in one payload are refused before anything is written.
                if (truongBanCount > 1 || thuKyCount > 1)
                {
                    return Json(new { success = false, message = "Chỉ được phép có 1 Trưởng ban và 1 Thư ký trong mỗi đại hội và khu vực." });
                }



                // Existing members in scope are loaded once, and each posted item is matched by ID
                // in memory.
                var existingRecords = db.UyViens.Where(u => u.IDDaiHoi == IDDaiHoi && u.KhuVuc == IDKhuVuc).ToList();

                foreach (var item in uyViens)
                {
                    var existing = existingRecords.FirstOrDefault(u => u.ID == item.ID);
                    // Unmatched items are inserted with the scope forced on them; matched ones get
                    // their name and position overwritten. For example, posting IDs 1 and 5 when
                    // only 1 is stored updates 1 and adds 5.
                    if (existing == null)
                    {
                        item.IDDaiHoi = IDDaiHoi;
                        item.KhuVuc = IDKhuVuc;
                        db.UyViens.Add(item);
                    }
                    else
                    {
                        existing.HoTenUyVien = item.HoTenUyVien;
                        existing.ChucVu = item.ChucVu;
                        db.Entry(existing).State = System.Data.Entity.EntityState.Modified;
                    }
                }

                // One SaveChanges writes all inserts and updates together, so an exception leaves
                // none of them saved.
                db.SaveChanges();

                // Trả về JSON để thông báo thành công
                return Json(new { success = true, message = "Dữ liệu đã được lưu thành công!" });
            }
            catch (Exception ex)
            {
                // Trả về thông báo lỗi
                return Json(new { success = false, message = "Có lỗi xảy ra: " + ex.Message });
            }
        }
        //POST: UyViens/Delete/5
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete(int ID, int IDDaiHoi, int IDKhuVuc)
        {
            // Results are JSON with only a message, and no success flag, for both failure and
            // success.
            try
            {
                // Kiểm tra sự tồn tại của bản ghi
                var record = db.UyViens.FirstOrDefault(u => u.ID == ID && u.IDDaiHoi == IDDaiHoi && u.KhuVuc == IDKhuVuc);

                // A record is found only if all three ids match, so a member of another scope is
                // never removed.
                if (record == null)
                {
                    return Json(new { message = "Không tìm thấy bản ghi để xóa." });
                }

                db.UyViens.Remove(record);
                db.SaveChanges();

                return Json(new { message = "Xóa thành công!" });
            }
            catch (Exception ex)
            {
                return Json(new { message = "Có lỗi xảy ra: " + ex.Message });
            }
        }


        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Import(HttpPostedFileBase file, int iddaihoi, int idkhuvuc)
        {
            try
            {
                // A missing or empty upload skips processing and only sets an error message before
                // the redirect.
                if (file != null && file.ContentLength > 0)
                {
                    using (var package = new ExcelPackage(file.InputStream))
                    {
                        // Only the first worksheet is read; row 1 is treated as a header, so a
                        // sheet with at most one row counts as empty.
                        var worksheet = package.Workbook.Worksheets.First();

                        if (worksheet.Dimension == null || worksheet.Dimension.End.Row <= 1)
                        {
                            TempData["ErrorMessage"] = "File không có dữ liệu hoặc không đúng định dạng!";
                            return RedirectToAction("Index", new { iddaihoi = iddaihoi, idkhuvuc = idkhuvuc });
                        }

                        // Lấy danh sách ID hiện có
                        var existingIds = db.UyViens
                            .Where(u => u.IDDaiHoi == iddaihoi && u.KhuVuc == idkhuvuc)
                            .Select(u => u.ID)
                            .ToList();

                        // Xác định ID lớn nhất hiện tại hoặc bắt đầu từ 1
                        int newIdStart = existingIds.Count > 0 ? existingIds.Max() + 1 : 1;

                        // Tạo danh sách tạm để lưu dữ liệu chưa ghi vào DB
                        var listToAdd = new List<UyVien>();

                        // Column 1 holds the ID and column 2 the name; ChucVu is not read from the
                        // sheet.
                        for (int row = 2; row <= worksheet.Dimension.End.Row; row++)
                        {
                            var hoTen = worksheet.Cells[row, 2].Text; // Họ tên

                            // Xử lý giá trị ID thủ công
                            if (!int.TryParse(worksheet.Cells[row, 1].Text, out int id))
                            {
                                // A bad ID only skips its row: messages pile up in TempData while
                                // the other rows are still saved.
                                TempData["ErrorMessage"] += $"ID không hợp lệ tại dòng {row}. ";
                                continue; // Bỏ qua dòng không hợp lệ
                            }

                            // Xử lý trùng ID trong tệp
                            if (existingIds.Contains(id))
                            {
                                // A clashing ID is replaced by the next unused number. Because
                                // existingIds also gains each accepted ID, clashes inside the file
                                // are caught too: with stored IDs 1 to 3 and rows 2, 4, 2, the
                                // rows get IDs 4, 5 and 6.
                                while (existingIds.Contains(newIdStart))
                                    newIdStart++;
                                id = newIdStart; // Gán ID mới chưa dùng
                            }

                            var uyVien = new UyVien
                            {
                                ID = id,
                                HoTenUyVien = hoTen,
                                KhuVuc = idkhuvuc,
                                IDDaiHoi = iddaihoi
                            };

                            // newIdStart advances on every accepted row, even without a clash; the
                            // while loop skips any numbers already taken.
                            newIdStart++; // Tăng ID mới
                            existingIds.Add(id); // Thêm ID mới vào danh sách tạm
                            listToAdd.Add(uyVien);
                        }

                        // Lưu dữ liệu vào DB
                        db.UyViens.AddRange(listToAdd);
                        // All rows are saved in one batch after the loop, so an exception during
                        // saving stores none of them and reports the error through TempData.
                        db.SaveChanges();
                    }
                }
                else
                {
                    TempData["ErrorMessage"] = "Vui lòng chọn file để import.";
                }

                return RedirectToAction("Index", new { iddaihoi = iddaihoi, idkhuvuc = idkhuvuc });
            }
            catch (Exception ex)
            {
                TempData["ErrorMessage"] = "Có lỗi xảy ra trong quá trình import: " + ex.Message;
                return RedirectToAction("Index", new { iddaihoi = iddaihoi, idkhuvuc = idkhuvuc });
            }
        }




        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing the context releases its database connection; this runs only when
                // managed resources are being freed.
                db.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
