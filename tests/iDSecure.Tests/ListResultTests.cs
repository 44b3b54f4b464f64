using System;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using BrileDex.iDSecure;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using Newtonsoft.Json.Linq;
using Xunit;

namespace iDSecure.Tests
{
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
    }
}
