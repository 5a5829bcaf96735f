/*
 * Candidate of a congress. Dem holds the name up to the last space and Ten holds the last word.
 */
namespace brivotix.Models
{
    public partial class UngCuVien
    {
        public int ID { get; set; }
        public int IDDaiHoi { get; set; }
        public int KhuVuc { get; set; }
        public string Dem { get; set; }
        public string Ten { get; set; }
        public string GhiChu { get; set; }

        public virtual DaiHoi DaiHoi { get; set; }
    }
}
