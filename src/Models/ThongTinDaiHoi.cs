/*
 * Congress facts for one congress in one area, keyed by IdDaiHoi plus KhuVuc: the congress type,
 * the number to elect, delegate attendance counts and ballot counts. The tests show NumberOfVoters
 * capping how many candidates a ballot may tick. A congress without these facts cannot take
 * ballots, and its reports answer Not Found.
 */
namespace brivotix.Models
{
    using System;

    public partial class ThongTinDaiHoi
    {
        public int IdDaiHoi { get; set; }
        public int KhuVuc { get; set; }
        public string CongressType { get; set; }
        public Nullable<int> NumberOfVoters { get; set; }
        public Nullable<int> TotalDelegates { get; set; }
        public Nullable<int> DelegatesPresent { get; set; }
        public Nullable<int> DelegatesPresentOfficial { get; set; }
        public Nullable<int> OfficialDelegatesPresent { get; set; }
        public Nullable<int> DelegatesDisqualified { get; set; }
        public Nullable<int> OfficialDelegatesDisqualified { get; set; }
        public Nullable<int> DelegatesAbsent { get; set; }
        public Nullable<int> OfficialDelegatesAbsent { get; set; }
        public Nullable<int> DelegatesPresentDuringVoting { get; set; }
        public Nullable<int> OfficialDelegatesPresentDuringVoting { get; set; }
        public Nullable<int> SoPhieuPhatRa { get; set; }
        public Nullable<int> SoPhieuThuVao { get; set; }
        public Nullable<int> SoPhieuHopLe { get; set; }
        public Nullable<int> SoPhieuKhongHopLe { get; set; }
    }
}
