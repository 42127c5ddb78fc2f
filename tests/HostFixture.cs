using System;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Xml.Linq;
using WelreVia;
using Xunit;

namespace WelreVia.Tests
{
    /// <summary>
    /// Opens the service with the endpoints of the test App.config, as the start program does, and
    /// calls its REST routes.
    /// </summary>
    public class HostFixture : IDisposable
    {
        private readonly ServiceHost Host;

        public HostFixture()
        {
            Host = new ServiceHost(typeof(SYSPROWorkflowService));
            Host.Open();
        }

        public static readonly XNamespace Ns = "http://BELMEVELWorkflowServices";

        public static string RestBase
        {
            get { return ((ISYSPROWorkflowService)new SYSPROWorkflowService()).GetRestBaseAddress().Message; }
        }

        public static byte[] GetBytes(string Route)
        {
            using (WebClient Client = new WebClient())
            {
                return Client.DownloadData(RestBase + Route);
            }
        }

        public static string GetText(string Route)
        {
            return Encoding.UTF8.GetString(GetBytes(Route));
        }

        /// <summary>The Message of a BELMEVELOutput answer; IsError must be as expected.</summary>
        public static string GetMessage(string Route, bool IsError = false)
        {
            XDocument Doc = XDocument.Parse(GetText(Route));
            Assert.Equal(IsError.ToString().ToLower(), Doc.Root.Element(Ns + "IsError").Value);
            return Doc.Root.Element(Ns + "Message").Value;
        }

        public void Dispose()
        {
            Host.Close();
        }
    }

    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
