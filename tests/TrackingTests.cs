/*
 * The constructor runs before every test. It empties EDU's database, deploys workflow Order as
 * version 000001 with status 100, and adds two tracked instances. K1 has status 1 and ends in
 * Approve with status 201. K2 has status 2 and ends in Ship with status 204. The tests read these
 * rows back through REST routes: listing, force stop, current state, instances, variables,
 * tracking XML and the query filter. The last test calls ProcessFilter directly.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using WelreVia.Helper;
using Xunit;
using static WelreVia.Tests.HostFixture;

namespace WelreVia.Tests
{
    /// <summary>Listings, force-stop, states, instances, variables and tracking XML on tracking rows that the test puts into the company database.</summary>
    [Collection("Host")]
    public class TrackingTests
    {
        public TrackingTests()
        {
            Db.Reset();
            Db.Scalar("INSERT INTO WorkflowMaster (WorkflowName, Status, Version) VALUES ('Order', 100, '000001')");
            // Each "Name:status" item becomes the next numbered activity, starting one minute
            // later each time. Each "Name=value" item becomes a variable of the latest activity.
            // So K1 gets Amount 100 on activity 1 and Amount 150 on activity 2.
            Db.AddInstance("K1", 1, new DateTime(2026, 12, 14, 9, 0, 0), "Receive Order:202", "Amount=100", "BELMEVELOperator=ADMIN", "Approve:201", "Amount=150");
            // K2 starts one day before K1. Each header ends one hour after it starts.
            Db.AddInstance("K2", 2, new DateTime(2026, 12, 13, 9, 0, 0), "Receive Order:202", "Amount=70", "BELMEVELOperator=CLERK", "Ship:204");
        }

        [Fact]
        public void GetAllWorkflowsListsTheDeployedWorkflows()
        {
            Assert.Equal(new[] { "Order" }, List("DEMO/EDU/GetAllWorkflows"));
        }

        [Fact]
        public void ForceStopWorkflowMarksTheVersionStopped()
        {
            Assert.Equal("Workflow 'Order' Version '000001' was stopped successfully", GetMessage("DEMO/EDU/Order/000001/ForceStopWorkflow"));
            // A force stop moves the workflow's status from 100 to 101.
            Assert.Equal(101, Db.Scalar("SELECT Status FROM WorkflowMaster"));
        }

        [Fact]
        public void CurrentStateShowsTheLatestActivityInPathAndQueryForms()
        {
            string State = "<CurrentActivityName>Approve</CurrentActivityName><CurrentActivityStatus>201</CurrentActivityStatus>";
            // The current state is the highest-numbered activity: for K1 that is Approve with 201.
            // The path form and the query form must give the same answer.
            Assert.Equal(State, GetMessage("DEMO/EDU/Order/K1/GetCurrentState"));
            Assert.Equal(State, GetMessage("DEMO/EDU/Order/GetCurrentState?KeyId=K1"));
            Assert.Equal("Approve", GetText("DEMO/EDU/Order/K1/CurrentActivity"));
            Assert.Equal("Approve", GetText("DEMO/EDU/Order/GetCurrentActivity?KeyId=K1"));
            Assert.Equal("201", GetText("DEMO/EDU/Order/K1/CurrentActivityStatus"));
            Assert.Equal("204", GetText("DEMO/EDU/Order/GetCurrentActivityStatus?KeyId=K2"));
            // An unknown key returns an error that names the workflow, the key and the company.
            Assert.Equal("No instance of Workflow 'Order' with KeyId 'K9' exists in the tracking data of Company 'EDU'", GetMessage("DEMO/EDU/Order/K9/GetCurrentState", true));
        }

        [Fact]
        public void GetInstancesFiltersByStatus()
        {
            // The listing order is not fixed, so it is sorted before the compare.
            Assert.Equal(new[] { "K1", "K2" }, List("DEMO/EDU/Order/GetInstances").OrderBy(k => k));
            Assert.Equal(new[] { "K2" }, List("DEMO/EDU/Order/GetInstances?CurrentStatus=2"));
        }

        [Fact]
        public void GetInstancesInActivityMatchesTheCurrentActivityAndItsStatus()
        {
            // Only the current activity counts. Receive Order is the first activity of both
            // instances but the current one of neither, so it matches nothing. A Status also has
            // to equal the current activity's status.
            Assert.Equal(new[] { "K1" }, List("DEMO/EDU/Order/GetInstancesInActivity?CurrentActivity=Approve"));
            Assert.Equal(new[] { "K1" }, List("DEMO/EDU/Order/GetInstancesInActivity?CurrentActivity=Approve&Status=201"));
            Assert.Empty(List("DEMO/EDU/Order/GetInstancesInActivity?CurrentActivity=Approve&Status=202"));
            Assert.Empty(List("DEMO/EDU/Order/GetInstancesInActivity?CurrentActivity=Receive%20Order"));
        }

        [Fact]
        public void VariablesGiveTheLatestValues()
        {
            // The latest value wins: 150 from activity 2, not 100 from activity 1. An unknown
            // variable returns empty text, not an error.
            Assert.Equal("150", GetText("DEMO/EDU/Order/K1/Variables/Amount"));
            Assert.Equal("150", GetText("DEMO/EDU/Order/GetWorkflowVariable?VariableName=Amount&KeyId=K1"));
            Assert.Equal("", GetText("DEMO/EDU/Order/K1/Variables/Missing"));
            XElement Variables = XElement.Parse(GetMessage("DEMO/EDU/Order/GetAllVariables?KeyId=K1"));
            Assert.Equal("150", Variables.Element("Amount").Value);
            Assert.Equal("ADMIN", Variables.Element("BELMEVELOperator").Value);
        }

        [Fact]
        public void TrackingXmlListsTheActivitiesWithTheirStatus()
        {
            XDocument Tracking = XDocument.Parse(GetText("DEMO/EDU/Order/TrackingXml?KeyId=K2"));
            // The tracking stylesheet is linked three levels up. The total time of one hour is the
            // header end minus its start.
            Assert.Equal("type='text/xsl' href='../../../BELMEVELTrackingTransform.xsl' ", ((XProcessingInstruction)Tracking.FirstNode).Data);
            Assert.Equal("01:00:00", Tracking.Root.Attribute("TotalExecutionTime").Value);
            // Items keep activity order, and status 202 shows as Completed while 204 shows as
            // Error.
            Assert.Equal(new[] { "Completed", "Error" }, Tracking.Root.Elements("Item").Select(i => i.Element("StatusDescription").Value));
            Assert.Equal(new[] { "Receive Order", "Ship" }, Tracking.Root.Elements("Item").Select(i => i.Element("ActivityName").Value));
        }

        [Theory]
        [InlineData("Amount = '150'", "K1")]
        [InlineData("Amount != '150'", "K2")]
        [InlineData("Amount LIKE '1%'", "K1")]
        [InlineData("Amount NOT LIKE '1%' AND BELMEVELOperator = 'CLERK'", "K2")]
        [InlineData("StartDate = '2026-12-13'", "K2")]
        [InlineData("(EndDate != '2026-12-13') AND Status = 1", "K1")]
        public void QueryInstancesAppliesTheFilter(string Filter, string KeyId)
        {
            // Every filter must match exactly one instance. Header status 1 reads Executing and
            // status 2 reads Completed. StartDate and EndDate are compared by day.
            XElement Query = XElement.Parse(GetText("DEMO/EDU/Order/QueryInstances?VariablesIncluded=Amount&Filter=" + Uri.EscapeDataString(Filter)));
            XElement Instance = Query.Elements("WorkflowInstance").Single();
            Assert.Equal(KeyId, Instance.Element("KeyId").Value);
            Assert.Equal(KeyId == "K1" ? "Executing" : "Completed", Instance.Element("StatusDescription").Value);
        }

        [Fact]
        public void QueryInstancesWithoutVariablesPivotsEveryVariable()
        {
            XElement Query = XElement.Parse(GetText("DEMO/EDU/Order/QueryInstances"));
            // The five fixed columns come first, followed by the pivoted variable names in the
            // order the query returns them.
            Assert.Equal(new[] { "KeyId", "StartDate", "EndDate", "Status", "CurrentActivity", "BELMEVELOperator", "Amount", "BELMEVELOperator" },
                Query.Element("ColumnsReturned").Elements().Select(c => c.Value));
            Assert.Equal(new[] { "ADMIN", "CLERK" }, Query.Elements("WorkflowInstance").Select(i => i.Element("BELMEVELOperator").Value).OrderBy(o => o));
        }

        [Fact]
        public void ProcessFilterGuardsColumnsAndTruncatesDates()
        {
            // Each column name is wrapped in Coalesce with an empty string, so a missing variable
            // compares as empty text. The parentheses and NOT LIKE are kept.
            Assert.Equal("  Coalesce (Amount,'')  = '1' AND  (Coalesce (Name,'')  NOT LIKE 'a%')",
                HostHelper.ProcessFilter("Amount = '1' AND (Name NOT LIKE 'a%')"));
            // A date column is cast to a float, floored and cast back, which drops the time of day
            // before the compare.
            Assert.Equal(" CAST(FLOOR(CAST(COALESCE(EndDate, '') AS FLOAT)) AS DATETIME) != '2026-12-13'", HostHelper.ProcessFilter("EndDate!='2026-12-13'"));
            // A condition without a column name only gains a leading space. A null filter returns
            // null.
            Assert.Equal(" = '10'", HostHelper.ProcessFilter("= '10'"));
            Assert.Null(HostHelper.ProcessFilter(null));
        }
    }
}
