/*
 * Integration tests that drive a hosted workflow service through request paths built as strings
 * and check the results in three places: the reply text from GetMessage, the static HostHelper
 * registry of hosted workflows, and database rows read through Db.Scalar. The constructor resets
 * the database and deploys version 000001 of Order before every test, so each test starts with
 * that one version hosted. Deploy and Send build request paths, Hosted and Summary read state
 * back, and DomainProbe reads the registry from inside a hosted workflow's own AppDomain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml.Linq;
using WelreVia.Helper;
using Xunit;
using static WelreVia.Tests.HostFixture;

namespace WelreVia.Tests
{
    /// <summary>Reads HostHelper in the AppDomain of a hosted workflow.</summary>
    public class DomainProbe : MarshalByRefObject
    {
        /// <summary>
        /// Runs in whatever AppDomain created it, so it reads that domain's copy of the static
        /// HostHelper.BELMEVELInstances rather than the caller's. It returns the keys under the
        /// given instance name, in dictionary order.
        /// </summary>
        public string[] Companies(string Instance)
        {
            return HostHelper.BELMEVELInstances[Instance].Keys.ToArray();
        }
    }

    /// <summary>Deploying, starting, listing, messaging, stopping, removing and resuming the sample workflow Order of the ERP stand-in.</summary>
    [Collection("Host")]
    public class WorkflowTests
    {
        /// <summary>
        /// Deployed folder of Order for company EDU; each version gets its own subfolder, such as
        /// 000001.
        /// </summary>
        private const string Deployed = "/tmp/WelreVia/Deploy/Company_EDU/Order/";

        /// <summary>
        /// xUnit makes a new instance for every test, so this reset and deploy run before each one.
        /// Tests in the same "Host" collection run one at a time, which matters because they all
        /// share the static HostHelper state.
        /// </summary>
        public WorkflowTests()
        {
            Db.Reset();
            Assert.Equal("WorkflowName 'Order' has successfully been created and started.", GetMessage(Deploy("000001")));
        }

        private static string Deploy(string Version)
        {
            // Only the version number varies; the other query values are fixed for every deploy
            // these tests make.
            return "DEMO/EDU/CreateNewWorkflow?WorkflowName=Order&Version=" + Version + "&WorkflowType=C";
        }

        private static string Send(string Operation, string Variables)
        {
            // The Variables XML is wrapped and then escaped with Uri.EscapeDataString, so its '<',
            // '>' and '&' reach the service as part of the Parameters value and do not split the
            // query string.
            return "DEMO/EDU/Order/" + Operation + "?WaitReply=true&Parameters=" + Uri.EscapeDataString("<Variables>" + Variables + "</Variables>");
        }

        /// <summary>Puts a copy of version 000001 into the ERP as version 000002.</summary>
        private static void AddVersion2ToErp()
        {
            // Path is relative to the test output folder, not the current directory.
            string Erp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErpData/DEMO/Customized/Company_EDU/Workflows/Order/");
            Directory.CreateDirectory(Erp + "000002");
            // Directory.GetFiles is not recursive, so only files directly in 000001 are copied.
            // Every "000001" inside their text becomes "000002", which makes the copy name its own
            // version.
            foreach (string File in Directory.GetFiles(Erp + "000001"))
            {
                System.IO.File.WriteAllText(Path.Combine(Erp + "000002", Path.GetFileName(File)), System.IO.File.ReadAllText(File).Replace("000001", "000002"));
            }
        }

        private static string[] Hosted
        {
            // Keys are sorted so that array assertions such as { "Order-000001", "Order-000002" }
            // do not depend on dictionary order.
            get { return HostHelper.BELMEVELInstances["DEMO"]["EDU"].HostedWorkflows.Keys.OrderBy(k => k).ToArray(); }
        }

        private static string Summary(string Sql)
        {
            // The single argument is sent as @p0, the UTF-8 bytes of "Order". The stored value is
            // decrypted before it is compared.
            return new BELMEVELEncryption().DecryptString((string)Db.Scalar(Sql, Encoding.UTF8.GetBytes("Order")));
        }

        [Fact]
        public void CreateNewWorkflowDeploysStartsAndRecordsTheVersion()
        {
            Assert.True(File.Exists(Deployed + "000001/Order.xaml"));
            Assert.True(File.Exists(Deployed + "000001/OrderRules.xml"));
            Assert.Equal(new[] { "Order-000001" }, Hosted);
            // Status 100 is the value expected straight after a deploy; the stop tests below
            // expect 101.
            Assert.Equal(100, Db.Scalar("SELECT Status FROM WorkflowMaster WHERE WorkflowName = 'Order'"));
            Assert.Equal("IOrder", Db.Scalar("SELECT DefaultContract FROM WorkflowMaster WHERE WorkflowName = 'Order'"));
            Assert.Equal("Order/0/0/0", Summary("SELECT PersistData FROM WorkflowPersistanceSummary WHERE PersistIndex = @p0"));
            // A first deploy leaves PersistIncrement at 0, and the redeploy test expects 1.
            Assert.Equal(0, Db.Scalar("SELECT PersistIncrement FROM WorkflowPersistanceSummary WHERE PersistIndex = @p0", Encoding.UTF8.GetBytes("Order")));
        }

        [Fact]
        public void RedeployingADeployedVersionReplacesIt()
        {
            Assert.Equal("WorkflowName 'Order' has successfully been created and started.", GetMessage(Deploy("000001")));
            Assert.Equal(new[] { "Order-000001" }, Hosted);
            // The literal is long because both sides are compared as boxed objects, so a 32-bit 0
            // would not equal the 64-bit count the query returns.
            Assert.Equal(0L, Db.Scalar("SELECT COUNT(*) FROM OldWorkflowVersions"));
            Assert.Equal(1, Db.Scalar("SELECT PersistIncrement FROM WorkflowPersistanceSummary WHERE PersistIndex = @p0", Encoding.UTF8.GetBytes("Order")));
            Assert.Equal(new[] { "Submit", "Approve" }, List("DEMO/EDU/Order/GetWorkflowOperations"));
        }

        [Fact]
        public void StartAllWorkflowsStartsTheCurrentAndTheOldVersion()
        {
            // Version 000002 must exist in the ERP folder before it can be deployed. Deploying it
            // moves 000001 into OldWorkflowVersions, which StartAllWorkflows then starts alongside
            // the current version.
            AddVersion2ToErp();
            GetMessage(Deploy("000002"));
            Assert.Equal("000001", Db.Scalar("SELECT Version FROM OldWorkflowVersions WHERE WorkflowName = 'Order'"));
            Assert.Equal("Workflows stopped successfully", GetMessage("DEMO/StopAllWorkflows"));
            Assert.Empty(Hosted);
            Assert.Equal("All workflows have successfully been started.", GetMessage("DEMO/StartAllWorkflows"));
            Assert.Equal(new[] { "Order-000001", "Order-000002" }, Hosted);
        }

        [Fact]
        public void SafeModeSkipsAVersionThatMayHaveFailed()
        {
            GetMessage("DEMO/StopAllWorkflows");
            // With every row at 102 before the start, nothing is hosted afterwards and the row
            // reads 103.
            Db.Scalar("UPDATE WorkflowMaster SET Status = 102");
            GetMessage("DEMO/StartAllWorkflows");
            Assert.Empty(Hosted);
            Assert.Equal(103, Db.Scalar("SELECT Status FROM WorkflowMaster"));
        }

        [Fact]
        public void AVersionThatFailsToOpenIsNotLeftHosted()
        {
            GetMessage("DEMO/StopAllWorkflows");
            // A valid XAML activity that contains only an empty Sequence replaces the deployed
            // definition. Start then leaves nothing hosted and the status at 102, the value the
            // safe-mode test begins from.
            File.WriteAllText(Deployed + "000001/Order.xaml", "<Activity xmlns=\"http://schemas.microsoft.com/netfx/2009/xaml/activities\"><Sequence /></Activity>");
            GetMessage("DEMO/StartAllWorkflows");
            Assert.Empty(Hosted);
            Assert.Equal(102, Db.Scalar("SELECT Status FROM WorkflowMaster"));
        }

        [Fact]
        public void LoadAllCompanyDetailsRefreshesEachHostedWorkflowWithItsOwnCompany()
        {
            GetMessage("DEMO/LoadAllCompanyDetails?CompanyCode=");
            // CreateInstanceAndUnwrap builds the probe inside the workflow's domain and returns a
            // proxy, so Companies reports that domain's company list, here just EDU.
            DomainProbe Probe = (DomainProbe)HostHelper.BELMEVELInstances["DEMO"]["EDU"].HostedWorkflows["Order-000001"].ObjectDomain
                .CreateInstanceAndUnwrap(typeof(DomainProbe).Assembly.FullName, typeof(DomainProbe).FullName);
            Assert.Equal(new[] { "EDU" }, Probe.Companies("DEMO"));
        }

        [Fact]
        public void GetWorkflowsOperationsListsWorkflowsWithOperationsAndTransactions()
        {
            // One Submit is sent first so that the Transactions attribute reads 1.
            GetMessage(Send("Submit", "<BELMEVELOperator>ADMIN</BELMEVELOperator>"));
            XElement Workflow = XElement.Parse(GetMessage("DEMO/EDU/GetWorkflowsOperations")).Element("Workflow");
            Assert.Equal("Sales order approval", Workflow.Attribute("Description").Value);
            Assert.Equal("1", Workflow.Attribute("Transactions").Value);
            Assert.Equal(new[] { "Submit", "Approve" }, Workflow.Elements("Operation").Select(o => o.Value));
            // The description holds '&' and '<'. Reading it back intact through XElement.Parse
            // shows the reply escapes attribute text.
            Db.Scalar("UPDATE WorkflowMaster SET Description = 'Sales & <approval>'");
            Assert.Equal("Sales & <approval>", XElement.Parse(GetMessage("DEMO/EDU/GetWorkflowsOperations")).Element("Workflow").Attribute("Description").Value);
        }

        [Fact]
        public void OperationsAndParametersComeFromTheReceives()
        {
            Assert.Equal(new[] { "Submit", "Approve" }, List("DEMO/EDU/Order/GetWorkflowOperations"));
            Assert.Equal(new[] { "KeyId", "Approver" }, List("DEMO/EDU/Order/Approve/GetParameters"));
            // Calls that pass true as the second argument are the ones whose reply is a refusal or
            // error message.
            Assert.Equal("The Operation 'Missing' does not exist in the workflow 'Order'.", GetMessage("DEMO/EDU/Order/Missing/GetParameters", true));
            Assert.StartsWith("The workflow 'Other' for company 'EDU' does not exist", GetMessage("DEMO/EDU/Other/GetWorkflowOperations", true));
        }

        [Fact]
        public void SendMessageReachesTheWorkflowAndCountsTheReceive()
        {
            string Variables = "<BELMEVELOperator>ADMIN</BELMEVELOperator><OrderNo>7</OrderNo>";
            Assert.Equal("<Variables>" + Variables + "</Variables>", GetMessage(Send("Submit", Variables)));
            Assert.Equal("Order/0/0/1", Summary("SELECT PersistSummary FROM WorkflowInstancesSummary WHERE PersistIndex = @p0"));
            // With WaitReply=false the same Submit returns this text instead of the echoed
            // Variables.
            Assert.Equal("No Output result found in send workflow", GetMessage(Send("Submit", Variables).Replace("WaitReply=true", "WaitReply=false")));
            Assert.Equal("The operation 'Ship' is not received by this endpoint.", GetMessage(Send("Ship", Variables), true));
            // Markup and references stay as they are; a bare '&' is escaped.
            string Input = "<?xml version=\"1.0\"?><Variables><BELMEVELOperator>ADMIN</BELMEVELOperator><Note a=\"1\">Tom &amp; Jerry & co</Note></Variables>";
            Assert.Equal(Input.Replace("& co", "&amp; co"), GetMessage("DEMO/EDU/Order/Submit?WaitReply=true&Parameters=" + Uri.EscapeDataString(Input)));
        }

        [Fact]
        public void SendMessageRefusesAnOperatorTheSecurityListDoesNotAllowUnlessOverridden()
        {
            // The operator CLERK is refused for Submit. The next call repeats it with an
            // ADMINOVERRIDE element and expects no refusal.
            Assert.Equal("Unauthorized access to operation 'Submit' in workflow 'Order' by operator 'CLERK'.", GetMessage(Send("Submit", "<BELMEVELOperator>CLERK</BELMEVELOperator>"), true));
            GetMessage(Send("Submit", "<BELMEVELOperator>CLERK</BELMEVELOperator><ADMINOVERRIDE>YOUR_ADMIN_OVERRIDE_KEY</ADMINOVERRIDE>"));
        }

        [Fact]
        public void SendMessageIsAllowedThroughTheLinkageFileOfTheInstanceVersion()
        {
            Guid Header = Guid.NewGuid();
            // Adds tracking data for KeyId K1 so that Approve has an instance to act on.
            Db.AddInstance("K1", 1, DateTime.Now, "Submit:202");
            // Writes SLApprove.sll into the deployed 000001 folder: a BinaryFormatter-serialized
            // dictionary from KeyId K1 to the Guid Header.
            using (FileStream Linkage = File.Create(Deployed + "000001/SLApprove.sll"))
            {
                new BinaryFormatter().Serialize(Linkage, new Dictionary<string, Guid> { { "K1", Header } });
            }
            string Variables = "<BELMEVELOperator>CLERK</BELMEVELOperator><KeyId>K1</KeyId><SYSPROESL>{0}</SYSPROESL>";
            // A SYSPROESL value equal to the stored Guid lets CLERK call Approve. The call after
            // it sends a fresh Guid, which does not match, and is expected to be refused.
            GetMessage(Send("Approve", string.Format(Variables, Header)));
            GetMessage(Send("Approve", string.Format(Variables, Guid.NewGuid())), true);
        }

        [Fact]
        public void StopWorkflowStopsOneVersion()
        {
            // Stopping one version also deletes its deployed folder and sets the status to 101. A
            // second stop of the same version then gets the "does not exist" reply.
            Assert.Equal("Workflow 'Order' Version '000001' was stopped successfully", GetMessage("DEMO/EDU/Order/000001/StopWorkflow"));
            Assert.Empty(Hosted);
            Assert.False(Directory.Exists(Deployed + "000001"));
            Assert.Equal(101, Db.Scalar("SELECT Status FROM WorkflowMaster"));
            Assert.Equal("A started instance of workflow 'Order', '000001' does not exist and therefore could not be stopped", GetMessage("DEMO/EDU/Order/000001/StopWorkflow", true));
        }

        [Fact]
        public void StopAllWorkflowsStopsEveryVersion()
        {
            // Stopping everything also sets the status to 101, the same value a single-version
            // stop gives.
            Assert.Equal("Workflows stopped successfully", GetMessage("DEMO/StopAllWorkflows"));
            Assert.Empty(Hosted);
            Assert.Equal(101, Db.Scalar("SELECT Status FROM WorkflowMaster"));
        }

        [Fact]
        public void RemoveAllWorkflowsClearsTheCompany()
        {
            AddVersion2ToErp();
            GetMessage(Deploy("000002"));
            // The domains are captured before removal, because afterwards the hosted map is empty.
            // Any access to FriendlyName on an unloaded AppDomain throws
            // AppDomainUnloadedException, which the assertion below relies on.
            AppDomain[] Domains = HostHelper.BELMEVELInstances["DEMO"]["EDU"].HostedWorkflows.Values.Select(h => h.ObjectDomain).ToArray();
            Assert.Equal("All workflows for company 'EDU' has successfully been removed.", GetMessage("DEMO/EDU/RemoveAllWorkflows"));
            Assert.Empty(Hosted);
            Assert.Empty(List("DEMO/EDU/GetAllWorkflows"));
            Assert.All(Domains, d => Assert.Throws<AppDomainUnloadedException>(() => d.FriendlyName));
            // The old version's address is free again.
            GetMessage(Deploy("000001"));
        }

        [Fact]
        public void ResumeAndTerminateActOnTheInstance()
        {
            // K1 is added with status 3. RESUME sets TrackingHeader.Status to 1, and TERMINATE
            // leads to a row with status 4 that records the operator.
            Db.AddInstance("K1", 3, DateTime.Now, "Submit:204");
            Assert.Equal("Workflow 'Order' instance with KeyId 'K1' was resumed.", GetMessage("DEMO/EDU/Order/K1/CallAction/RESUME?Operator=ADMIN"));
            Assert.Equal(1, Db.Scalar("SELECT Status FROM TrackingHeader WHERE KeyId = 'K1'"));
            // TERMINATE passes KeyId in the query, while RESUME above passes it in the path; both
            // forms are accepted.
            Assert.Equal("Workflow 'Order' instance with KeyId 'K1' was terminated.", GetMessage("DEMO/EDU/Order/CallAction/TERMINATE?KeyId=K1&Operator=ADMIN"));
            Assert.Equal("ADMIN", Db.Scalar("SELECT Operator FROM TrackingHeader WHERE KeyId = 'K1' AND Status = 4"));
            Assert.Equal("The action 'PAUSE' is not supported.", GetMessage("DEMO/EDU/Order/K1/CallAction/PAUSE?Operator=ADMIN", true));
            // K9 has no tracking row, so the action is refused.
            Assert.Contains("was not found", GetMessage("DEMO/EDU/Order/K9/CallAction/RESUME?Operator=ADMIN", true));
        }
    }
}
