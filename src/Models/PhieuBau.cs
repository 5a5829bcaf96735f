/*
 * One row per ballot and candidate. IsCheck records whether that candidate is ticked on ballot ID.
 */
namespace brivotix.Models
{
    public partial class PhieuBau
    {
        public int ID { get; set; }
        public int IDUngCuVien { get; set; }
        public int IDDaiHoi { get; set; }
        public int KhuVuc { get; set; }
        public bool IsCheck { get; set; }
    }
}
