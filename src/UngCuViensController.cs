/*
 * Handles listing, viewing, creating, editing, bulk JSON saving, deleting and Excel importing of
 * UngCuVien records, each scoped by an IDDaiHoi and KhuVuc pair passed in the request. Every
 * lookup matches ID together with both scope values, and new or imported records take their scope
 * from the request parameters rather than from posted data. Form actions render views and carry
 * the scope forward through ViewBag. Save and Delete answer with a JSON message, while Import
 * reports through TempData and redirects back to Index.
 */
using OfficeOpenXml;
using brivotix.Models;
using Newtonsoft.Json;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;

namespace brivotix.Controllers
{
    /// <summary>
    /// Every action requires an authenticated user.
    /// </summary>
    [Authorize]
    public class UngCuViensController : Controller
    {
        /// <summary>
        /// One context per controller instance, shared by all actions and released in Dispose.
        /// </summary>
        private brivotixEntities db = new brivotixEntities();

        // GET: UngCuViens
        public ActionResult Index(int? iddaihoi, int? idkhuvuc)
        {
            // The query is deferred and runs at ToList below; Include loads each record's DaiHoi
            // in the same query.
            var ungCuVien = db.UngCuViens.Where(u => u.IDDaiHoi == iddaihoi && u.KhuVuc == idkhuvuc).Include(u => u.DaiHoi);
            ViewBag.IDDaiHoi = iddaihoi;
            ViewBag.IDKhuVuc = idkhuvuc;
            // The name lookup runs only when a KhuVuc is given; Find returns null for an unknown
            // ID, so KhuVucName then stays null.
            if (idkhuvuc.HasValue)
            {
                var khuVuc = db.KhuVucs.Find(idkhuvuc); // Sử dụng Find để tìm trực tiếp theo ID
                ViewBag.KhuVucName = khuVuc?.KhuVuc1; // Lưu tên vào ViewBag
            }

            return View(ungCuVien.ToList());
        }


        // GET: UngCuViens/Details/5
        public ActionResult Details(int? id, int? iddaihoi, int? idkhuvuc)
        {
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }
            // A record whose ID exists but under another IDDaiHoi or KhuVuc is treated as not
            // found.
            UngCuVien ungCuVien = db.UngCuViens.FirstOrDefault(u => u.ID == id && u.IDDaiHoi == iddaihoi && u.KhuVuc == idkhuvuc);
            if (ungCuVien == null)
            {
                return HttpNotFound();
            }
            return View(ungCuVien);
        }

        // GET: UngCuViens/Create
        public ActionResult Create(int? idkhuvuc, int? iddaihoi)
        {
            ViewBag.IDDaiHoi = iddaihoi;
            ViewBag.IDKhuVuc = idkhuvuc;
            return View();
        }

        // POST: UngCuViens/Create
        // To protect from overposting attacks, enable the specific properties you want to bind to, for 
        // more details see https://go.microsoft.com/fwlink/?LinkId=317598.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Create(UngCuVien ungCuVien, int idkhuvuc, int iddaihoi)
        {
            // The scope comes from the request parameters and overrides any bound value before the
            // duplicate check uses it.
            ungCuVien.KhuVuc = idkhuvuc;
            ungCuVien.IDDaiHoi = iddaihoi;
            bool exist = db.UngCuViens.Any(u => u.ID == ungCuVien.ID && u.KhuVuc == idkhuvuc && u.IDDaiHoi == iddaihoi);
            if (exist)
            {
                // An empty key makes this a model-level error, and it also turns IsValid false so
                // the form is shown again.
                ModelState.AddModelError("", "ID đã tồn tại");
            }
            if (ModelState.IsValid)
            {
               
                db.UngCuViens.Add(ungCuVien);
                db.SaveChanges();
                return RedirectToAction("Index", "UngCuViens", new { idkhuvuc, iddaihoi });
            }
            // The view needs the scope again on redisplay, because ViewBag does not survive
            // between requests.
            ViewBag.IDKhuVuc = idkhuvuc;
            ViewBag.IDDaiHoi = iddaihoi;
            return View(ungCuVien);
        }

