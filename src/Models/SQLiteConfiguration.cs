/*
 * Entity Framework configuration that runs the model on SQLite. It registers the ADO.NET and EF6
 * provider factories under their invariant names, registers the SQLite provider services, and
 * installs a resolver that maps a live connection back to its factory. EF6 picks up a
 * DbConfiguration subclass from the context's assembly, so nothing needs to call it.
 */
namespace brivotix.Models
{
    using System.Data.Common;
    using System.Data.Entity;
    using System.Data.Entity.Core.Common;
    using System.Data.Entity.Core.EntityClient;
    using System.Data.Entity.Infrastructure;
    using System.Data.SQLite;
    using System.Data.SQLite.EF6;

    // Cơ sở dữ liệu là tệp SQLite (App_Data/brivotix.db) thay cho SQL Server.
    public class SQLiteConfiguration : DbConfiguration
    {
        public SQLiteConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
            SetProviderFactoryResolver(new ProviderFactoryResolver());
        }

        // Trên Mono, SQLiteConnection không tự báo provider factory của nó.
        private class ProviderFactoryResolver : IDbProviderFactoryResolver
        {
            public DbProviderFactory ResolveProviderFactory(DbConnection connection)
            {
                if (connection is SQLiteConnection)
                {
                    return SQLiteFactory.Instance;
                }
                // Any other connection falls back to the entity client factory.
                return EntityProviderFactory.Instance;
            }
        }
    }
}
