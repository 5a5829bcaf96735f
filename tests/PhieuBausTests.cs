/*
 * Checks ballot entry, listing, editing and deleting for congress 1 of area 1. Each test resets
 * the database, logs in and adds three candidates. Ballots() shows the PhieuBau table as
 * ID:candidate=tick pairs ordered by ballot and then candidate, so one string shows every stored
 * tick.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace brivotix.Tests
{
    public class PhieuBausTests
    {
        readonly Site site;

        public PhieuBausTests()
        {
            Site.ResetDatabase();
            site = Site.LoggedIn();
            Congress.Candidates(site, "Nguyễn Văn An", "Võ Thị Sáu", "Đỗ Văn Ba");
        }

        Page Enter(int copies, params int[] ticked)
        {
            return Congress.Ballots(site, copies, ticked);
        }

        static string Ballots()
        {
            // For example, ballot 1 with candidates 1 and 3 ticked reads "1:1=1 1:2=0 1:3=1".
            return Site.Sql("SELECT group_concat(ID || ':' || IDUngCuVien || '=' || IsCheck, ' ') FROM (SELECT * FROM PhieuBau ORDER BY ID, IDUngCuVien);");
        }

        [Fact]
        public void EnteringCopiesAddsThatManyBallots()
        {
            Congress.Facts(site, 2);
            // Three copies with candidates 1 and 3 ticked make ballots 1 to 3, each with a row for
            // every candidate.
            var page = Enter(3, 1, 3);
            Assert.StartsWith("/PhieuBaus/NhapPhieuBau", page.Url);
            Assert.Contains("Đã nhập thành công 3 phiếu bầu mới. Tổng số phiếu hiện tại: 3.", page.Html);
            Assert.Equal("1:1=1 1:2=0 1:3=1 2:1=1 2:2=0 2:3=1 3:1=1 3:2=0 3:3=1", Ballots());

            // Two unticked copies continue at IDs 4 and 5, for a total of 5.
            Assert.Contains("Đã nhập thành công 2 phiếu bầu mới. Tổng số phiếu hiện tại: 5.", Enter(2).Html);
            Assert.Equal("0", Site.Sql("SELECT COUNT(*) FROM PhieuBau WHERE ID > 3 AND IsCheck;"));

            // A direct post that does not come from the entry page adds no ballot.
            site.Post("/PhieuBaus/ThemPhieuBau", ("iddaihoi", "1"), ("idkhuvuc", "1"), ("numberOfCopies", "1"));
            Assert.Equal("5", Site.Sql("SELECT COUNT(DISTINCT ID) FROM PhieuBau;"));
        }

        [Fact]
        public void TickingMoreThanNumberOfVotersIsRefused()
        {
            Congress.Facts(site, 2);
            // Three ticks when two are to be elected are refused, and nothing is stored.
            Assert.Contains("Số ứng cử viên đã được chọn không được lớn hơn 2", Enter(1, 1, 2, 3).Html);
            Assert.Equal("0", Site.Sql("SELECT COUNT(*) FROM PhieuBau;"));
        }

        [Fact]
        public void EnteringWithoutCongressFactsIsRefused()
        {
            // No facts were posted, so entry is refused and nothing is stored.
            Assert.Contains("Thông tin đại hội cần được nhập trước để tiếp tục.", Enter(1, 1).Html);
            Assert.Equal("0", Site.Sql("SELECT COUNT(*) FROM PhieuBau;"));
        }

        [Fact]
        public void ListPagesAndSearchesByBallot()
        {
            Congress.Facts(site, 2);
            // Five ballots of three rows make fifteen rows. At ten rows per page, that gives two
            // pages.
            Enter(5, 2);
            var first = site.Get("/PhieuBaus?" + Congress.Ids);
            Assert.Contains("Trang 1 / 2", first.Html);
            Assert.Contains("/PhieuBaus?iddaihoi=1&idkhuvuc=1&page=2", first.Html);
            Assert.Equal(10, Regex.Matches(first.Html, "/PhieuBaus/Edit").Count);

            // Searching for 4 shows only ballot 4's three rows.
            var search = site.Get("/PhieuBaus?" + Congress.Ids + "&searchID=4");
            Assert.Equal(3, Regex.Matches(search.Html, "idphieu=4&").Count);
            Assert.DoesNotContain("idphieu=5&", search.Html);
            Assert.Contains("<td>Võ Thị Sáu</td>", search.Html);
        }

        [Fact]
        public void EditChangesTheTicksWithinNumberOfVoters()
        {
            Congress.Facts(site, 2);
            Enter(1, 1);
            const string edit = "/PhieuBaus/Edit?" + Congress.Ids + "&idphieu=1&iducv=1";
            (string, string)[] Ticks(params bool[] ticks) => new[] { ("iddaihoi", "1"), ("idkhuvuc", "1"), ("idphieu", "1"), ("iducv", "1") }
                .Concat(ticks.SelectMany((t, i) => new[] { ($"viewModel[{i}].ID", "1"), ($"viewModel[{i}].IDUngCuVien", (i + 1).ToString()) }
                    .Concat(t ? new[] { ($"viewModel[{i}].IsChecked", "true") } : new (string, string)[0]).Append(($"viewModel[{i}].IsChecked", "false")))).ToArray();

            // Ticks builds the edit fields: for each candidate, its ID and candidate number, plus
            // IsChecked true when ticked, followed by IsChecked false, as a checkbox helper posts,
            // so the first value wins. Ticking 2 and 3 stays within two and is saved.
            var list = site.SubmitTo(edit, "/PhieuBaus/Edit", Ticks(false, true, true));
            Assert.StartsWith("/PhieuBaus?", list.Url);
            Assert.Equal("1:1=0 1:2=1 1:3=1", Ballots());

            // Three ticks exceed two, so the edit is refused and the stored ticks stay unchanged.
            var refused = site.SubmitTo(edit, "/PhieuBaus/Edit", Ticks(true, true, true));
            Assert.Contains("Số lượng phiếu đã chọn đã vượt quá số người cần bầu là (2).", refused.Html);
            Assert.Equal("1:1=0 1:2=1 1:3=1", Ballots());
        }

        [Fact]
        public void DeleteRemovesTheWholeBallotAndItsIdIsReused()
        {
            Congress.Facts(site, 2);
            Enter(3, 1);
            Assert.Contains("Võ Thị Sáu", site.Get("/PhieuBaus/Delete?" + Congress.Ids + "&idphieu=2").Html);
            // Deleting ballot 2 removes all of its candidate rows, leaving IDs 1 and 3.
            site.SubmitTo("/PhieuBaus/Delete?" + Congress.Ids + "&idphieu=2", "/PhieuBaus/DeleteConfirmed", ("iddaihoi", "1"), ("idkhuvuc", "1"), ("idphieu", "2"));
            Assert.Equal("1,3", Site.Sql("SELECT group_concat(DISTINCT ID) FROM PhieuBau;"));

            // The next ballot takes the freed ID 2, not 4.
            Enter(1, 3);
            Assert.Equal("2:1=0 2:2=0 2:3=1", Site.Sql("SELECT group_concat(ID || ':' || IDUngCuVien || '=' || IsCheck, ' ') FROM PhieuBau WHERE ID = 2;"));
        }
    }
}
