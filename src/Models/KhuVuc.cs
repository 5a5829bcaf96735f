/*
 * Area entity. KhuVuc1 is mapped to the table's KhuVuc column.
 */
namespace brivotix.Models
{
    public partial class KhuVuc
    {
        public int ID { get; set; }
        public string KhuVuc1 { get; set; }
    }
}
