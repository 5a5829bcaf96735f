using System.Net;
using Xunit;

namespace brivotix.Tests
{
    public class AccountsTests
    {
        public AccountsTests()
        {
            Site.ResetDatabase();
        }

        [Fact]
        public void AdministratorLogsInAndSeesTheSeededCongresses()
        {
            var page = Site.LoggedIn().Get("/");
            Assert.Contains("Đại hội Đảng bộ xã An Bình nhiệm kỳ 2025-2030", page.Html);
            Assert.Contains("Đại hội Đảng bộ xã Tân Phú nhiệm kỳ 2025-2030", page.Html);
            Assert.Contains("/PhieuBaus/NhapPhieuBau?iddaihoi=2&idkhuvuc=2", page.Html);
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            var page = new Site().Submit("/Accounts/Login", ("UserID", "admin"), ("PassWord", "sai"));
            Assert.Contains("Người dùng không tồn tại.", page.Html);
            Assert.StartsWith("/Accounts/Login", page.Url);
        }

        [Fact]
        public void VisitorIsSentToLogin()
        {
            var page = new Site().Get("/UngCuViens?iddaihoi=1&idkhuvuc=1");
            Assert.Equal(HttpStatusCode.OK, page.Status);
            Assert.StartsWith("/Accounts/Login?ReturnUrl=", page.Url);
        }
    }
}
