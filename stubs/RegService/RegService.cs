// Stand-in for the platform's registration server: a WCF service implementing IRegService at
// <base URL>/Auth/Service/RegService.svc. It registers the auth items by running the library's
// registration script on the database (connection string valrelio_org of App.config).
using System;
using System.ServiceModel;
using System.Text;
using System.Threading;
using VALRELIO.Auth.Entity;
using VALRELIO.Auth.Service;
using VALRELIO.Auth.Service.AuthRegServiceReference;
using VALRELIO.Runtime.DataService;

namespace VALRELIO.Auth.RegService
{
    public class RegService : IRegService
    {
        public void RegAuthItem(FunctionInfo[] infos)
        {
            GSqlDataAccess dataAccess = GSqlDataAccessFactory.GetDataAccess("valrelio_org");
            dataAccess.OpenDatabase();
            try
            {
                dataAccess.SelectReader(GetRegAutItemScript(infos).ToString()).Close();
            }
            finally
            {
                dataAccess.CloseDatabase();
            }
        }

        public StringBuilder GetRegAutItemScript(FunctionInfo[] infos)
        {
            return RegAuthItemServiceProxy.GetRegFunctionScript(infos);
        }

        public static ServiceHost Start(string baseUrl)
        {
            ServiceHost host = new ServiceHost(typeof(RegService));
            host.AddServiceEndpoint(typeof(IRegService), new BasicHttpBinding(), baseUrl + "/Auth/Service/RegService.svc");
            host.Open();
            return host;
        }

        static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: mono VALRELIO.Auth.RegService.exe <base url, e.g. http://127.0.0.1:8733>");
                return;
            }
            Start(args[0]);
            Console.WriteLine("Registration service at " + args[0] + "/Auth/Service/RegService.svc");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
