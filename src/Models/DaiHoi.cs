/*
 * Congress entity. IDKhuVuc ties it to an area, and its ID is supplied by the application.
 */
namespace brivotix.Models
{
    using System;

    public partial class DaiHoi
    {
        public int ID { get; set; }
        public int IDKhuVuc { get; set; }
        public string TenDaiHoi { get; set; }
        public Nullable<System.DateTime> ThoiGian { get; set; }
    }
}
