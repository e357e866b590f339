using NHibernate;
using NHibernate.Cfg;
using NHibernate.Tool.hbm2ddl;

namespace Images
{
    /// <summary>
    /// 
    /// Create Session and SessionFactory for NHibernate
    /// 
    /// </summary>
    public class NHibernateHelper
    {
        /// <summary>
        /// Built lazily on first use and then reused for every session; the check-then-assign is
        /// locked, so two threads arriving together share one factory.
        /// </summary>
        private static ISessionFactory m_SessionFactory;
        private static readonly object m_SessionFactoryLock = new object();

        private static ISessionFactory SessionFactory
        {
            get
            {
                lock (m_SessionFactoryLock)
                {
                    if (m_SessionFactory == null)
                    {
                        Configuration cfg = new Configuration();
                        cfg.Configure("hibernate.cfg.xml");
                        cfg.AddAssembly(typeof(Picture).Assembly);

                        m_SessionFactory = cfg.BuildSessionFactory();
                    }
                    return m_SessionFactory;
                }
            }
        }

        public static ISession OpenSession()
        {
            return SessionFactory.OpenSession();
        }

        public static IStatelessSession OpenStatelessSession()
        {
            return SessionFactory.OpenStatelessSession();
        }

        /// <summary>
        /// Creates the missing tables from the mappings without printing the script, keeping the
        /// stored pictures; with recreate true it drops existing tables first, losing them all.
        /// </summary>
        public static void LoadNHibernateCfg(bool recreate = false)
        {
            Configuration cfg = new Configuration();
            // Uses the default configuration file, while the session factory above loads
            // "hibernate.cfg.xml" explicitly.
            cfg.Configure();
            cfg.AddAssembly(typeof(Picture).Assembly);
            if (recreate)
            {
                SchemaExport exp = new SchemaExport(cfg);
                exp.Execute(false, true, false);
            }
            else
            {
                new SchemaUpdate(cfg).Execute(false, true);
            }
        }
    }
}
