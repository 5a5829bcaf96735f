/*
 * Checks the Word and PDF reports of congress 1 in area 1 against one shared data set from
 * ReportData. Word() posts a report action, opens the returned .docx with the Open XML SDK, and
 * returns the body's paragraph text along with each top-level table as bar-separated cells, one
 * row per line. Pdf() posts a View action and extracts the text with pdftotext. Both assert that
 * no new .docx or .tmp files appear in the temp folder. Other tests cover Not Found for a congress
 * without facts, the PDF viewers refusing arbitrary files, and zero shares when there are no
 * delegate counts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace brivotix.Tests
{
    // A congress with both sets of facts (2 to elect), 3 candidates, a board of 2 and 4 ballots:
    // two tick candidates 1 and 2, one ticks candidate 1, one ticks nobody.
    public class ReportData
    {
        public readonly Site Site;

        /// <summary>
        /// xUnit builds this fixture once and shares it across the class, so every test reads the
        /// same congress 1 data.
        /// </summary>
        public ReportData()
        {
            Site.ResetDatabase();
            Site = Site.LoggedIn();
            Congress.Candidates(Site, "Nguyễn Văn An", "Võ Thị Sáu", "Đỗ Văn Ba");
            Congress.Board(Site);
            Congress.Facts(Site, 2);
            // Candidate 1 gets 3 votes, candidate 2 gets 2, and candidate 3 gets none.
            Congress.Ballots(Site, 2, 1, 2);
            Congress.Ballots(Site, 1, 1);
            Congress.Ballots(Site, 1);
        }
    }

    public class ReportsTests : IClassFixture<ReportData>
    {
        const string Voters = "Stt|Họ và tên|Số phiếu bầu|Tỷ lệ phần trăm|Ghi chú";
        const string Board = "Stt|Họ và tên ủy viên\n1|Trần Văn Hải\n2|Lê Thị Mai";
        /// <summary>
        /// The two-tick ballots are full and the one-tick ballot is one short. The blank ballot has
        /// no row in this table.
        /// </summary>
        const string Kinds = "Loại phiếu thiếu|Số lượng phiếu\nPhiếu thiếu 1|1\nPhiếu đủ|2";
        readonly Site site;

        public ReportsTests(ReportData data)
        {
            site = data.Site;
        }

        // Word copies and empty temp files the site left in the temp folder.
        static string[] TempFiles()
        {
            return Directory.GetFiles(Path.GetTempPath()).Where(f => f.EndsWith(".docx") || f.EndsWith(".tmp")).ToArray();
        }

        // The Word download: no placeholder left, and the body-level tables' rows.
        (string Text, string[] Tables) Word(string action, params (string, string)[] extra)
        {
            var before = TempFiles();
            var page = site.Post("/ThongTinBaoCaos/" + action, new[] { ("iddaihoi", "1"), ("idkhuvuc", "1") }.Concat(extra).ToArray());
            // A new .docx or .tmp file means the action left a working copy behind.
            Assert.Empty(TempFiles().Except(before));
            Assert.Equal("application/vnd.openxmlformats-officedocument.wordprocessingml.document", page.ContentType);
            using (var document = WordprocessingDocument.Open(new MemoryStream(page.Bytes), false))
            {
                var body = document.MainDocumentPart.Document.Body;
                Assert.DoesNotContain(body.Descendants<Text>(), t => t.Text.Contains("$"));
                // A run nested in a run, or a table inside a run, is not valid WordprocessingML.
                Assert.Empty(body.Descendants<Run>().Where(r => r.Parent is Run || r.Descendants<Table>().Any()));
                var text = string.Join("\n", body.Elements<Paragraph>().Select(p => p.InnerText));
                // An empty cell shows as nothing between two bars.
                var tables = body.Elements<Table>().Select(t => string.Join("\n", t.Elements<TableRow>()
                    .Select(r => string.Join("|", r.Elements<TableCell>().Select(c => c.InnerText))))).ToArray();
                return (text, tables);
            }
        }

        // The PDF view, as text.
        string Pdf(string action, params (string, string)[] extra)
        {
            var before = TempFiles();
            var page = site.Post("/ThongTinBaoCaos/" + action, new[] { ("iddaihoi", "1"), ("idkhuvuc", "1") }.Concat(extra).ToArray());
            Assert.Empty(TempFiles().Except(before));
            // Some View actions answer with JSON whose PdfPath is the URL of the PDF, which is
            // then fetched.
            if (page.ContentType == "application/json")
            {
                page = site.Get(JsonDocument.Parse(page.Html).RootElement.GetProperty("PdfPath").GetString());
            }
            Assert.Equal("application/pdf", page.ContentType);
            return PdfText(page.Bytes);
        }

        static string PdfText(byte[] pdf)
        {
            // With - as the output, pdftotext writes to standard output. The temp file is deleted
            // after it exits.
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, pdf);
            var start = new ProcessStartInfo("pdftotext", "\"" + file + "\" -") { RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                string text = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                File.Delete(file);
                return text;
            }
        }

        [Fact]
        public void VoteCount()
        {
            var (text, tables) = Word("KetQuaKiemPhieuBauCu");
            // This report upper-cases the organization name and the congress ordinal.
            Assert.Contains("Tổ chức đảng: ĐẢNG BỘ XÃ AN BÌNH", text);
            Assert.Contains("Đại hội: LẦN THỨ XV", text);
            Assert.Contains("trong đó đại biểu chính thức: 90", text);
            Assert.Contains("Trưởng ban kiểm phiếu: Trần Văn Hải", text);
            // Shares are votes over 90: 3/90 gives 3.33% and 2/90 gives 2.22%.
            Assert.Equal(new[] { Voters + "\n1|Nguyễn Văn An|3|3.33%|\n2|Võ Thị Sáu|2|2.22%|\n3|Đỗ Văn Ba|0|0.00%|" }, tables);

            var pdf = Pdf("KetQuaKiemPhieuBauCuView");
            Assert.Contains("ĐẢNG BỘ XÃ AN BÌNH", pdf);
            Assert.Contains("Võ Thị Sáu", pdf);
            Assert.Contains("2.22%", pdf);
        }

        [Fact]
        public void ElectedList()
        {
            // With trungcu, only An and Sáu are listed, under a Tỷ lệ phiếu bầu header. With all,
            // the table has a header plus three rows.
            var elected = Word("DanhSachTrungCu", ("selectionOption", "trungcu")).Tables;
            Assert.Equal(new[] { "Stt|Họ và tên|Số phiếu bầu|Tỷ lệ phiếu bầu|Ghi chú\n1|Nguyễn Văn An|3|3.33%|\n2|Võ Thị Sáu|2|2.22%|" }, elected);
            var all = Word("DanhSachTrungCu", ("selectionOption", "all"));
            Assert.Contains("Thư ký: Lê Thị Mai", all.Text);
            Assert.Equal(Voters, all.Tables.Single().Split('\n')[0]);
            Assert.Equal(4, all.Tables.Single().Split('\n').Length);

            var pdf = Pdf("DanhSachTrungCuView", ("selectionOption", "trungcu"));
            Assert.Contains("DANH SÁCH TRÚNG CỬ", pdf);
            Assert.Contains("Nguyễn Văn An", pdf);
            Assert.DoesNotContain("Đỗ Văn Ba", pdf);
        }

        [Fact]
        public void BallotDetails()
        {
            // Each ballot has a Phiếu n row followed by one X row per candidate. Four ballots of
            // four rows plus the header gives 17.
            var rows = Word("Chitietphieubau").Tables.Single().Split('\n');
            Assert.Equal("ID phiếu bầu|Họ và tên|Đồng ý (x)|Không đồng ý (x)", rows[0]);
            Assert.Equal(new[] { "Phiếu 1|||", "1|Nguyễn Văn An|X|", "1|Võ Thị Sáu|X|", "1|Đỗ Văn Ba||X" }, rows.Skip(1).Take(4));
            Assert.Equal(17, rows.Length);
            Assert.Contains("Phiếu 4", Pdf("ChitietphieubauView"));
        }

        [Fact]
        public void BallotKinds()
        {
            Assert.Equal(new[] { Kinds }, Word("Phanloaiphieu").Tables);
            // This view returns the PDF directly from a ViewCTPB URL, and the same query under
            // ViewPLP must serve identical bytes.
            var view = site.Post("/ThongTinBaoCaos/PhanloaiphieuView", ("iddaihoi", "1"), ("idkhuvuc", "1"));
            var pdf = PdfText(view.Bytes);
            Assert.Contains("PHÂN LOẠI PHIẾU BẦU", pdf);
            Assert.Contains("Phiếu thiếu 1", pdf);
            Assert.Equal(view.Bytes, site.Get(view.Url.Replace("/ViewCTPB?", "/ViewPLP?")).Bytes);
        }

        [Fact]
        public void ReportsOfACongressWithoutFactsAreNotFound()
        {
            // Congress 2 of area 2 has no facts, so each report and its View give 404, as does a
            // View with no IDs.
            foreach (var action in new[] { "KetQuaKiemPhieuBauCu", "DanhSachTrungCu", "Chitietphieubau", "Phanloaiphieu", "KhaiBao", "KhaiBaoDangVien", "BienBan", "BienBanDV" })
            {
                Assert.Equal(HttpStatusCode.NotFound, site.Post("/ThongTinBaoCaos/" + action, ("iddaihoi", "2"), ("idkhuvuc", "2")).Status);
                Assert.Equal(HttpStatusCode.NotFound, site.Post("/ThongTinBaoCaos/" + action + "View", ("iddaihoi", "2"), ("idkhuvuc", "2")).Status);
                Assert.Equal(HttpStatusCode.NotFound, site.Post("/ThongTinBaoCaos/" + action + "View").Status);
            }
        }

        [Fact]
        public void PdfViewsServeOnlyReportPdfs()
        {
            // SITE_DIR is the deployed site. No viewer may serve its Web.config by filePath.
            string webConfig = Path.Combine(Environment.GetEnvironmentVariable("SITE_DIR"), "Web.config");
            foreach (var view in new[] { "ViewKQKMBC", "ViewDSTC", "ViewCTPB", "ViewPLP", "ViewKhaiBao", "ViewKhaiDangVienBao", "ViewBienBan", "ViewBienBanDV" })
            {
                Assert.Equal(HttpStatusCode.NotFound, site.Get("/ThongTinBaoCaos/" + view + "?filePath=" + Uri.EscapeDataString(webConfig)).Status);
            }
        }

        [Fact]
        public void SharesOfACongressWithNoValidDelegatesAreZero()
        {
            // Congress 3 has NumberOfVoters 1, one candidate and one ticked ballot, but no
            // delegate or ballot counts.
            Site.Sql("INSERT INTO ThongTinBaoCao (IDDaiHoi, KhuVuc, TenToChucDang) VALUES (3, 2, 'Chi bộ 3');" +
                "INSERT INTO ThongTinDaiHoi (IdDaiHoi, KhuVuc, CongressType, NumberOfVoters) VALUES (3, 2, 'Đại hội đảng viên', 1);" +
                "INSERT INTO UngCuVien (ID, IDDaiHoi, KhuVuc, Dem, Ten) VALUES (1, 3, 2, 'Nguyễn Văn', 'An');" +
                "INSERT INTO PhieuBau (ID, IDUngCuVien, IDDaiHoi, KhuVuc, IsCheck) VALUES (1, 1, 3, 2, 1);");
            foreach (var option in new[] { "all", "trungcu" })
            {
                var page = site.Post("/ThongTinBaoCaos/DanhSachTrungCu", ("iddaihoi", "3"), ("idkhuvuc", "2"), ("selectionOption", option));
                using (var document = WordprocessingDocument.Open(new MemoryStream(page.Bytes), false))
                {
                    var row = document.MainDocumentPart.Document.Body.Descendants<TableRow>().Last();
                    // The cells run together: Stt 1, the name, 1 vote and 0.00%.
                    Assert.Equal("1Nguyễn Văn An10.00%", row.InnerText);
                }
            }
        }

        [Fact]
        public void ElectionDeclaration()
        {
            // This report keeps the organization name as entered. The short ballots are the
            // one-tick ballot and the blank one.
            var (text, tables) = Word("KhaiBao");
            Assert.Contains("Tổ chức đảng: Đảng bộ xã An Bình", text);
            Assert.Contains("Ngày bầu cử: 20/05/2025", text);
            Assert.Contains("Ban kiểm phiếu gồm 2 đồng chí, trưởng ban: Trần Văn Hải", text);
            Assert.Contains("Số phiếu bầu đủ số lượng: 2", text);
            Assert.Contains("Số phiếu bầu thiếu số lượng: 2", text);
            Assert.Equal(new[] { Board, Kinds }, tables);
            var pdf = Pdf("KhaiBaoView");
            Assert.Contains("Số lượng cần bầu: 2", pdf);
            Assert.Contains("Lê Thị Mai", pdf);
        }

        [Fact]
        public void MemberDeclaration()
        {
            // 95 and 88 come from DelegatesPresentOfficial and OfficialDelegatesPresent.
            var (text, tables) = Word("KhaiBaoDangVien");
            Assert.Contains("Tổng số đảng viên dự đại hội: 95, trong đó đảng viên chính thức: 88", text);
            Assert.Equal(new[] { Board, Kinds }, tables);
            var pdf = Pdf("KhaiBaoDangVienView");
            Assert.DoesNotContain("$", pdf);
            Assert.Contains("ĐẠI HỘI ĐẢNG VIÊN", pdf);
            Assert.Contains("Trần Văn Hải", pdf);
        }

        [Fact]
        public void Minutes()
        {
            // soban is the number of copies stated in the closing sentence. Three candidates are
            // named in the election list.
            var (text, tables) = Word("BienBan", ("soban", "3"));
            Assert.Contains("Cuộc bầu cử tiến hành ngày 20 tháng 05 năm 2025, biên bản ghi lúc 10 giờ 30.", text);
            Assert.Contains("Danh sách bầu cử gồm 3 đồng chí:", text);
            Assert.Contains("Biên bản được lập thành 3 bản.", text);
            Assert.Equal(5, tables.Length);
            Assert.Equal("Stt|Họ và tên ứng cử viên", tables[1].Split('\n')[0]);
            Assert.Equal(Kinds, tables[2]);
            Assert.Equal(4, tables[3].Split('\n').Length);
            Assert.Equal(3, tables[4].Split('\n').Length);
            var pdf = Pdf("BienBanView", ("soban", "3"));
            Assert.Contains("Biên bản được lập thành 3 bản.", pdf);
            Assert.Contains("Đỗ Văn Ba", pdf);
        }

        [Fact]
        public void MemberMinutes()
        {
            var (text, tables) = Word("BienBanDV", ("soban", "2"));
            Assert.Contains("Số đảng viên được triệu tập: 100, trong đó đảng viên chính thức: 90", text);
            Assert.Contains("Biên bản được lập thành 2 bản.", text);
            Assert.Equal(new[] { Board }, tables.Take(1));
            var pdf = Pdf("BienBanDVView", ("soban", "2"));
            Assert.Contains("ĐẠI HỘI ĐẢNG VIÊN", pdf);
            Assert.Contains("Võ Thị Sáu", pdf);
        }
    }
}
