/*
 * Drives the site over HTTP, as the administrator or as an area user, to check login, the account
 * list with paging and search, create, edit, delete, and area limits. The reset database holds
 * only the admin account (ID 1), along with congresses for areas 1 and 2. The helpers post the
 * create and edit forms with every field filled in.
 */
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace brivotix.Tests
{
    public class AccountsTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test starts from a freshly reset
        /// database.
        /// </summary>
        public AccountsTests()
        {
            Site.ResetDatabase();
        }

        /// <summary>
        /// The password is "mk" plus the ID, which the login tests depend on: account 2 logs in
        /// with mk2.
        /// </summary>
        static Page CreateAccount(Site site, int id, string userId, int khuVuc)
        {
            return site.Submit("/Accounts/Create", ("ID", id.ToString()), ("UserID", userId), ("UserName", "Người dùng " + userId),
                ("PassWord", "mk" + id), ("Email", userId + "@example.com"), ("Role", "User"), ("KhuVuc", khuVuc.ToString()));
        }

        // Edits account 2 (nguyenvana, area 1) as its edit form does.
        static Page EditAccount(Site site, string role, int khuVuc)
        {
            return site.SubmitTo("/Accounts/Edit?id=2&idkhuvuc=1", "/Accounts/Edit", ("ID", "2"), ("UserID", "nguyenvana"),
                ("UserName", "Nguyễn Văn Á"), ("PassWord", "moi"), ("Email", "a@example.com"), ("Role", role), ("KhuVuc", khuVuc.ToString()));
        }

        [Fact]
        public void AdministratorLogsInAndSeesTheSeededCongresses()
        {
            // The administrator sees the congresses of both areas, with ballot-entry links
            // carrying the congress and area IDs.
            var page = Site.LoggedIn().Get("/");
            Assert.Contains("Đại hội Đảng bộ xã An Bình nhiệm kỳ 2025-2030", page.Html);
            Assert.Contains("Đại hội Đảng bộ xã Tân Phú nhiệm kỳ 2025-2030", page.Html);
            Assert.Contains("/PhieuBaus/NhapPhieuBau?iddaihoi=2&idkhuvuc=2", page.Html);
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            var page = new Site().Submit("/Accounts/Login", ("UserID", "admin"), ("PassWord", "sai"));
            // A wrong password gets the unknown-user message and stays on the login page.
            Assert.Contains("Người dùng không tồn tại.", page.Html);
            Assert.StartsWith("/Accounts/Login", page.Url);
        }

        [Fact]
        public void VisitorIsSentToLogin()
        {
            var page = new Site().Get("/UngCuViens?iddaihoi=1&idkhuvuc=1");
            // The redirect to login is followed, so the status is 200 and only the URL shows the
            // bounce.
            Assert.Equal(HttpStatusCode.OK, page.Status);
            Assert.StartsWith("/Accounts/Login?ReturnUrl=", page.Url);
            Assert.StartsWith("/Accounts/Login?ReturnUrl=", new Site().Get("/Accounts/Details/1").Url);
        }

        [Fact]
        public void CreatedAccountIsListedAndItsIdCannotBeTakenAgain()
        {
            var site = Site.LoggedIn();
            // Creating redirects to /Accounts, where the new row shows its email and area name.
            var list = CreateAccount(site, 2, "nguyenvana", 1);
            Assert.Equal("/Accounts", list.Url);
            Assert.Contains("nguyenvana@example.com", list.Html);
            Assert.Contains("Đảng bộ xã An Bình", list.Html);
            Assert.Contains("Quản lí", list.Html);

            // Reusing ID 2 is refused with an error, and only one row with that ID remains.
            var again = CreateAccount(site, 2, "tranthib", 1);
            Assert.Contains("ID đã tồn tại", again.Html);
            Assert.Equal("1", Site.Sql("SELECT COUNT(*) FROM Account WHERE ID = 2;"));
        }

        [Fact]
        public void CreateWithoutIdShowsTheFormAgain()
        {
            // A blank ID returns the filled-in form, and no row is inserted: the count stays at
            // the admin's single row.
            var page = Site.LoggedIn().Submit("/Accounts/Create", ("ID", ""), ("UserID", "nguyenvana"), ("Role", "User"), ("KhuVuc", "1"));
            Assert.Equal(HttpStatusCode.OK, page.Status);
            Assert.Contains("name=\"UserID\"", page.Html);
            Assert.Contains("name=\"Role\"", page.Html);
            Assert.Equal("1", Site.Sql("SELECT COUNT(*) FROM Account;"));
        }

        [Fact]
        public void ListPagesByTenAndSearchNarrowsIt()
        {
            var site = Site.LoggedIn();
            // IDs 2 to 12 add eleven accounts, twelve in all with admin: ten on page 1 and two on
            // page 2.
            for (int id = 2; id <= 12; id++)
            {
                CreateAccount(site, id, "user" + id, 2);
            }
            var first = site.Get("/Accounts");
            Assert.Equal(10, Regex.Matches(first.Html, "@example.com").Count);
            Assert.Contains("Trang 1 / 2", first.Html);
            Assert.Contains("/Accounts?page=2", first.Html);

            var second = site.Get("/Accounts?page=2");
            Assert.Equal(2, Regex.Matches(second.Html, "@example.com").Count);
            Assert.DoesNotContain("Trang sau", second.Html);

            // Searching for user1 keeps the three user IDs that contain it, in ID order.
            var search = site.Get("/Accounts?searchID=user1");
            Assert.Equal(new[] { "user10", "user11", "user12" }, Regex.Matches(search.Html, @"(user\d+)@").Select(m => m.Groups[1].Value));
        }

        [Fact]
        public void EditChangesTheAccount()
        {
            var site = Site.LoggedIn();
            CreateAccount(site, 2, "nguyenvana", 1);
            // The SQL check joins the stored name, password and role with bars.
            var list = EditAccount(site, "Admin", 1);
            Assert.Contains("Nguyễn Văn Á", list.Html);
            Assert.Equal("Nguyễn Văn Á|moi|Admin", Site.Sql("SELECT UserName || '|' || PassWord || '|' || Role FROM Account WHERE ID = 2;"));

            // Moving the account to area 2 still saves and returns to the list.
            var moved = EditAccount(site, "Admin", 2);
            Assert.Equal("/Accounts", moved.Url);
            Assert.Equal("2", Site.Sql("SELECT KhuVuc FROM Account WHERE ID = 2;"));
        }

        [Fact]
        public void EditThatCannotBeSavedShowsTheError()
        {
            var site = Site.LoggedIn();
            CreateAccount(site, 2, "nguyenvana", 1);
            // The trigger aborts every update of Account, so the save fails and the form must come
            // back showing the error.
            Site.Sql("CREATE TRIGGER khoa BEFORE UPDATE ON Account BEGIN SELECT RAISE(ABORT, 'khoa'); END;");
            var page = EditAccount(site, "User", 1);
            Assert.Contains("Đã có lỗi xảy ra", page.Html);
            Assert.Contains("name=\"UserName\"", page.Html);
        }

        [Fact]
        public void DeleteRemovesTheAccount()
        {
            var site = Site.LoggedIn();
            CreateAccount(site, 2, "nguyenvana", 1);
            // Delete is a confirmation page followed by a post, both carrying the id and area.
            var confirm = site.Get("/Accounts/Delete?id=2&khuvuc=1");
            Assert.Contains("nguyenvana", confirm.Html);
            var list = site.SubmitTo("/Accounts/Delete?id=2&khuvuc=1", "/Accounts/Delete", ("id", "2"), ("khuvuc", "1"));
            Assert.Equal("/Accounts", list.Url);
            Assert.DoesNotContain("nguyenvana", list.Html);
        }

        [Fact]
        public void DetailsShowTheAccount()
        {
            var page = Site.LoggedIn().Get("/Accounts/Details/1");
            Assert.Contains("admin@example.com", page.Html);
            Assert.Contains("Quản trị viên", page.Html);
            // An unknown ID gives 404.
            Assert.Equal(HttpStatusCode.NotFound, Site.LoggedIn().Get("/Accounts/Details/99").Status);
        }

        [Fact]
        public void LogoutEndsTheSession()
        {
            var site = Site.LoggedIn();
            // Logout is a post. Afterwards, protected pages send the user back to login.
            var page = site.SubmitTo("/", "/Accounts/Logout");
            Assert.StartsWith("/Accounts/Login", page.Url);
            Assert.StartsWith("/Accounts/Login?ReturnUrl=", site.Get("/Accounts").Url);
        }

        [Fact]
        public void AreaAccountSeesOnlyItsArea()
        {
            CreateAccount(Site.LoggedIn(), 2, "anbinh", 1);
            var user = new Site();
            // An area-1 account lands on the congress list filtered by khuVuc=1, and its account
            // list shows only area 1.
            var congresses = user.Submit("/Accounts/Login", ("UserID", "anbinh"), ("PassWord", "mk2"));
            Assert.Equal("/?khuVuc=1", congresses.Url);
            Assert.Contains("Đại hội Đảng bộ xã An Bình", congresses.Html);
            Assert.DoesNotContain("Đại hội Đảng bộ xã Tân Phú", congresses.Html);

            var accounts = user.Get("/Accounts");
            Assert.Contains("anbinh@example.com", accounts.Html);
            Assert.DoesNotContain("admin@example.com", accounts.Html);
        }

        [Fact]
        public void AreaAccountCannotReachOtherAreas()
        {
            var admin = Site.LoggedIn();
            CreateAccount(admin, 2, "anbinh", 1);
            CreateAccount(admin, 3, "tanphu", 2);
            var user = Site.LoggedIn("anbinh", "mk2");

            // The area-1 user gets 403 when creating an area-0 account, and 404 when viewing,
            // deleting or editing an area-2 account.
            Assert.Equal(HttpStatusCode.Forbidden, CreateAccount(user, 4, "quanli", 0).Status);
            Assert.Equal(HttpStatusCode.NotFound, user.Get("/Accounts/Details/3").Status);
            Assert.Equal(HttpStatusCode.NotFound, user.SubmitTo("/Accounts/Create", "/Accounts/Delete", ("id", "3"), ("khuvuc", "2")).Status);
            Assert.Equal(HttpStatusCode.NotFound, user.SubmitTo("/Accounts/Create", "/Accounts/Edit", ("ID", "3"), ("UserID", "tanphu"),
                ("UserName", "x"), ("PassWord", "x"), ("Email", "x"), ("Role", "Admin"), ("KhuVuc", "1")).Status);
            // Accounts 2 and 3 are unchanged, as the ID|KhuVuc pairs 2|1 and 3|2.
            Assert.Equal("2|1|3|2", Site.Sql("SELECT group_concat(ID || '|' || KhuVuc, '|') FROM Account WHERE ID > 1;"));

            // Creating an account in its own area still works.
            Assert.Equal("/Accounts", CreateAccount(user, 4, "anbinh2", 1).Url);
        }
    }
}