        // GET: UngCuViens/Edit/5
        public ActionResult Edit(int? iddaihoi, int? idkhuvuc, int? id)
        {
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }
            UngCuVien ungCuVien = db.UngCuViens.FirstOrDefault(u => u.ID == id && u.KhuVuc == idkhuvuc && u.IDDaiHoi == iddaihoi);
            if (ungCuVien == null)
            {
                return HttpNotFound();
            }
            // The DaiHoi must match both its ID and IDKhuVuc, otherwise DaiHoiName is null.
            var DaiHoi = db.DaiHois.FirstOrDefault(d => d.ID == iddaihoi && d.IDKhuVuc == idkhuvuc);
            ViewBag.DaiHoiName = DaiHoi?.TenDaiHoi; // Lưu tên vào ViewBag
            var KhuVuc = db.KhuVucs.Find(idkhuvuc); // Sử dụng Find để tìm trực tiếp theo ID
            ViewBag.KhuVucName = KhuVuc?.KhuVuc1; // Lưu tên vào ViewBag
            ViewBag.ID = id;
            ViewBag.IDDaiHoi = iddaihoi;
            ViewBag.IDKhuVuc = idkhuvuc;

            return View(ungCuVien);
        }

        // POST: UngCuViens/Edit/5
        // To protect from overposting attacks, enable the specific properties you want to bind to, for 
        // more details see https://go.microsoft.com/fwlink/?LinkId=317598.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit(int iddaihoi,int idkhuvuc, int id, [Bind(Include = "ID,Dem,Ten")] UngCuVien ungCuVien)
        {
            // Bind accepts only ID, Dem and Ten, and the stored record is found by the route
            // values; only Dem and Ten are copied, so an ID edited in the form cannot move the
            // record.
            UngCuVien result = db.UngCuViens.FirstOrDefault(u => u.ID == id && u.KhuVuc == idkhuvuc && u.IDDaiHoi == iddaihoi);
            if (result == null)
            {
                return HttpNotFound();
            }
            if (ModelState.IsValid)
            {
                result.Dem = ungCuVien.Dem;
                result.Ten = ungCuVien.Ten;
                // Marking the entity Modified makes the update write every column, not just the
                // two changed ones.
                db.Entry(result).State = EntityState.Modified;
                db.SaveChanges();
                return RedirectToAction("Index", new { idkhuvuc, iddaihoi });
            }
            ViewBag.ID = id;
            ViewBag.IDDaiHoi = iddaihoi; 
            ViewBag.IDKhuVuc = idkhuvuc;
            // The posted object is shown again so that the user's input and the validation
            // messages remain.
            return View(ungCuVien);
        }
       
        public ActionResult DownloadSample(int iddaihoi, int idkhuvuc)
        {
            // Đường dẫn tới file Excel mẫu trên Server
            string filePath = Server.MapPath("~/Content/mau1.xlsx");

            // Kiểm tra tồn tại file
            if (System.IO.File.Exists(filePath))
            {
                // The whole template is read into memory before it is sent.
                byte[] fileBytes = System.IO.File.ReadAllBytes(filePath); // Đọc file thành byte array
                string fileName = "Mau1.xlsx"; // Tên file xuất ra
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
                if (string.IsNullOrEmpty(data))
                    return Json(new { message = "Không có dữ liệu để lưu." });

                // A JSON array of UngCuVien objects is expected; malformed JSON throws and is
                // reported by the catch below.
                var dataList = JsonConvert.DeserializeObject<List<UngCuVien>>(data);

                if (dataList == null || !dataList.Any())
                    return Json(new { message = "Dữ liệu không hợp lệ." });

                foreach (var item in dataList)
                {
                    // Each item is an upsert within the scope: a new ID is added with the scope
                    // assigned, while an existing one has only Dem, Ten and GhiChu overwritten.
                    var existing = db.UngCuViens
                        .FirstOrDefault(u => u.ID == item.ID && u.IDDaiHoi == IDDaiHoi && u.KhuVuc == IDKhuVuc);

                    if (existing == null)
                    {
                        item.IDDaiHoi = IDDaiHoi;
                        item.KhuVuc = IDKhuVuc;
                        db.UngCuViens.Add(item);
                    }
                    else
                    {
                        existing.Dem = item.Dem;
                        existing.Ten = item.Ten;
                        existing.GhiChu = item.GhiChu;
                        db.Entry(existing).State = EntityState.Modified;
                    }
                }
                // All adds and updates are committed in a single SaveChanges call.
                db.SaveChanges();
                return Json(new { message = "Dữ liệu đã được lưu thành công!" });
            }
            catch (Exception ex)
            {
                // The exception text goes back to the caller inside the JSON message instead of as
                // an error status.
                return Json(new { message = "Có lỗi xảy ra: " + ex.Message });
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete(int ID, int IDDaiHoi, int IDKhuVuc)
        {
            try
            {
                var record = db.UngCuViens
                    .FirstOrDefault(u => u.ID == ID && u.IDDaiHoi == IDDaiHoi && u.KhuVuc == IDKhuVuc);

                // A missing record is reported as a message, and the response is still an ordinary
                // JSON result.
                if (record == null)
                    return Json(new { message = "Không tìm thấy bản ghi để xóa." });

                db.UngCuViens.Remove(record);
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
                
                // A missing or zero-length upload skips parsing and only sets the error message.
                if (file != null && file.ContentLength > 0)
                {
                    using (var package = new ExcelPackage(file.InputStream))
                    {
                        // Only the first worksheet is read.
                        var worksheet = package.Workbook.Worksheets.First();
                        // Dimension is null for an empty sheet, and an end row of 1 means the
                        // sheet holds only the header row.
                        if (worksheet.Dimension == null || worksheet.Dimension.End.Row <= 1)
                        {
                            TempData["ErrorMessage"] = "File không có dữ liệu hoặc không đúng định dạng!";
                            return RedirectToAction("Index", new
                            {
                                iddaihoi = iddaihoi,
                                idkhuvuc = idkhuvuc
                            });

                        }
                        // The scope's IDs are loaded once and then kept in memory, growing as rows
                        // claim IDs, so clashes inside the file are caught too.
                        var existingIDs = db.UngCuViens
                        .Where(u => u.IDDaiHoi == iddaihoi && u.KhuVuc == idkhuvuc)
                        .Select(u => u.ID)
                        .ToList();

                        // This is the next free candidate ID; for example, existing IDs {1, 2, 5}
                        // give 6.
                        int newId = existingIDs.Count > 0 ? existingIDs.Max() + 1 : 1;
                        List<UngCuVien> list = new List<UngCuVien>();

                        // Row 1 is the header. Columns 1 to 3 hold ID, Dem and Ten, read as
                        // displayed cell text.
                        for (int row = 2; row <= worksheet.Dimension.End.Row; row++)
                        {
                            string dem = worksheet.Cells[row, 2].Text;
                            string ten = worksheet.Cells[row, 3].Text;

                            if (!int.TryParse(worksheet.Cells[row, 1].Text, out int id))
                            {
                                // Messages are appended, one for each bad row, and the row is
                                // skipped; TempData starts as null, so the first append yields
                                // just that message.
                                TempData["ErrorMessage"] += $"ID không hợp lệ tại dòng {row}. ";
                                continue;
                            }
                            // A clashing ID is replaced. With {1, 2, 5} and newId 6, a row with ID
                            // 2 becomes 6, and newId then moves to 7.
                            if (existingIDs.Contains(id))
                            {
                                while (existingIDs.Contains(newId))
                                    newId++;
                                id = newId;
                            }

                            UngCuVien ungCuVien = new UngCuVien
                            {
                                ID = id, // ID tự động từ Excel
                                Dem = dem,
                                Ten = ten,
                                KhuVuc = idkhuvuc,
                                IDDaiHoi = iddaihoi
                            };

                            // newId advances even when the row kept its own ID, so in the example
                            // above a following row with ID 3 keeps 3 and newId becomes 8.
                            newId++; // Tăng ID cho lần sau
                            existingIDs.Add(id); // Cập nhật danh sách ID đã sử dụng

                            list.Add(ungCuVien);
                        }

                        // All parsed rows are saved together; if SaveChanges throws, none of them
                        // are stored and the catch reports the error.
                        db.UngCuViens.AddRange(list);
                        db.SaveChanges();
                    }
                }
                else
                {
                    TempData["ErrorMessage"] = "Vui lòng chọn file để import.";
                }

                // Every path redirects back to Index for the same scope, and any problems are
                // shown through TempData.
                return RedirectToAction("Index", new
                {
                    iddaihoi = iddaihoi,
                    idkhuvuc = idkhuvuc
                });
            }
            catch (Exception ex)
            {
                TempData["ErrorMessage"] = "Có lỗi xảy ra trong quá trình import: " + ex.Message;
                return RedirectToAction("Index", new
                {
                    iddaihoi = iddaihoi,
                    idkhuvuc = idkhuvuc
                });
            }
        }

        

        /// <summary>
        /// Disposing the controller also disposes the shared context.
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
