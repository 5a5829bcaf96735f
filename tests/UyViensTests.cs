/*
 * Tests the committee member (UyVien) pages of congress 1, area 1, following the candidate tests:
 * create, edit, bulk save, delete, the sample workbook and import. Members also carry a role
 * (ChucVu), and Save refuses a batch that would give a congress and area a second chair. Each test
 * starts from a reset database with a logged-in session, and tokenless posts are expected to leave
 * the table unchanged.
 */
using System.Net.Http;
using Xunit;

namespace brivotix.Tests
{
    public class UyViensTests
    {
        const string Congress = "iddaihoi=1&idkhuvuc=1";
        readonly Site site;

        public UyViensTests()
        {
            Site.ResetDatabase();
            site = Site.LoggedIn();
        }

        Page Create(int id, string hoTen, string chucVu)
        {
            // Creates one member with an explicit role through the token-carrying create form.
            return site.SubmitTo("/UyViens/Create?" + Congress, "/UyViens/Create",
                ("iddaihoi", "1"), ("idkhuvuc", "1"), ("ID", id.ToString()), ("HoTenUyVien", hoTen), ("ChucVu", chucVu));
        }

        Page Save(string data)
        {
            // Sends rows as a JSON array with the token of the list page.
            return site.SubmitTo("/UyViens?" + Congress, "/UyViens/Save", ("IDDaiHoi", "1"), ("IDKhuVuc", "1"), ("data", data));
        }

        [Fact]
        public void CreatedMemberIsListedAndItsIdCannotBeTakenAgain()
        {
            var list = Create(1, "Trần Văn Hải", "Trưởng ban");
            Assert.Equal("/UyViens?idkhuvuc=1&iddaihoi=1", list.Url);
            Assert.Contains("value=\"Trần Văn Hải\"", list.Html);
            // The list shows the role as the selected option of its dropdown.
            Assert.Contains("<option selected=\"selected\">Trưởng ban</option>", list.Html);
            Assert.Contains("ID đã tồn tại", Create(1, "Lê Thị Mai", "Thư ký").Html);
        }

        [Fact]
        public void EditChangesTheName()
        {
            Create(1, "Trần Văn Hải", "Trưởng ban");
            // The edit posts no ChucVu, yet the assert expects the role to stay Trưởng ban while
            // the name changes.
            site.SubmitTo("/UyViens/Edit?" + Congress + "&id=1", "/UyViens/Edit", ("iddaihoi", "1"), ("idkhuvuc", "1"), ("id", "1"), ("HoTenUyVien", "Trần Văn Hậu"));
            Assert.Equal("Trần Văn Hậu|Trưởng ban", Site.Sql("SELECT HoTenUyVien || '|' || ChucVu FROM UyVien;"));
        }

        [Fact]
        public void SaveChangesOneRowAndAddsAnother()
        {
            Create(1, "Trần Văn Hải", "Ủy viên");
            var reply = Save("[{\"ID\":\"1\",\"HoTenUyVien\":\"Trần Văn Hải\",\"ChucVu\":\"Trưởng ban\"},{\"ID\":\"2\",\"HoTenUyVien\":\"Lê Thị Mai\",\"ChucVu\":\"Thư ký\"}]");
            Assert.Contains("Dữ liệu đã được lưu thành công!", reply.Html);
            // Row 1's role changes from Ủy viên to Trưởng ban and row 2 is added as Thư ký.
            Assert.Equal("1|Trưởng ban\n2|Thư ký", Site.Sql("SELECT ID, ChucVu FROM UyVien ORDER BY ID;"));
        }

        [Fact]
        public void SaveRefusesASecondChair()
        {
            var reply = Save("[{\"ID\":\"1\",\"HoTenUyVien\":\"A\",\"ChucVu\":\"Trưởng ban\"},{\"ID\":\"2\",\"HoTenUyVien\":\"B\",\"ChucVu\":\"Trưởng ban\"}]");
            // Two chairs in one batch reject the whole batch: not even the first row is saved.
            Assert.Contains("Chỉ được phép có 1 Trưởng ban và 1 Thư ký trong mỗi đại hội và khu vực.", reply.Html);
            Assert.Equal("0", Site.Sql("SELECT COUNT(*) FROM UyVien;"));
        }

        [Fact]
        public void DeleteRemovesOneMember()
        {
            Create(1, "Trần Văn Hải", "Trưởng ban");
            Create(2, "Lê Thị Mai", "Thư ký");
            // Delete and Save are posted without a token, so ID 2 stays and ID 3 is not added, as
            // the 1,2 check shows.
            site.Post("/UyViens/Delete", ("ID", "2"), ("IDDaiHoi", "1"), ("IDKhuVuc", "1"));
            site.Post("/UyViens/Save", ("IDDaiHoi", "1"), ("IDKhuVuc", "1"), ("data", "[{\"ID\":\"3\",\"HoTenUyVien\":\"C\"}]"));
            Assert.Equal("1,2", Site.Sql("SELECT group_concat(ID) FROM UyVien;"));
            Assert.Contains("Xóa thành công!", site.SubmitTo("/UyViens?" + Congress, "/UyViens/Delete", ("ID", "2"), ("IDDaiHoi", "1"), ("IDKhuVuc", "1")).Html);
            Assert.Equal("1", Site.Sql("SELECT ID FROM UyVien;"));
        }

        [Fact]
        public void SampleWorkbookIsServed()
        {
            var sample = site.Get("/UyViens/DownloadSample?" + Congress);
            // The sample's header has only ID and HoTenUyVien; the role is not part of the
            // workbook.
            Assert.Equal(new[] { "ID", "HoTenUyVien" }, Workbook.Header(sample.Bytes));
        }

        [Fact]
        public void ImportAddsTheRowsAndRenumbersATakenId()
        {
            Create(1, "Trần Văn Hải", "Trưởng ban");
            var sample = site.Get("/UyViens/DownloadSample?" + Congress).Bytes;
            var workbook = Workbook.Fill(sample, new[] { "1", "Ngô Văn Tám" }, new[] { "5", "Bùi Thị Chín" }, new[] { "3", "Đinh Văn Mười" },
                new[] { "1", "Phan Thị Một" }, new[] { "x", "Lý Văn Sai" });
            // Builds a new form on each call, so the tokenless and the token-carrying posts send
            // the same workbook.
            MultipartFormDataContent Form() => new MultipartFormDataContent { { new ByteArrayContent(workbook), "file", "uyvien.xlsx" },
                { new StringContent("1"), "iddaihoi" }, { new StringContent("1"), "idkhuvuc" } };
            // This tokenless import must change nothing; only the second post's rows appear in the
            // final table.
            site.Post("/UyViens/Import", Form());
            var form = Form();
            form.Add(new StringContent(site.Token("/UyViens?" + Congress)), "__RequestVerificationToken");
            var list = site.Post("/UyViens/Import", form);
            Assert.Contains("value=\"Bùi Thị Chín\"", list.Html);
            // Five data rows under the header are rows 2 to 6, so x is reported at row 6.
            Assert.Contains("ID không hợp lệ tại dòng 6.", list.Html);
            // Rows are taken in order, with 1 already present: the first 1 becomes 2 (highest then
            // is 1), 5 and 3 keep their IDs, and the second 1 becomes 6 (highest then is 5).
            Assert.Equal("1|Trần Văn Hải\n2|Ngô Văn Tám\n3|Đinh Văn Mười\n5|Bùi Thị Chín\n6|Phan Thị Một", Site.Sql("SELECT ID, HoTenUyVien FROM UyVien ORDER BY ID;"));
        }
    }
}
