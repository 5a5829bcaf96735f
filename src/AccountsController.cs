using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using brivotix.Models;
using PagedList;
namespace brivotix.Controllers
{
    public class AccountsController : Controller
    {
        /// <summary>
        /// One context per controller instance. It is released in Dispose.
        /// </summary>
        private brivotixEntities db = new brivotixEntities();

        // GET: Accounts

        [Authorize]
        public ActionResult Index(int? page, string searchID)
        {
            // Lấy tất cả tài khoản
            var accounts = db.Accounts.AsQueryable();

            // Lọc tài khoản theo khu vực từ session
            var khuVucFromSession = Session["KhuVuc"] as int?;
            // A missing session value and 0 both leave the list unfiltered, the admin view. "as
            // int?" also yields null for any non-int value, which likewise skips the filter.
            if (khuVucFromSession != null && khuVucFromSession != 0)
            {
                accounts = accounts.Where(a => a.KhuVuc == khuVucFromSession);
            }

            // Lọc tài khoản theo SearchID nếu có
            if (!string.IsNullOrEmpty(searchID))
            {
                // A substring match on either UserID or UserName is enough to keep an account.
                accounts = accounts.Where(a => a.UserID.Contains(searchID) || a.UserName.Contains(searchID));
            }

            // Lấy danh sách khu vực
            var khuVucs = db.KhuVucs.ToDictionary(k => k.ID, k => k.KhuVuc1); // Dictionary<int, string>
            // Keyed by region ID so the view can show names for the KhuVuc numbers. ToDictionary
            // throws if two regions share an ID.
            ViewBag.KhuVucNames = khuVucs;

            // Tính toán phân trang
            int pageSize = 10;
            int pageNumber = page ?? 1;
            // ToList pulls every matching row before paging, so paging runs in memory. With page 3
            // and size 10 the view gets rows 21–30. A null page means page 1.
            var pagedAccounts = accounts.ToList().ToPagedList(pageNumber, pageSize);

            // Lưu giá trị tìm kiếm vào ViewBag
            ViewBag.SearchID = searchID;

            // Trả về View với mô hình phân trang
            return View(pagedAccounts);
        }



        // GET: Accounts/Details/5
        [Authorize]
        public ActionResult Details(int? id)
        {
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }
            Account account = db.Accounts.Find(id);
            // A missing account and one outside the session's region both give 404.
            if (account == null || NgoaiKhuVuc(account.KhuVuc))
            {
                return HttpNotFound();
            }
            return View(account);
        }

        // GET: Accounts/Create

        [Authorize]
        public ActionResult Create()
        {
            // Lấy danh sách tất cả các Khu Vực từ cơ sở dữ liệu
            var khuVucs = db.KhuVucs.ToList();

            // Kiểm tra khu vực trong session và lọc danh sách khu vực nếu session là user
            int khuVucSession = Session["KhuVuc"] != null ? Convert.ToInt32(Session["KhuVuc"]) : 0; // Lấy khu vực từ session, mặc định là 0 (Admin)

            // Nếu session là User (tức là khu vực khác 0), chỉ cho phép tạo người dùng trong khu vực của session
            if (khuVucSession != 0)
            {
                khuVucs = khuVucs.Where(kv => kv.ID == khuVucSession).ToList();  // Lọc chỉ khu vực tương ứng với session
            }

            // Tạo danh sách SelectListItem từ khu vực
            var khuVucList = khuVucs.Select(kv => new SelectListItem
            {
                Value = kv.ID.ToString(), // Giá trị là ID của khu vực
                Text = kv.KhuVuc1 // Tên khu vực
            }).ToList();

            // Nếu session là Admin, thêm tùy chọn "Quản lí" vào danh sách
            if (khuVucSession == 0)
            {
                // Only unrestricted sessions get region 0 ("Quản lí"), listed first. Region users
                // see just their own region.
                khuVucList.Insert(0, new SelectListItem { Value = "0", Text = "Quản lí" });
            }

            // Tạo danh sách roles
            List<SelectListItem> roles = new List<SelectListItem>
            {
                new SelectListItem { Value = "Admin", Text = "Admin" },
                new SelectListItem { Value = "User", Text = "User" }
            };

            // Chuyển danh sách roles thành SelectList
            ViewBag.RoleList = new SelectList(roles, "Value", "Text");

            // Chuyển danh sách khu vực thành SelectList
            ViewBag.KhuVucList = new SelectList(khuVucList, "Value", "Text");

            return View();
        }


