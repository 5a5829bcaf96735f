/*
 * Entity for the Account table. Its ID is supplied by the application rather than generated, as
 * configured in brivotixEntities.
 */
namespace brivotix.Models
{
    public partial class Account
    {
        public int ID { get; set; }
        public string UserID { get; set; }
        public string UserName { get; set; }
        public string PassWord { get; set; }
        public string Email { get; set; }
        public string Role { get; set; }
        public int KhuVuc { get; set; }
    }
}
