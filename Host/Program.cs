using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;

namespace WelreViaHost
{
    /// <summary>
    /// Starts the workflow host: one ServiceHost for the service with the SOAP and REST endpoints
    /// of App.config, open until the process is stopped (Ctrl+C closes it).
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            ServiceHost Host = new ServiceHost(typeof(WelreVia.SYSPROWorkflowService));
            Host.Open();
            foreach (ServiceEndpoint Endpoint in Host.Description.Endpoints)
            {
                Console.WriteLine("Listening on {0} ({1})", Endpoint.Address.Uri, Endpoint.Contract.Name);
            }
            ManualResetEvent Stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; Stopped.Set(); };
            Stopped.WaitOne();
            Host.Close();
        }
    }
}
