/*
 * Tests the report facts (ThongTinBaoCao), the congress facts (ThongTinDaiHoi) and the combined
 * page that writes both rows at once. xUnit builds a new instance for each test, so every test
 * starts from a freshly reset database and its own logged-in session. The helpers fetch the
 * anti-forgery token from the form page, which carries the congress and area ids in its query, and
 * post to the bare action. Each test then checks the page it landed on and reads the stored rows
 * directly with sqlite3.
 */
using System.Linq;
using Xunit;

namespace brivotix.Tests
{
    public class ThongTinTests
    {
        readonly Site site;

        public ThongTinTests()
        {
            Site.ResetDatabase();
            site = Site.LoggedIn();
        }

        /// <summary>
        /// Takes the shared report fields, drops their TenToChucDang and appends the given name, so
        /// tests can tell a create and an update apart by the name alone.
        /// </summary>
        Page ReportFacts(string action, string tenToChucDang)
        {
            var fields = new[] { ("IDDaiHoi", "1"), ("KhuVuc", "1") }.Concat(Congress.ReportFacts.Where(f => f.Item1 != "TenToChucDang"))
                .Append(("TenToChucDang", tenToChucDang)).ToArray();
            // The token comes from the GET of the form page with the ids in its query, but the
            // post goes to the action without a query; the ids travel as form fields.
            return site.SubmitTo("/ThongTinBaoCaos/" + action + "?" + Congress.Ids, "/ThongTinBaoCaos/" + action, fields);
        }

        Page CongressFacts(string action, int numberOfVoters)
        {
            var fields = new[] { ("IdDaiHoi", "1"), ("KhuVuc", "1") }.Concat(Congress.CongressFacts(numberOfVoters)).ToArray();
            return site.SubmitTo("/ThongTinDaiHois/" + action + "?" + Congress.Ids, "/ThongTinDaiHois/" + action, fields);
        }

        [Fact]
        public void CongressFactsNeedReportFactsFirst()
        {
            // With no report row yet, the post stays on the Create page with a message, and the
            // count shows no congress row was written.
            var page = CongressFacts("Create", 2);
            Assert.StartsWith("/ThongTinDaiHois/Create", page.Url);
            Assert.Contains("Cần nhập thông tin báo cáo trước.", page.Html);
            Assert.Equal("0", Site.Sql("SELECT COUNT(*) FROM ThongTinDaiHoi;"));
        }

        [Fact]
        public void ReportFactsAreCreatedThenUpdatedInTheSameRow()
        {
            var index = ReportFacts("Create", "Đảng bộ xã An Bình");
            Assert.Equal("/ThongTinBaoCaos?iddaihoi=1&idkhuvuc=1", index.Url);
            Assert.Contains("Đảng bộ xã An Bình", index.Html);
            // A second Create for the same congress and area replaces the name in place: the
            // assert expects one row holding the later name.
            ReportFacts("Create", "Đảng bộ thị trấn");
            Assert.Equal("1|Đảng bộ thị trấn", Site.Sql("SELECT COUNT(*) || '|' || MAX(TenToChucDang) FROM ThongTinBaoCao;"));
        }

        [Fact]
        public void ReportFactsAreEdited()
        {
            ReportFacts("Create", "Đảng bộ xã An Bình");
            var index = ReportFacts("Edit", "Đảng bộ xã An Bình mới");
            Assert.Contains("Đảng bộ xã An Bình mới", index.Html);
            // The edit replaces only the name; the term posted by the shared fields is still
            // stored.
            Assert.Equal("Đảng bộ xã An Bình mới|2025-2030", Site.Sql("SELECT TenToChucDang || '|' || NhiemKy FROM ThongTinBaoCao;"));
        }

        [Fact]
        public void CongressFactsAreCreatedAndEdited()
        {
            ReportFacts("Create", "Đảng bộ xã An Bình");
            var index = CongressFacts("Create", 2);
            Assert.Equal("/ThongTinDaiHois?iddaihoi=1&idkhuvuc=1", index.Url);
            Assert.Contains("Đại hội đại biểu", index.Html);
            CongressFacts("Edit", 3);
            // The edit overwrites the voter count (2 becomes 3) in the single congress row rather
            // than adding one.
            Assert.Equal("3|100|1", Site.Sql("SELECT NumberOfVoters || '|' || TotalDelegates || '|' || SoPhieuKhongHopLe FROM ThongTinDaiHoi;"));
        }

