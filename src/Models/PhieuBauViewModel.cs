/*
 * One candidate's row of a ballot as shown on screen: the tick, the candidate's name and a vote
 * count.
 */
namespace brivotix.Models
{
    public class PhieuBauViewModel
    {
        public int ID { get; set; }
        public int IDUngCuVien { get; set; }
        public bool IsChecked { get; set; }
        public string TenUngCuVien { get; set; }
        public int KhuVuc { get; set; }
        public int IDDaiHoi { get; set; }
        public int SoPhieu { get; set; }
    }
}
