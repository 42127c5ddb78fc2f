using System;
using System.IO;
using System.Linq;
using System.Net;
using Mono.Data.Sqlite;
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
            string Message = Doc.Root.Element(Ns + "Message").Value;
            Assert.True(IsError.ToString().ToLower() == Doc.Root.Element(Ns + "IsError").Value, Route + ": " + Message);
            return Message;
        }

        /// <summary>The ListOutput of a BELMEVELListOutput answer.</summary>
        public static string[] List(string Route)
        {
            return XDocument.Parse(GetText(Route)).Root.Element(Ns + "ListOutput").Elements().Select(e => e.Value).ToArray();
        }

        public void Dispose()
        {
            Host.Close();
        }
    }

    /// <summary>
    /// The company database of EDU, as the SQL Server stand-in keeps it, where tests put the rows
    /// that a workflow engine would write.
    /// </summary>
    public static class Db
    {
        public static readonly string FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlData", "WorkflowEDU.db");

        /// <summary>Starts the company afresh: no workflows, no catalog, no deployed files.</summary>
        public static void Reset()
        {
            HostFixture.GetMessage("DEMO/LoadAllCompanyDetails?CompanyCode=EDU");
            HostFixture.GetMessage("DEMO/StopAllWorkflows");
            HostFixture.GetMessage("DEMO/EDU/RemoveAllWorkflows");
            File.Delete(FileName);
            if (Directory.Exists("/tmp/WelreVia/Deploy/Company_EDU"))
                Directory.Delete("/tmp/WelreVia/Deploy/Company_EDU", true);
            HostFixture.GetMessage("DEMO/LoadAllCompanyDetails?CompanyCode=EDU");
            HostFixture.GetText("DEMO/EDU/GetAllWorkflows");
        }

        public static object Scalar(string Sql, params object[] Values)
        {
            using (SqliteConnection Connection = new SqliteConnection("Data Source=" + FileName))
            using (SqliteCommand Command = new SqliteCommand(Sql, Connection))
            {
                Connection.Open();
                for (int i = 0; i < Values.Length; i++)
                {
                    Command.Parameters.Add(new SqliteParameter("@p" + i, Values[i]));
                }
                return Command.ExecuteScalar();
            }
        }

        /// <summary>An instance of Order as the workflow engine tracks it: header, activities and variables.</summary>
        public static void AddInstance(string KeyId, int Status, DateTime Start, params string[] ActivitiesAndVariables)
        {
            Scalar("INSERT INTO TrackingHeader VALUES (@p0, 'Order', @p1, '000001', @p2, @p3, @p4, NULL)", Guid.NewGuid(), KeyId, Status, Start, Start.AddHours(1));
            int Activity = 0;
            foreach (string Item in ActivitiesAndVariables)
            {
                string[] Parts = Item.Split('=');
                if (Parts.Length == 1)
                    Scalar("INSERT INTO TrackingDetail VALUES ('Order', @p0, @p1, @p1, @p2, 'System.Activities.Statements.Sequence', 'ADMIN', @p3, @p4, NULL)",
                        KeyId, ++Activity, Parts[0].Split(':')[0], int.Parse(Parts[0].Split(':')[1]), Start.AddMinutes(Activity));
                else
                    Scalar("INSERT INTO TrackingDetailVariables VALUES ('Order', @p0, @p1, @p2, @p3)", KeyId, Activity, Parts[0], Parts[1]);
            }
        }
    }

    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