        [Fact]
        public void CombinedCreateChecksTheCandidateCountAndAsksBeforeOverwriting()
        {
            // Two candidates are added, so three voters exceeds the candidate count and the
            // combined create is refused with the current count, 2, and writes nothing.
            Congress.Candidates(site, "Nguyễn Văn An", "Võ Thị Sáu");
            Congress.Board(site);
            var refused = Congress.Facts(site, 3);
            Assert.Contains("Số người tham gia không thể lớn hơn số ứng cử viên. Số ứng cử viên hiện tại: 2", refused.Html);
            Assert.Equal("0", Site.Sql("SELECT COUNT(*) FROM ThongTinDaiHoi;"));

            Congress.Facts(site, 2);
            // After a valid create, the chair and secretary names are copied from the board into
            // the report row.
            Assert.Equal("Trần Văn Hải|Lê Thị Mai", Site.Sql("SELECT TruongBanKiemPhieu || '|' || ThuKy FROM ThongTinBaoCao;"));
            Assert.Equal("2|Đại hội đại biểu", Site.Sql("SELECT NumberOfVoters || '|' || CongressType FROM ThongTinDaiHoi;"));

            // A create when facts already exist is not applied: the page asks before overwriting,
            // offers confirmOverwrite=true, and the stored count stays 2.
            var asked = Congress.Facts(site, 1, "Đại hội đảng viên");
            Assert.Contains("Bạn có muốn ghi đè không?", asked.Html);
            Assert.Contains("name=\"confirmOverwrite\" value=\"true\"", asked.Html);
            Assert.Equal("2", Site.Sql("SELECT NumberOfVoters FROM ThongTinDaiHoi;"));

            // Reposting the same kind of form with confirmOverwrite=true replaces the congress row
            // (1 voter, new type) and still leaves exactly one report row.
            var fields = new[] { ("iddaihoi", "1"), ("idkhuvuc", "1"), ("confirmOverwrite", "true") }.Concat(Congress.ReportFacts).Concat(Congress.CongressFacts(1, "Đại hội đảng viên")).ToArray();
            site.SubmitTo("/ThongTinBaoCaoDaiHoi/Create?" + Congress.Ids, "/ThongTinBaoCaoDaiHoi/Create", fields);
            Assert.Equal("1|Đại hội đảng viên", Site.Sql("SELECT NumberOfVoters || '|' || CongressType FROM ThongTinDaiHoi;"));
            Assert.Equal("1", Site.Sql("SELECT COUNT(*) FROM ThongTinBaoCao;"));
            Assert.Equal("90|90|89|1", Site.Sql("SELECT SoPhieuPhatRa || '|' || SoPhieuThuVao || '|' || SoPhieuHopLe || '|' || SoPhieuKhongHopLe FROM ThongTinDaiHoi;"));
        }

        [Fact]
        public void CombinedIndexTakesChairAndSecretaryFromTheBoard()
        {
            Congress.Candidates(site, "Nguyễn Văn An", "Võ Thị Sáu");
            ReportFacts("Create", "Đảng bộ xã An Bình");
            Congress.Board(site);
            var page = site.Get("/ThongTinBaoCaoDaiHoi?" + Congress.Ids);
            Assert.Contains("<dd>Trần Văn Hải</dd>", page.Html);
            Assert.Contains("<dd>Lê Thị Mai</dd>", page.Html);
            Assert.Equal("Trần Văn Hải|Lê Thị Mai", Site.Sql("SELECT TruongBanKiemPhieu || '|' || ThuKy FROM ThongTinBaoCao;"));
        }

        [Fact]
        public void CombinedIndexCountsTheVotersOfTheCongressType()
        {
            Congress.Candidates(site, "Nguyễn Văn An", "Võ Thị Sáu");
            Congress.Facts(site, 2);
            // The voter label and count on the combined index follow the congress type: switching
            // the type through Edit changes both.
            Assert.Contains("Số đại biểu được quyền bầu cử: 90", site.Get("/ThongTinBaoCaoDaiHoi?" + Congress.Ids).Html);
            site.SubmitTo("/ThongTinBaoCaoDaiHoi/Edit?" + Congress.Ids, "/ThongTinBaoCaoDaiHoi/Edit",
                new[] { ("iddaihoi", "1"), ("idkhuvuc", "1") }.Concat(Congress.ReportFacts).Concat(Congress.CongressFacts(2, "Đại hội đảng viên")).ToArray());
            Assert.Contains("Số đảng viên được quyền bầu cử: 82", site.Get("/ThongTinBaoCaoDaiHoi?" + Congress.Ids).Html);
        }

        [Fact]
        public void CombinedEditChangesBothRows()
        {
            Congress.Candidates(site, "Nguyễn Văn An", "Võ Thị Sáu");
            Congress.Facts(site, 2);
            var fields = new[] { ("iddaihoi", "1"), ("idkhuvuc", "1") }.Concat(Congress.ReportFacts.Where(f => f.Item1 != "NhiemKy"))
                .Append(("NhiemKy", "2030-2035")).Concat(Congress.CongressFacts(1)).ToArray();
            var index = site.SubmitTo("/ThongTinBaoCaoDaiHoi/Edit?" + Congress.Ids, "/ThongTinBaoCaoDaiHoi/Edit", fields);
            Assert.Equal("/ThongTinBaoCaoDaiHoi?iddaihoi=1&idkhuvuc=1", index.Url);
            // Both tables hold one row each here, so the cross join yields a single line to
            // compare.
            Assert.Equal("2030-2035|1", Site.Sql("SELECT NhiemKy || '|' || NumberOfVoters FROM ThongTinBaoCao, ThongTinDaiHoi;"));
        }
    }
}
