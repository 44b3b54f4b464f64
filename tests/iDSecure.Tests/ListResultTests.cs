/*
 * Runs DataTables-style list queries against WCF web endpoints hosted on a local port and checks
 * the JSON they return. The operator test hosts a one-method contract over
 * ListResult<Operators>.Search and seeds five operators. It then checks the echoed draw, the
 * filtered count, the page slice and a search with no match. The credit-type test hosts the
 * generic DAL web API and checks that selectedNames leaves names out.
 */
using System;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using BrileDex.iDSecure;
using BrileDex.iDSecure.Access;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using Newtonsoft.Json.Linq;
using Xunit;

namespace iDSecure.Tests
{
    /// <summary>
    /// List takes no parameters, so WCF binds none of the query string, and the paging and search
    /// in the test's requests reach Search without any of it being passed in.
    /// </summary>
    [ServiceContract]
    public interface IOperatorList
    {
        [OperationContract, WebGet(UriTemplate = "", ResponseFormat = WebMessageFormat.Json)]
        ListResult<Operators> List();
    }

    public class OperatorList : IOperatorList
    {
        public ListResult<Operators> List() => ListResult<Operators>.Search(1);
    }

    [Collection("db")]
    public class ListResultTests
    {
        [Fact]
        public void Search_PagesAndFiltersByName()
        {
            for (int i = 1; i <= 5; i++)
                DAL.Save(new Operators { name = "Lista" + i, user = "lista" + i, newPassword = "x", idType = 2 }, 0);
            int port = DbFixture.FreePort();
            var host = new MyPoint("/api/operator", typeof(IOperatorList), typeof(OperatorList));
            host.Start($"http://127.0.0.1:{port}", new WebHttpBinding(), null);
            try
            {
                using (var web = new WebClient())
                {
                    // Worked case: all five names match Lista and are sorted ascending by name.
                    // start=1 skips Lista1 and length=2 keeps Lista2 and Lista3. recordsFiltered
                    // still counts all five, and draw is echoed back as 3.
                    var page = JObject.Parse(web.DownloadString($"http://127.0.0.1:{port}/api/operator/?draw=3&start=1&length=2&search[value]=Lista&order[0][column]=0&order[0][dir]=asc&columns[0][data]=name"));
                    Assert.Equal(3, (int)page["draw"]);
                    Assert.Equal(5, (int)page["recordsFiltered"]);
                    Assert.Equal(new[] { "Lista2", "Lista3" }, page["data"].Select(d => (string)d["name"]).ToArray());
                    var none = JObject.Parse(web.DownloadString($"http://127.0.0.1:{port}/api/operator/?draw=1&start=0&length=10&search[value]=NaoExiste"));
                    Assert.Equal(0, (int)none["recordsFiltered"]);
                }
            }
            finally { host.End(); }
        }

        [Fact]
        public void CreditTypes_SelectedNamesAreLeftOut()
        {
            DAL.Save(new CreditTypes { name = "Almoço" }, 1);
            DAL.Save(new CreditTypes { name = "Jantar" }, 1);
            string url = DbFixture.Host(new MyPoint("/api/credittypes", typeof(IDALWebAPI<CreditTypes>), typeof(DALWebAPI<CreditTypes>)));
            using (var web = DbFixture.Client(null))
            {
                // nomes simples, sem aspas
                var names = JObject.Parse(web.DownloadString(url + "/api/credittypes/?draw=1&start=0&length=50&selectedNames=" + Uri.EscapeDataString("Almoço")))["data"].Select(d => (string)d["name"]).ToArray();
                // The name is URL-escaped because of its ç, and only the selected name is left out
                // while the other stays.
                Assert.Contains("Jantar", names);
                Assert.DoesNotContain("Almoço", names);
            }
        }
    }
}
