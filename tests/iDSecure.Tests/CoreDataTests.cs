/*
 * Checks the core data layer on the shared database: the created schema and default administrator,
 * insert, update and delete with their change logs, refusal of duplicate operators and of visitors
 * over a company's limit, password hashing, the login service, and typed reads of stored settings.
 * Rows saved here stay in the database for other test classes of the same collection.
 */
using System;
using System.Linq;
using System.Net;
using BrileDex.iDSecure;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using Newtonsoft.Json.Linq;
using Xunit;

namespace iDSecure.Tests
{
    /// <summary>
    /// Rows persist across tests, so each test uses its own operator user names; a reused one would
    /// be refused as a duplicate.
    /// </summary>
    [Collection("db")]
    public class CoreDataTests
    {
        [Fact]
        public void CheckTables_CreatesCoreSchemaAndDefaultAdministrator()
        {
            // Table names come from the sqlite_master catalogue, so the check is independent of
            // the data layer's own listing.
            var tables = DAL.Select("SELECT name FROM sqlite_master WHERE type='table'").Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]).ToList();
            foreach (var t in new[] { "ControlVersion", "ConfigNamesValues", "ChangeLogs", "Operators", "Users", "Cards", "Groups", "Logs", "UserGroups" })
                Assert.Contains(t, tables);
            // Row 0 of ControlVersion records the schema version that CheckTables left.
            Assert.Equal(DAL.VersaoAtual, DAL.Load<ControlVersion>(0).Versao);
            var admin = DAL.LoadBy<Operators>("user", "admin");
            Assert.True(admin.IsValidPassword("admin"));
        }

        [Fact]
        public void SaveLoadDelete_WritesChangeLog()
        {
            // Save returns the new id, which must be positive for a real insert.
            long id = DAL.Save(new Operators { name = "Joana", user = "joana", newPassword = "segredo", idType = 2 }, 1);
            Assert.True(id > 0);
            var op = DAL.Load<Operators>(id);
            Assert.Equal("joana", op.user);
            op.name = "Joana Silva";
            DAL.Save(op, 1);
            Assert.Equal("Joana Silva", DAL.Load<Operators>(id).name);
            Assert.True(DAL.Delete<Operators>(id, 1));
            // After Delete, Load returns null rather than a marked row.
            Assert.Null(DAL.Load<Operators>(id));
            // Matching on the table and on the user text in either the new or the old value
            // catches the insert, the update and the delete, which writes only the old value.
            var logs = DAL.List<ChangeLogs>("Tabela=@value1 AND (newValue LIKE @value2 OR oldValue LIKE @value2)", null, 0, 0, "Operators", "%joana%");
            // Only the actual values are sorted, so this also requires Insert, Update and Delete
            // to be numerically ascending in that order.
            Assert.Equal(new long[] { (long)ChangeLogType.Insert, (long)ChangeLogType.Update, (long)ChangeLogType.Delete }, logs.Select(l => l.Tipo).OrderBy(t => t).ToArray());
        }

        [Fact]
        public void Operators_DuplicateUserIsRefused()
        {
            DAL.Save(new Operators { name = "Op", user = "dup", newPassword = "x", idType = 2 }, 0);
            // ThrowsAny accepts any exception type, since only the refusal is checked here.
            Assert.ThrowsAny<Exception>(() => DAL.Save(new Operators { name = "Op2", user = "dup", newPassword = "y", idType = 2 }, 0));
        }

        [Fact]
        public void Users_VisitorsOfCompany_LimitedToMaxVisitors()
        {
            // A company group (idType 2) that controls visitors and allows one.
            long company = DAL.Save(new Groups { name = "Empresa Limitada", idType = 2, controlVisitors = true, maxVisitors = 1 }, 1);
            // A date one day ahead keeps the first visitor valid, so it counts against the limit.
            string until = DateTime.Now.AddDays(1).ToString("G", new System.Globalization.CultureInfo(Config.Language));
            DAL.Save(new Users { name = "Visitante Um", idType = 1, groups = new long[0], selectedIdVisitedCompany = company, shelfLife = until }, 1);
            // The second visitor for the same company goes over maxVisitors 1 and is refused with
            // a DALException carrying the translated message.
            var refused = Assert.Throws<DALException>(() => DAL.Save(new Users { name = "Visitante Dois", idType = 1, groups = new long[0], selectedIdVisitedCompany = company, shelfLife = until }, 1));
            Assert.Equal(BrileDex.Core.Resources.Localization.Translate("MaxVisitorsReached"), refused.Message);
        }

        [Fact]
        public void Operators_PasswordCheck()
        {
            DAL.Save(new Operators { name = "Carlos", user = "carlos", newPassword = "1234", idType = 2 }, 0);
            var op = DAL.LoadBy<Operators>("user", "carlos");
            Assert.True(op.IsValidPassword("1234"));
            Assert.False(op.IsValidPassword("12345"));
            // The stored hash differs from the plain password.
            Assert.NotEqual("1234", op.hash);
        }

        [Fact]
        public void Login_AdministratorWithoutHash_OnlyWithAdmin()
        {
            // administrador sem senha gravada: senha errada é recusada; "admin" entra e grava a senha
            long id = DAL.Save(new Operators { name = "Adm Sem Senha", user = "admsemsenha", idType = 1 }, 0);
            // Only the login service is hosted, on a free port.
            string url = DbFixture.Host(new MyPoint("/api/login", typeof(IServerJWT), typeof(ServerJWT))) + "/api/login/";
            Func<string, string> login = password => { using (var web = DbFixture.Client()) return web.UploadString(url, "{\"username\":\"admsemsenha\",\"password\":\"" + password + "\"}"); };
            try
            {
                // A wrong password arrives as a WebException whose response carries status 400.
                var ex = Assert.Throws<WebException>(() => login("errada"));
                Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)ex.Response).StatusCode);
                // The "admin" password is accepted and the response holds a non-empty accessToken.
                Assert.False(string.IsNullOrEmpty((string)JObject.Parse(login("admin"))["accessToken"]));
                // After that login the password "admin" validates against the operator row.
                Assert.True(DAL.Load<Operators>(id).IsValidPassword("admin"));
            }
            finally { DAL.Delete<Operators>(id, 0); }
        }

        [Fact]
        public void ConfigNamesValues_SetAndGet()
        {
            // Set takes a string or an int, and Get converts the stored value to the requested
            // type.
            ConfigNamesValues.Set(NameValues.ServerMode, "2", 0);
            Assert.Equal("2", ConfigNamesValues.Get<string>(NameValues.ServerMode));
            Assert.Equal(2, ConfigNamesValues.Get<int>(NameValues.ServerMode));
            ConfigNamesValues.Set(NameValues.ServerMode, 1, 0);
            Assert.Equal(1L, ConfigNamesValues.Get<long>(NameValues.ServerMode));
        }
    }
}
