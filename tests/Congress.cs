/*
 * Test helpers that fill in congress 1 of area 1 through the site's own forms. Candidates and the
 * board are posted as JSON arrays to Save actions, ballots as ticked candidate IDs with a copy
 * count, and both sets of facts in a single post. Each helper takes a logged-in Site and posts
 * from the page a user would be on.
 */
using System.Linq;
using System.Text.Json;

namespace brivotix.Tests
{
    // Sets up congress 1 of area 1 through the site's own actions, as its secretary would.
    static class Congress
    {
        public const string Ids = "iddaihoi=1&idkhuvuc=1";

        /// <summary>
        /// The reports echo these values; for example, the minutes spell 20/05/2025 out as 20 tháng
        /// 05 năm 2025.
        /// </summary>
        public static readonly (string, string)[] ReportFacts =
        {
            ("TenToChucDang", "Đảng bộ xã An Bình"), ("DaiHoiLanThu", "lần thứ XV"), ("ThoiGian", "20/05/2025"),
            ("TruongBanKiemPhieu", "Người A"), ("ThuKy", "Người B"), ("NhiemKy", "2025-2030"), ("ThoiGianGhiBienBan", "10 giờ 30")
        };

        /// <summary>
        /// All counts are fixed except NumberOfVoters, the number to elect, which caps ticks per
        /// ballot. DelegatesPresentOfficial (95) and OfficialDelegatesPresent (88) appear in the
        /// member declaration.
        /// </summary>
        public static (string, string)[] CongressFacts(int numberOfVoters, string congressType = "Đại hội đại biểu")
        {
            return new[]
            {
                ("CongressType", congressType), ("NumberOfVoters", numberOfVoters.ToString()), ("TotalDelegates", "100"),
                ("DelegatesPresent", "90"), ("DelegatesPresentOfficial", "95"), ("OfficialDelegatesPresent", "88"),
                ("DelegatesDisqualified", "3"), ("OfficialDelegatesDisqualified", "2"), ("DelegatesAbsent", "7"),
                ("OfficialDelegatesAbsent", "6"), ("DelegatesPresentDuringVoting", "89"), ("OfficialDelegatesPresentDuringVoting", "80"),
                ("SoPhieuPhatRa", "90"), ("SoPhieuThuVao", "90"), ("SoPhieuHopLe", "89"), ("SoPhieuKhongHopLe", "1")
            };
        }

        public static void Candidates(Site site, params string[] names)
        {
            // Each name is split at its last space, so "Nguyễn Văn An" gives Dem "Nguyễn Văn" and
            // Ten "An". IDs run 1, 2, 3 in argument order. A name without a space makes
            // Substring(0, -1) throw.
            var rows = names.Select((name, i) => new { ID = i + 1, Dem = name.Substring(0, name.LastIndexOf(' ')), Ten = name.Substring(name.LastIndexOf(' ') + 1), GhiChu = "" });
            site.SubmitTo("/UngCuViens?" + Ids, "/UngCuViens/Save", ("IDDaiHoi", "1"), ("IDKhuVuc", "1"), ("data", JsonSerializer.Serialize(rows)));
        }

        public static void Board(Site site)
        {
            var rows = new[] { new { ID = 1, HoTenUyVien = "Trần Văn Hải", ChucVu = "Trưởng ban" }, new { ID = 2, HoTenUyVien = "Lê Thị Mai", ChucVu = "Thư ký" } };
            site.SubmitTo("/UyViens?" + Ids, "/UyViens/Save", ("IDDaiHoi", "1"), ("IDKhuVuc", "1"), ("data", JsonSerializer.Serialize(rows)));
        }

        public static Page Ballots(Site site, int copies, params int[] ticked)
        {
            // Each ticked ID becomes a repeated selectedCandidates field, as checkboxes post. No
            // IDs gives a blank ballot.
            var fields = new[] { ("iddaihoi", "1"), ("idkhuvuc", "1"), ("numberOfCopies", copies.ToString()) }
                .Concat(ticked.Select(id => ("selectedCandidates", id.ToString()))).ToArray();
            return site.SubmitTo("/PhieuBaus/NhapPhieuBau?" + Ids, "/PhieuBaus/ThemPhieuBau", fields);
        }

        // Both sets of facts through the combined page.
        public static Page Facts(Site site, int numberOfVoters, string congressType = "Đại hội đại biểu")
        {
            return site.SubmitTo("/ThongTinBaoCaoDaiHoi/Create?" + Ids, "/ThongTinBaoCaoDaiHoi/Create",
                new[] { ("iddaihoi", "1"), ("idkhuvuc", "1") }.Concat(ReportFacts).Concat(CongressFacts(numberOfVoters, congressType)).ToArray());
        }
    }
}
