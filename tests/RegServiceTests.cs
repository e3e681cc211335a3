/*
 * Runs the registration service in-process on a free local port and registers the test functions
 * through it. One test uses the proxy from RegAuthItemServiceProxy.GetService and the other a
 * RegServiceClient. The constructor opens a fresh host for each test and Dispose, which xUnit
 * calls after every test, closes it. The second test checks that the client merges the module
 * codes of functions sharing an entity before sending them.
 */
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using VALRELIO.Auth.Core.Cache;
using VALRELIO.Auth.Entity;
using VALRELIO.Auth.Service.AuthRegServiceReference;
using Xunit;

namespace VALRELIO.Auth.Service.Tests
{
    public class RegServiceTests : System.IDisposable
    {
        readonly string baseUrl;
        readonly ServiceHost host;

        public RegServiceTests()
        {
            TestData.Clear();
            AuthCache.SetDataSource("valrelio_org");
            // Binding to port 0 lets the system pick a free port. The listener is stopped so that
            // the host can take that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            baseUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            host = RegService.RegService.Start(baseUrl);
        }

        public void Dispose()
        {
            host.Close();
        }

        [Fact]
        public void ServiceRegistersTheItemsItIsSent()
        {
            IRegService service = RegAuthItemServiceProxy.GetService(baseUrl);
            service.RegAuthItem(RegistrationScriptTests.TwoItems());

            FunctionInfo grouped = AuthCache.getFunctionInfo("Sales.Area.Edit");
            Assert.Equal("Sales.Area.Edit name", grouped.DisplayName);
            Assert.Equal(6, grouped.Label.LabelId);
            Assert.Equal("Demo.Area data", grouped.DataItem.Name);
            Assert.Equal("Areas", grouped.FnGroup.Name);
            Assert.Equal("77", grouped.FnGroup.DataItem.Id);
            Assert.NotNull(AuthCache.getFunctionInfo("Sales.Order.View"));
            string script = service.GetRegAutItemScript(RegistrationScriptTests.TwoItems()).ToString();
            Assert.Contains("Sales.Order.View", script);
            Assert.Contains("Sales.Area.Edit", script);
            // GetService is expected to return the same proxy object again for the same base URL.
            Assert.Same(service, RegAuthItemServiceProxy.GetService(baseUrl));
        }

        [Fact]
        public void ClientMergesModuleCodesBeforeRegistering()
        {
            // Both functions use the entity Demo.Order in different modules. After the call, the
            // caller's own FunctionInfo objects carry the merged module codes, and both registered
            // functions share one data item id.
            FunctionInfo[] infos = { TestData.Function("Sales.Order.View", "Sales", "Demo.Order"), TestData.Function("Stock.Order.View", "Stock", "Demo.Order") };
            RegServiceClient client = new RegServiceClient(new BasicHttpBinding(), new EndpointAddress(baseUrl + "/Auth/Service/RegService.svc"));
            client.RegAuthItem(infos);
            client.Close();

            Assert.Equal(new[] { "Sales", "Stock" }, infos[0].DataItem.ModuleCodes);
            Assert.Equal(new[] { "Sales", "Stock" }, infos[1].DataItem.ModuleCodes);
            Assert.Equal(AuthCache.getFunctionInfo("Sales.Order.View").DataItem.Id, AuthCache.getFunctionInfo("Stock.Order.View").DataItem.Id);
        }
    }
}
