using System;
using System.IO;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Time;
using Xunit;

namespace iDSecure.Tests
{
    /// <summary>Um banco SQLite novo, criado como o programa cria (DAL.CheckTables), para toda a execução.</summary>
    public class DbFixture
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "idsecure-tests-" + Guid.NewGuid().ToString("N"));
        static readonly object sync = new object();
        static bool ready;

        public DbFixture() { Ensure(); }

        public static void Ensure()
        {
            lock (sync)
            {
                if (ready) return;
                Directory.CreateDirectory(Dir);
                DAL.GenerateProviderConnection("sqlite", Path.Combine(Dir, "test.sqlite"), null, null, null, null, null, null, out string pv, out string cn);
                DAL.Configure(cn, pv);
                DAL.CheckTables();
                ModuleTime.CheckDB();
                ready = true;
            }
        }
    }

    [CollectionDefinition("db")]
    public class DbCollection : ICollectionFixture<DbFixture> { }
}
