/*
 * Report header facts for one congress in one area, keyed by IDDaiHoi plus KhuVuc. Dates and times
 * are stored as text.
 */
namespace brivotix.Models
{
    public partial class ThongTinBaoCao
    {
        public int IDDaiHoi { get; set; }
        public int KhuVuc { get; set; }
        public string TenToChucDang { get; set; }
        public string DaiHoiLanThu { get; set; }
        public string ThoiGian { get; set; }
        public string TruongBanKiemPhieu { get; set; }
        public string ThuKy { get; set; }
        public string NhiemKy { get; set; }
        public string ThoiGianGhiBienBan { get; set; }
    }
}
