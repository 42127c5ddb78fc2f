using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;

namespace WelreViaHost
{
    /// <summary>
    /// Starts the workflow host: one ServiceHost for the service with the SOAP and REST endpoints
    /// of App.config, open until the process is stopped. Ctrl+C stops the workflows of every loaded
    /// instance, so the next start's StartAllWorkflows hosts them again, and closes it.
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
            WelreVia.SYSPROWorkflowService Service = new WelreVia.SYSPROWorkflowService();
            foreach (string Instance in WelreVia.Helper.HostHelper.BELMEVELInstances.Keys.ToList())
            {
                Console.WriteLine("{0}: {1}", Instance, Service.StopAllWorkflows(Instance).Message);
            }
            Host.Close();
        }
    }
}