        // POST: Accounts/Create
        // Để bảo vệ khỏi các cuộc tấn công overposting, hãy kích hoạt các thuộc tính bạn muốn liên kết.
        // Để biết thêm chi tiết, hãy xem https://go.microsoft.com/fwlink/?LinkId=317598.
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize]
        public ActionResult Create([Bind(Include = "ID,UserID,UserName,PassWord,Email,Role,KhuVuc")] Account account, string KhuVuc)
        {
            if (ModelState.IsValid)
            {
                // Kiểm tra nếu ID đã tồn tại
                var existingAccount = db.Accounts.FirstOrDefault(a => a.ID == account.ID && a.KhuVuc == account.KhuVuc);
                if (existingAccount != null)
                {
                    ModelState.AddModelError("", "ID đã tồn tại");

                    
                    // ViewBag does not survive the post, so both dropdowns are rebuilt the same
                    // way as in the GET before the form is shown again.
                    var khuVucs = db.KhuVucs.ToList();

                    
                    int sessionKhuVuc = Session["KhuVuc"] != null ? Convert.ToInt32(Session["KhuVuc"]) : 0;

                    
                    if (sessionKhuVuc != 0)
                    {
                        khuVucs = khuVucs.Where(kv => kv.ID == sessionKhuVuc).ToList();
                    }

                    
                    var khuVucList = khuVucs.Select(kv => new SelectListItem
                    {
                        Value = kv.ID.ToString(),
                        Text = kv.KhuVuc1 
                    }).ToList();

                    
                    if (sessionKhuVuc == 0)
                    {
                        khuVucList.Insert(0, new SelectListItem { Value = "0", Text = "Quản lí" });
                    }

                    ViewBag.KhuVucList = new SelectList(khuVucList, "Value", "Text");

                    
                    var roleList = new List<SelectListItem>
                    {
                        new SelectListItem { Value = "Admin", Text = "Admin" },
                        new SelectListItem { Value = "User", Text = "User" }
                    };
                    ViewBag.RoleList = new SelectList(roleList, "Value", "Text");

                    return View(account);
                }
                // An empty selection stores region 0. A null or non-numeric value makes int.Parse
                // throw.
                if (KhuVuc == "")
                {
                    account.KhuVuc = 0;
                }
                else
                {
                    account.KhuVuc = int.Parse(KhuVuc);
                }
                // This check runs after parsing, so it tests the region that will actually be
                // saved. A region user may only create accounts in their own region.
                if (NgoaiKhuVuc(account.KhuVuc))
                {
                    return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
                }
                db.Accounts.Add(account);
                db.SaveChanges();
                return RedirectToAction("Index");
            }

            // Nếu ModelState không hợp lệ, kiểm tra lại session và cập nhật danh sách khu vực
            var khuVucsList = db.KhuVucs.ToList();

            // Lọc lại danh sách khu vực nếu session là User
            int khuVucSession = Session["KhuVuc"] != null ? Convert.ToInt32(Session["KhuVuc"]) : 0;
            if (khuVucSession != 0)
            {
                // Chỉ lấy khu vực tương ứng với session nếu là User
                khuVucsList = khuVucsList.Where(kv => kv.ID == khuVucSession).ToList();
            }

            // Chuyển danh sách khu vực thành SelectListItem
            var khuVucListAgain = khuVucsList.Select(kv => new SelectListItem
            {
                Value = kv.ID.ToString(),
                Text = kv.KhuVuc1
            }).ToList();

            // Nếu session là Admin, thêm tùy chọn "Quản lí"
            if (khuVucSession == 0)
            {
                khuVucListAgain.Insert(0, new SelectListItem { Value = "0", Text = "Quản lí" });
            }

            // Chuyển danh sách thành SelectList
            ViewBag.KhuVucList = new SelectList(khuVucListAgain, "Value", "Text");

            var roleListAgain = new List<SelectListItem>
            {
                new SelectListItem { Value = "Admin", Text = "Admin" },
                new SelectListItem { Value = "User", Text = "User" }
            };
            ViewBag.RoleList = new SelectList(roleListAgain, "Value", "Text");

            return View(account);
        }




        // GET: Accounts/Edit/5

        [Authorize]
        public ActionResult Edit(int? id, int? idkhuvuc)
        {
            // Tìm tài khoản cần chỉnh sửa
            var account = db.Accounts.FirstOrDefault(x => x.ID == id && x.KhuVuc == idkhuvuc);
            if (account == null || NgoaiKhuVuc(account.KhuVuc))
            {
                return HttpNotFound();
            }

            // Lấy danh sách khu vực
            var khuVucs = db.KhuVucs.ToList();

            // Lọc danh sách khu vực dựa trên session
            int khuVucSession = Session["KhuVuc"] != null ? Convert.ToInt32(Session["KhuVuc"]) : 0;  // Lấy khu vực từ session
            if (khuVucSession != 0)
            {
                // Chỉ lấy khu vực tương ứng với session nếu là User
                khuVucs = khuVucs.Where(kv => kv.ID == khuVucSession).ToList();  // Lọc theo session khu vực
            }

            // Chuyển danh sách thành SelectListItem
            var khuVucList = khuVucs.Select(kv => new SelectListItem
            {
                Value = kv.ID.ToString(),
                Text = kv.KhuVuc1
            }).ToList();

            // Nếu session là Admin, thêm tùy chọn "Quản lí"
            if (khuVucSession == 0)
            {
                khuVucList.Insert(0, new SelectListItem { Value = "0", Text = "Quản lí" });
            }

            // Tạo danh sách roles
            List<SelectListItem> roles = new List<SelectListItem>
    {
        new SelectListItem { Value = "Admin", Text = "Admin" },
        new SelectListItem { Value = "User", Text = "User" }
    };

            // Chuyển danh sách roles thành SelectList
            ViewBag.RoleList = new SelectList(roles, "Value", "Text");

            // Chuyển danh sách thành SelectList
            ViewBag.KhuVucList = new SelectList(khuVucList, "Value", "Text");

            return View(account);
        }


        // POST: Accounts/Edit/5
        // Để bảo vệ khỏi các cuộc tấn công overposting, hãy kích hoạt các thuộc tính bạn muốn liên kết.
        // Để biết thêm chi tiết, hãy xem https://go.microsoft.com/fwlink/?LinkId=317598.
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize]
        public ActionResult Edit([Bind(Include = "ID,UserID,UserName,PassWord,Email,Role,KhuVuc")] Account account, string KhuVuc)
        {
            if (ModelState.IsValid)
            {
                // Tìm tài khoản theo ID (khóa của tài khoản; KhuVuc gửi lên có thể là khu vực mới)
                var existingAccount = db.Accounts
                    .FirstOrDefault(a => a.ID == account.ID);

                // Both the stored region and the submitted region must fall in the session's
                // region. A region user can neither move an account out of their region nor pull
                // one in.
                if (existingAccount == null || NgoaiKhuVuc(existingAccount.KhuVuc) || NgoaiKhuVuc(account.KhuVuc))
                {
                    return HttpNotFound(); // Đảm bảo tài khoản tồn tại trước khi cập nhật
                }
                // Same mapping as Create: an empty selection means region 0.
                if (KhuVuc == "")
                {
                    account.KhuVuc = 0;
                }
                else
                {
                    account.KhuVuc = int.Parse(KhuVuc);
                }

                // Errors from the save are added to ModelState, and the form is redisplayed with
                // the dropdowns rebuilt below.
                try
                {
                    // Tìm tài khoản theo ID trước khi cập nhật
                    var existingAccount1 = db.Accounts
                        .FirstOrDefault(x => x.ID == account.ID);

                    if (existingAccount1 != null)
                    {
                        // Cập nhật các trường khác của tài khoản, ngoại trừ ID và UserID
                        existingAccount1.UserName = account.UserName;
                        existingAccount1.PassWord = account.PassWord;
                        existingAccount1.Email = account.Email;
                        existingAccount1.Role = account.Role;
                        // ID and UserID are never copied over, so they keep their stored values.
                        // The region can change here.
                        existingAccount1.KhuVuc = account.KhuVuc;

                        // Mark the entity as modified and save changes
                        db.Entry(existingAccount1).State = System.Data.Entity.EntityState.Modified;
                        // Every property of the entity is marked modified, so all columns are
                        // written, including ones left unchanged.
                        db.SaveChanges();
                        return RedirectToAction("Index");
                    }
                    else
                    {
                        ModelState.AddModelError("", "Tài khoản không tìm thấy.");
                    }
                }
                catch (Exception ex)
                {
                    ModelState.AddModelError("", "Đã có lỗi xảy ra: " + ex.Message);
                }
            }

            // Reload danh sách khu vực khi ModelState không hợp lệ hoặc lưu bị lỗi
            var khuVucs = db.KhuVucs.ToList();
            int khuVucSession = Session["KhuVuc"] != null ? Convert.ToInt32(Session["KhuVuc"]) : 0;
            if (khuVucSession != 0)
            {
                khuVucs = khuVucs.Where(kv => kv.ID == khuVucSession).ToList();
            }

            var khuVucList = khuVucs.Select(kv => new SelectListItem
            {
                Value = kv.ID.ToString(),
                Text = kv.KhuVuc1
            }).ToList();

            if (khuVucSession == 0)
            {
                khuVucList.Insert(0, new SelectListItem { Value = "0", Text = "Quản lí" });
            }

            ViewBag.KhuVucList = new SelectList(khuVucList, "Value", "Text");

            var roleList = new List<SelectListItem>
    {
        new SelectListItem { Value = "Admin", Text = "Admin" },
        new SelectListItem { Value = "User", Text = "User" }
    };
            ViewBag.RoleList = new SelectList(roleList, "Value", "Text");

            // Trả lại View với dữ liệu nếu có lỗi
            return View(account);
        }




        // GET: Accounts/Delete/5

        [Authorize]
        public ActionResult Delete(int? id, int? khuvuc)
        {
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }
            // The lookup needs both id and region. A matching id under a different region gives
            // 404.
            var account =  db.Accounts.FirstOrDefault(x => x.ID == id && x.KhuVuc == khuvuc);
            if (account == null || NgoaiKhuVuc(account.KhuVuc))
            {
                return HttpNotFound();
            }
            return View(account);
        }

        // POST: Accounts/Delete/5

        [Authorize]
        [HttpPost, ActionName("Delete")]
        [ValidateAntiForgeryToken]
        public ActionResult DeleteConfirmed(int id, int khuvuc)
        {
            // Uses the same ID and region pair as the GET, so the confirmation deletes the account
            // that was shown.
            var account = db.Accounts.FirstOrDefault(x => x.ID == id&&x.KhuVuc==khuvuc);
            if (account == null || NgoaiKhuVuc(account.KhuVuc))
            {
                return HttpNotFound();
            }
            db.Accounts.Remove(account);
            db.SaveChanges();
            return RedirectToAction("Index");
        }

        // GET: Trang đăng nhập
        public ActionResult Login()
        {
            return View();
        }

        // POST: Trang đăng nhập
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Login(Account model)
        {
            if (ModelState.IsValid)
            {
                // Kiểm tra tài khoản trong DB
                var account = db.Accounts.FirstOrDefault(u => u.UserID == model.UserID && u.PassWord == model.PassWord);

                if (account != null)
                {
                    // Đăng nhập thành công
                    FormsAuthentication.SetAuthCookie(account.UserID, false);

                    // Lưu UserName và KhuVuc vào session 
                    Session["UserName"] = account.UserName;
                    // This value drives every region filter and NgoaiKhuVuc check. 0 means
                    // unrestricted.
                    Session["KhuVuc"] = account.KhuVuc;
                    Session["Role"] = account.Role;
                     
                    // Lấy tất cả ID khu vực trong bảng KhuVuc
                    var khuVucIDs = db.KhuVucs.Select(kv => kv.ID).ToList();

                    // Kiểm tra nếu account.KhuVuc có trong danh sách khu vực
                    if (khuVucIDs.Contains(account.KhuVuc))
                    {
                        return RedirectToAction("Index", "DaiHois", new { khuVuc = account.KhuVuc }); // Điều hướng đến trang DaiHois
                    }
                    return RedirectToAction("Index", "DaiHois");
                }
                else
                {
                    ModelState.AddModelError("", "Người dùng không tồn tại.");
                }
            }

            // Trả về view với lỗi

            return View(model);
        }



        /// <summary>
        /// POST plus the anti-forgery token means a plain link or a cross-site request cannot log
        /// the user out.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Logout()
        {
            FormsAuthentication.SignOut();
            // Clearing the session removes KhuVuc and Role, so a later login on the same session
            // cannot inherit the previous region.
            Session.Clear(); // Xóa tất cả dữ liệu trong session
            return RedirectToAction("Login", "Accounts"); // Điều hướng về trang đăng nhập
        }

        // Người dùng khu vực (session khác 0) chỉ được xem và sửa tài khoản trong khu vực của mình
        private bool NgoaiKhuVuc(int khuVuc)
        {
            // Session region 0, or no region at all, means unrestricted; any other value allows
            // only that region. For example, session 3 and account 5 gives true (out of region),
            // while session 0 always gives false.
            int khuVucSession = Session["KhuVuc"] != null ? Convert.ToInt32(Session["KhuVuc"]) : 0;
            // Callers treat true as "not yours". The read actions answer 404 and Create answers
            // 403, so a region user cannot tell a missing account from one in another region.
            return khuVucSession != 0 && khuVuc != khuVucSession;
        }

        protected override void Dispose(bool disposing)
        {
            // The context is disposed only on an explicit dispose, not during finalization.
            if (disposing)
            {
                db.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
