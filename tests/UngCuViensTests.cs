/*
 * Tests the candidate (UngCuVien) pages of one congress and area: create, edit, details, bulk save
 * from a JSON array, delete, the sample workbook and workbook import. Each test starts from a
 * reset database with a logged-in session. Writes go through SubmitTo so they carry the token of
 * the page they come from, except in one test that posts Save, Delete and Import without it and
 * expects no change.
 */
using System.Net;
using System.Net.Http;
using Xunit;

namespace brivotix.Tests
{
    public class UngCuViensTests
    {
        /// <summary>
        /// In this class, Congress is this query string for congress 1, area 1.
        /// </summary>
        const string Congress = "iddaihoi=1&idkhuvuc=1";
        readonly Site site;

        public UngCuViensTests()
        {
            Site.ResetDatabase();
            site = Site.LoggedIn();
        }

        Page Create(int id, string dem, string ten, int daiHoi = 1)
        {
            // The same number is used for iddaihoi and idkhuvuc, so daiHoi 2 means congress 2 in
            // area 2.
            return site.SubmitTo("/UngCuViens/Create?iddaihoi=" + daiHoi + "&idkhuvuc=" + daiHoi, "/UngCuViens/Create",
                ("iddaihoi", daiHoi.ToString()), ("idkhuvuc", daiHoi.ToString()), ("ID", id.ToString()), ("Dem", dem), ("Ten", ten), ("GhiChu", ""));
        }

        [Fact]
        public void CreatedCandidateIsListedAndItsIdCannotBeTakenAgain()
        {
            var list = Create(1, "Nguyễn Văn", "An");
            // The list the create redirects to puts idkhuvuc before iddaihoi; Url is compared
            // exactly, so this order matters.
            Assert.Equal("/UngCuViens?idkhuvuc=1&iddaihoi=1", list.Url);
            Assert.Contains("value=\"Nguyễn Văn\"", list.Html);

            // Reusing ID 1 in the same congress is refused and the table still holds one row.
            var again = Create(1, "Trần Thị", "Bình");
            Assert.Contains("ID đã tồn tại", again.Html);
            Assert.Equal("1", Site.Sql("SELECT COUNT(*) FROM UngCuVien;"));
        }

        [Fact]
        public void EditChangesTheName()
        {
            Create(1, "Nguyễn Văn", "An");
            site.SubmitTo("/UngCuViens/Edit?" + Congress + "&id=1", "/UngCuViens/Edit",
                ("iddaihoi", "1"), ("idkhuvuc", "1"), ("id", "1"), ("Dem", "Lê Văn"), ("Ten", "Ba"));
            Assert.Equal("Lê Văn Ba", Site.Sql("SELECT Dem || ' ' || Ten FROM UngCuVien WHERE ID = 1;"));
        }

        [Fact]
        public void DetailsShowTheCandidateOfItsOwnCongress()
        {
            Create(1, "Nguyễn Văn", "An");
            // ID 1 is accepted again for congress 2, so Details must pick the row by both ID and
            // congress to show this candidate.
            Create(1, "Phạm Thị", "Hoa", daiHoi: 2);
            var page = site.Get("/UngCuViens/Details/1?iddaihoi=2&idkhuvuc=2");
            Assert.Contains("Phạm Thị Hoa", page.Html);
            Assert.Contains("Đại hội Đảng bộ xã Tân Phú", page.Html);
        }

        [Fact]
        public void SaveChangesOneRowAndAddsAnother()
        {
            Create(1, "Nguyễn Văn", "An");
            // Save takes the rows as a JSON array in the data field: ID 1 exists and is updated,
            // ID 2 is new and inserted.
            var reply = site.SubmitTo("/UngCuViens?" + Congress, "/UngCuViens/Save", ("IDDaiHoi", "1"), ("IDKhuVuc", "1"),
                ("data", "[{\"ID\":\"1\",\"Dem\":\"Nguyễn Văn\",\"Ten\":\"Anh\",\"GhiChu\":\"tái cử\"},{\"ID\":\"2\",\"Dem\":\"Võ Thị\",\"Ten\":\"Sáu\",\"GhiChu\":\"\"}]"));
            Assert.Contains("Dữ liệu đã được lưu thành công!", reply.Html);
            // sqlite3 prints columns joined by | and rows by newlines; the empty GhiChu of ID 2
            // shows as an empty column, and both rows get congress 1 and area 1.
            Assert.Equal("1|Anh|tái cử|1|1\n2|Sáu||1|1", Site.Sql("SELECT ID, Ten, GhiChu, IDDaiHoi, KhuVuc FROM UngCuVien ORDER BY ID;"));
            // An empty data field is answered with the no-data message instead of a save.
            Assert.Contains("Không có dữ liệu để lưu.", site.SubmitTo("/UngCuViens?" + Congress, "/UngCuViens/Save", ("IDDaiHoi", "1"), ("IDKhuVuc", "1"), ("data", "")).Html);
        }

