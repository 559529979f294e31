/*
 * Chooses the data-access implementation from a source profile: SQL client platforms get the SQL
 * source provider and object factory, and every other profile gets the DataLink ones. The Default
 * instance is created on first use and then reused.
 */
namespace CYRIVO.DataGate.Client {
    using ADO;
    using CYRIVO.DataGate.Providers;
    using DataLink;

    internal abstract class SourceFactory {
        private static SourceFactory s_default;

        public static SourceFactory Default {
            get {return s_default ?? (s_default = CreateSourceFactory());}
        }

        private static SourceFactory CreateSourceFactory() {
            return new SourceFactoryCore();
        }

        public abstract ISourceProvider CreateSource(SourceProfile sp);
        public abstract IAdgFactory GetAdgFactory(SourceProfile sp);

    }

    internal class SourceFactoryCore : SourceFactory {
        public SourceFactoryCore() {
            this.SqlSourceProviderFactory = new SqlSourceProviderFactory();
            this.SqlAdgFactory = new SqlAdgFactory();
        }

        SqlSourceProviderFactory SqlSourceProviderFactory { get; }
        SqlAdgFactory            SqlAdgFactory            { get; }


        public override ISourceProvider CreateSource(SourceProfile sp) {
            // CreateSource builds a new provider on each call, while GetAdgFactory returns
            // factories that are shared across calls.
            return  sp.IsSqlClientPlatform            ? this.SqlSourceProviderFactory.Create()
                    : new DataLinkSource();
        }
        public override IAdgFactory GetAdgFactory(SourceProfile sp) {
            return  sp.IsSqlClientPlatform            ? (IAdgFactory) this.SqlAdgFactory
                    : DataLinkAdgFactory.Default;
        }
    }
}
