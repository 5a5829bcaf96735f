/*
 * EF6 context over tables that already exist in the SQLite file. The static constructor turns off
 * database initialization, so EF neither creates nor checks tables. OnModelCreating maps each
 * class to a singular table name, marks the IDs the application assigns itself, and sets composite
 * keys. Rows are scoped by congress and area together, so most keys include both.
 */
namespace brivotix.Models
{
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity;
    using System.Data.Entity.ModelConfiguration.Conventions;

    public partial class brivotixEntities : DbContext
    {
        static brivotixEntities()
        {
            // Các bảng có sẵn trong brivotix.db (App_Data/brivotix.sql), EF không tạo bảng.
            Database.SetInitializer<brivotixEntities>(null);
        }

        public brivotixEntities()
            : base("name=brivotixEntities")
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Without this, EF would look for pluralized table names such as Accounts instead of
            // Account.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            // These IDs are written by the application, so EF must send them on insert instead of
            // expecting SQLite to generate them.
            modelBuilder.Entity<KhuVuc>().Property(k => k.ID).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            modelBuilder.Entity<KhuVuc>().Property(k => k.KhuVuc1).HasColumnName("KhuVuc");
            modelBuilder.Entity<DaiHoi>().Property(d => d.ID).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            modelBuilder.Entity<Account>().Property(a => a.ID).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // Candidate IDs restart in each congress, so the key adds congress and area. The link
            // to DaiHoi uses IDDaiHoi alone.
            modelBuilder.Entity<UngCuVien>().HasKey(u => new { u.ID, u.IDDaiHoi, u.KhuVuc })
                .HasRequired(u => u.DaiHoi).WithMany().HasForeignKey(u => u.IDDaiHoi);
            modelBuilder.Entity<UyVien>().HasKey(u => new { u.ID, u.IDDaiHoi, u.KhuVuc })
                .HasRequired(u => u.DaiHoi).WithMany().HasForeignKey(u => u.IDDaiHoi);
            // A ballot has one row per candidate, so its ID repeats. Candidate, congress and area
            // complete the key.
            modelBuilder.Entity<PhieuBau>().HasKey(p => new { p.ID, p.IDUngCuVien, p.IDDaiHoi, p.KhuVuc });
            modelBuilder.Entity<ThongTinBaoCao>().HasKey(t => new { t.IDDaiHoi, t.KhuVuc });
            modelBuilder.Entity<ThongTinDaiHoi>().HasKey(t => new { t.IdDaiHoi, t.KhuVuc });
        }

        public virtual DbSet<KhuVuc> KhuVucs { get; set; }
        public virtual DbSet<DaiHoi> DaiHois { get; set; }
        public virtual DbSet<Account> Accounts { get; set; }
        public virtual DbSet<UngCuVien> UngCuViens { get; set; }
        public virtual DbSet<UyVien> UyViens { get; set; }
        public virtual DbSet<PhieuBau> PhieuBaus { get; set; }
        public virtual DbSet<ThongTinBaoCao> ThongTinBaoCaos { get; set; }
        public virtual DbSet<ThongTinDaiHoi> ThongTinDaiHois { get; set; }
    }
}