        [Fact]
        public void DeleteRemovesOneCandidate()
        {
            Create(1, "Nguyễn Văn", "An");
            Create(2, "Võ Thị", "Sáu");
            Assert.Contains("Xóa thành công!", site.SubmitTo("/UngCuViens?" + Congress, "/UngCuViens/Delete", ("ID", "1"), ("IDDaiHoi", "1"), ("IDKhuVuc", "1")).Html);
            Assert.Equal("2", Site.Sql("SELECT ID FROM UngCuVien;"));
            // Deleting the same ID a second time reports that no row was found.
            Assert.Contains("Không tìm thấy bản ghi để xóa.", site.SubmitTo("/UngCuViens?" + Congress, "/UngCuViens/Delete", ("ID", "1"), ("IDDaiHoi", "1"), ("IDKhuVuc", "1")).Html);
        }

        [Fact]
        public void ChangesWithoutTheFormsTokenAreRefused()
        {
            Create(1, "Nguyễn Văn", "An");
            // Save, Delete and Import are each posted without a token; the final assert expects
            // only ID 1, so none of the three changed anything.
            site.Post("/UngCuViens/Save", ("IDDaiHoi", "1"), ("IDKhuVuc", "1"), ("data", "[{\"ID\":\"2\",\"Dem\":\"Võ Thị\",\"Ten\":\"Sáu\"}]"));
            site.Post("/UngCuViens/Delete", ("ID", "1"), ("IDDaiHoi", "1"), ("IDKhuVuc", "1"));
            var sample = site.Get("/UngCuViens/DownloadSample?" + Congress).Bytes;
            site.Post("/UngCuViens/Import", new MultipartFormDataContent { { new ByteArrayContent(Workbook.Fill(sample, new[] { "3", "Đỗ Thị", "Năm" })), "file", "ungcuvien.xlsx" },
                { new StringContent("1"), "iddaihoi" }, { new StringContent("1"), "idkhuvuc" } });
            Assert.Equal("1", Site.Sql("SELECT group_concat(ID) FROM UngCuVien;"));
        }

        [Fact]
        public void SampleWorkbookIsServed()
        {
            var sample = site.Get("/UngCuViens/DownloadSample?" + Congress);
            Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", sample.ContentType);
            // The sample's header row lists ID, Dem and Ten, the columns Workbook.Fill writes
            // below it.
            Assert.Equal(new[] { "ID", "Dem", "Ten" }, Workbook.Header(sample.Bytes));
        }

        [Fact]
        public void ImportAddsTheRowsAndRenumbersATakenId()
        {
            Create(1, "Nguyễn Văn", "An");
            var sample = site.Get("/UngCuViens/DownloadSample?" + Congress).Bytes;
            // Three rows below the header: ID 1 is already taken, 7 is free and x is not a number.
            var file = new ByteArrayContent(Workbook.Fill(sample, new[] { "1", "Hoàng Văn", "Tư" }, new[] { "7", "Đỗ Thị", "Năm" }, new[] { "x", "Lê Văn", "Sai" }));
            var form = new MultipartFormDataContent { { file, "file", "ungcuvien.xlsx" }, { new StringContent("1"), "iddaihoi" }, { new StringContent("1"), "idkhuvuc" },
                { new StringContent(site.Token("/UngCuViens?" + Congress)), "__RequestVerificationToken" } };
            var list = site.Post("/UngCuViens/Import", form);
            Assert.Equal(HttpStatusCode.OK, list.Status);
            Assert.Contains("value=\"Hoàng Văn\"", list.Html);
            // With the header as row 1, the three data rows are rows 2 to 4, so x is reported at
            // row 4.
            Assert.Contains("ID không hợp lệ tại dòng 4.", list.Html);
            // Row 1 keeps An, the taken ID 1 is stored as 2 (one above the highest ID then
            // present), 7 keeps its ID and x is left out.
            Assert.Equal("1|An\n2|Tư\n7|Năm", Site.Sql("SELECT ID, Ten FROM UngCuVien ORDER BY ID;"));
        }
    }
}
