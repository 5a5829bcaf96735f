/*
 * Member of a congress's counting board, with the full name in HoTenUyVien and the role in ChucVu.
 */
namespace brivotix.Models
{
    public partial class UyVien
    {
        public int ID { get; set; }
        public int IDDaiHoi { get; set; }
        public int KhuVuc { get; set; }
        public string HoTenUyVien { get; set; }
        public string ChucVu { get; set; }

        public virtual DaiHoi DaiHoi { get; set; }
    }
}
