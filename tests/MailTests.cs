/*
 * SmtpSink is a loopback TCP listener that plays a minimal SMTP server on a background thread,
 * storing the RCPT lines and DATA body of each connection in Messages, while Received polls that
 * list for up to about five seconds. xUnit builds a new MailTests for each test, so each test
 * opens its own sink on port 2525, reloads company EDU and deletes the DEMO inbox file before it
 * runs. The tests then send mail through REST routes or call HostHelper directly, and check the
 * sink, the service's event log and the inbox XML. Tests that change the shared CompanyInfo or
 * HostHelper.BELMEVELInstances undo the change in a finally block, because the running service
 * reads the same objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using WelreVia.Helper;
using Xunit;
using static WelreVia.Tests.HostFixture;

namespace WelreVia.Tests
{
    /// <summary>
    /// A mail server on this machine that takes every message it is given: the recipients and the
    /// data of each, as SMTP sends them.
    /// </summary>
    public sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// The listener is bound to loopback only. Stopping it in Dispose makes the blocked
        /// AcceptTcpClient throw, and the empty catch in Serve then ends the thread.
        /// </summary>
        private readonly TcpListener Listener;
        /// <summary>
        /// The serve thread and the test thread both use this list, so every access locks on the
        /// list itself. An entry is added only when a DATA section ends.
        /// </summary>
        public readonly List<string> Messages = new List<string>();

        /// <summary>
        /// The port must be free. Tests in one xUnit collection run one after another, so each sink
        /// stops before the next one binds the same port.
        /// </summary>
        public SmtpSink(int Port)
        {
            Listener = new TcpListener(IPAddress.Loopback, Port);
            Listener.Start();
            // The thread is a background thread, so a blocked accept cannot keep the test process
            // alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // Connections are served one at a time. Each gets its own reader, writer and
                    // message builder.
                    using (TcpClient Client = Listener.AcceptTcpClient())
                    using (StreamReader Reader = new StreamReader(Client.GetStream()))
                    using (StreamWriter Writer = new StreamWriter(Client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                    {
                        StringBuilder Message = new StringBuilder();
                        // A client waits for this 220 greeting before it sends its first command.
                        Writer.WriteLine("220 localhost");
                        // Commands are read until QUIT or until the client closes the stream.
                        // Every command except DATA is answered only with 250.
                        for (string Line = Reader.ReadLine(); Line != null && !Line.StartsWith("QUIT"); Line = Reader.ReadLine())
                        {
                            if (Line.StartsWith("DATA"))
                            {
                                // After the 354 reply, body lines are collected up to the lone "."
                                // that ends SMTP data. Dot-stuffed lines are kept exactly as sent.
                                Writer.WriteLine("354 go on");
                                for (Line = Reader.ReadLine(); Line != "."; Line = Reader.ReadLine())
                                    Message.AppendLine(Line);
                                // The stored text is the RCPT lines gathered so far followed by
                                // the body, so one entry shows both the recipients and the
                                // content.
                                lock (Messages) Messages.Add(Message.ToString());
                            }
                            else if (Line.StartsWith("RCPT"))
                                Message.AppendLine(Line);
                            // This also answers the end of the DATA section, which the client
                            // waits for before it sends QUIT.
                            Writer.WriteLine("250 ok");
                        }
                        Writer.WriteLine("221 bye");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>The messages that contain the text, waiting a while for one to come.</summary>
        public string[] Received(string Text)
        {
            // 50 tries of 100 ms each wait at most about five seconds, and the loop stops early
            // once any message matches. If nothing matches, the full wait passes and an empty
            // array comes back, which lets a test assert that no mail was sent.
            for (int i = 0; i < 50; i++)
            {
                lock (Messages)
                {
                    if (Messages.Any(m => m.Contains(Text)))
                        break;
                }
                Thread.Sleep(100);
            }
            lock (Messages) return Messages.Where(m => m.Contains(Text)).ToArray();
        }

        public void Dispose()
        {
            Listener.Stop();
        }
    }

    /// <summary>The test mails by SMTP and Exchange, the error notifications, and the rules they rest on.</summary>
    [Collection("Host")]
    public class MailTests : IDisposable
    {
        /// <summary>
        /// Port 2525 is the SmtpPort that the mail routes name. A route that names 2524 reaches no
        /// listener.
        /// </summary>
        private readonly SmtpSink Sink = new SmtpSink(2525);
        /// <summary>
        /// This is the same object the service uses, so setting its properties changes how the
        /// running service notifies.
        /// </summary>
        private readonly CompanyInfo Company;
        /// <summary>
        /// The service writes ERP inbox items to this file. Deleting it first means a test only
        /// sees items from its own calls.
        /// </summary>
        private static readonly string Inbox = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErpData/DEMO/Inbox.xml");

        public MailTests()
        {
            // Loading the details fills HostHelper.BELMEVELInstances, which the next line reads.
            GetMessage("DEMO/LoadAllCompanyDetails?CompanyCode=EDU");
            Company = HostHelper.BELMEVELInstances["DEMO"]["EDU"];
            File.Delete(Inbox);
        }

        public void Dispose()
        {
            Sink.Dispose();
        }

        /// <summary>Runs the call with a notification template whose image is named by a path that is missing.</summary>
        private static void WithImageAtMissingPath(Action Call)
        {
            string Template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "NotificationTemplate.htm");
            string Text = File.ReadAllText(Template);
            try
            {
                // The template on disk is rewritten so the image source points at a folder that
                // does not exist. The finally block puts the original text back even if the call
                // throws.
                File.WriteAllText(Template, Text.Replace("src=\"Logo.jpg\"", "src=\"\\Missing\\Logo.jpg\""));
                Call();
            }
            finally
            {
                File.WriteAllText(Template, Text);
            }
        }

        [Fact]
        public void SendTemplatedEmailSendsTheTestMailToEachRecipient()
        {
            // Both recipients go in one ToAddresses value, separated by ';'. Single then checks
            // that they produced exactly one message, and the two Contains checks that both RCPT
            // lines are in it.
            Assert.Equal("Test Notification Email sent successfully.", GetMessage("DEMO/EDU/SendTemplatedEmail?ToAddresses=a@localhost;b@localhost&FromAddress=wf@localhost&SmtpHost=localhost&SmtpPort=2525&MessageType=I&Username=wf&Password=wf&SSLEnabled=false"));
            string Mail = Sink.Received("RCPT TO:<b@localhost>").Single();
            Assert.Contains("RCPT TO:<a@localhost>", Mail);
            Assert.Contains("RCPT TO:<b@localhost>", Mail);
            Assert.Contains("Company: EDU", Mail);
            // The image named in the template arrives as an attached part with its file name.
            Assert.Contains("filename=Logo.jpg", Mail);
            // Nothing listens on port 2524, so the send fails. GetMessage with IsError true checks
            // the error flag, and the test only needs a non-empty error text.
            Assert.True(GetMessage("DEMO/EDU/SendTemplatedEmail?ToAddresses=a@localhost&FromAddress=wf@localhost&SmtpHost=localhost&SmtpPort=2524&MessageType=I&Username=wf&Password=wf&SSLEnabled=false", true).Length > 0);
            // An image that is missing at its path is taken from the template folder.
            WithImageAtMissingPath(() => GetMessage("DEMO/EDU/SendTemplatedEmail?ToAddresses=c@localhost&FromAddress=wf@localhost&SmtpHost=localhost&SmtpPort=2525&MessageType=I&Username=wf&Password=wf&SSLEnabled=false"));
            // Even with the template pointing at a missing path, the mail still carries the logo
            // under the same file name.
            Assert.Contains("filename=Logo.jpg", Sink.Received("RCPT TO:<c@localhost>").Single());
        }

        [Fact]
        public void SendTemplatedEmailExchangePostsTheMailToTheExchangeServer()
        {
            // A local HttpListener takes the place of the mail web service. Its prefix covers the
            // path that ExchangeAddress points at.
            using (HttpListener Exchange = new HttpListener())
            {
                Exchange.Prefixes.Add("http://127.0.0.1:2526/EWS/");
                Exchange.Start();
                XElement Mail = null;
                // Mail is set before the response is closed, and the service waits for that
                // response. So Mail is filled by the time GetMessage returns.
                AsyncCallback Receive = Request =>
                {
                    HttpListenerContext Context = Exchange.EndGetContext(Request);
                    Mail = XElement.Load(Context.Request.InputStream);
                    Context.Response.Close();
                };
                string Route = "DEMO/EDU/SendTemplatedEmailExchange?ToAddresses=a@localhost&FromAddress=wf@localhost&ExchangeAddress=" +
                    Uri.EscapeDataString("http://127.0.0.1:2526/EWS/Exchange.asmx") + "&ExchangeDomain=D&ExchangeUsername=u&ExchangePassword=p&ExchangeVersion=2010&ExchangeValidateCertificate=false";
                // Each BeginGetContext accepts one request, so it is called again before the
                // second send.
                Exchange.BeginGetContext(Receive, null);
                Assert.Equal("Test Notification Email sent successfully.", GetMessage(Route));
                Assert.Equal("BELMEVEL Workflow Service Information Notification", Mail.Element("Subject").Value);
                // The root's Version attribute is the word Exchange followed by the
                // ExchangeVersion parameter, so 2010 becomes Exchange2010.
                Assert.Equal("Exchange2010", Mail.Attribute("Version").Value);
                Assert.Equal("a@localhost", Mail.Element("ToRecipient").Value);
                Assert.Contains("Company: EDU", Mail.Element("Body").Value);
                Assert.Equal("Logo.jpg", Mail.Element("Attachment").Attribute("Name").Value);
                // An image that is missing at its path is taken from the template folder.
                Exchange.BeginGetContext(Receive, null);
                WithImageAtMissingPath(() => GetMessage(Route));
                // Mail now holds the second request, the one sent with the altered template.
                Assert.Equal("Logo.jpg", Mail.Element("Attachment").Attribute("Name").Value);
            }
        }

        [Fact]
        public void AFailingCallIsLoggedMailedAndPostedToTheErpInbox()
        {
            EventLog Log = new EventLog("SYSPROSWS");
            // The entry count is taken before the call, so Skip keeps only entries written by this
            // test.
            int Entries = Log.Entries.Count;
            // Stopping a workflow that was never started fails, and that failure is what gets
            // logged, mailed and posted.
            GetMessage("DEMO/EDU/Missing/000001/StopWorkflow", true);
            string Text = "A started instance of workflow 'Missing', '000001' does not exist";
            Assert.Contains(Log.Entries.Cast<EventLogEntry>().Skip(Entries), e => e.Message.Contains(Text) && e.EntryType == EventLogEntryType.Error);
            // First is used because more than one mail may carry the text.
            Assert.Contains("RCPT TO:<admin@localhost>", Sink.Received(Text).First());
            // The inbox item goes to operator ADMIN, the user list that company EDU loads.
            Assert.Contains(XDocument.Load(Inbox).Root.Elements("Item"), i => i.Element("Operator").Value == "ADMIN" && i.Element("Subject").Value.Contains(Text));
        }

        [Fact]
        public void AMessageWithNoInstanceIsMailedAndPostedToEveryLoadedCompany()
        {
            string SecondInbox = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErpData/SECOND/Inbox.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(SecondInbox));
            File.Delete(SecondInbox);
            // A second instance with company EDU2 is added. It shares EDU's CompanyInfo, so it
            // mails through the same sink and settings. Removing it in finally keeps later tests
            // from seeing it.
            HostHelper.BELMEVELInstances.Add("SECOND", new Dictionary<string, CompanyInfo> { { "EDU2", Company } });
            try
            {
                // No instance or company is given. The message therefore goes to every loaded
                // company: one mail names EDU2, and each inbox file gets exactly one item.
                HostHelper.WriteEventLogMessage("Seen by every company", EventLogEntryType.Error);
                Assert.Contains("Seen by every company", Sink.Received("Company: EDU2").Single());
                Assert.Single(XDocument.Load(SecondInbox).Root.Elements("Item"));
                Assert.Single(XDocument.Load(Inbox).Root.Elements("Item"));
            }
            finally
            {
                HostHelper.BELMEVELInstances.Remove("SECOND");
            }
        }

        [Fact]
        public void TheNotificationLevelChoosesWhatIsMailed()
        {
            try
            {
                // At level Errors only the error is mailed. At WarningsErrors the warning is
                // mailed but not the information. At All the information is mailed too.
                Company.NotificationLevel = CompanyInfo.NotificationLevelType.Errors;
                HostHelper.SendEmailNotifications("Level Errors: warning", EventLogEntryType.Warning, "DEMO", "EDU");
                HostHelper.SendEmailNotifications("Level Errors: error", EventLogEntryType.Error, "DEMO", "EDU");
                Company.NotificationLevel = CompanyInfo.NotificationLevelType.WarningsErrors;
                HostHelper.SendEmailNotifications("Level WarningsErrors: information", EventLogEntryType.Information, "DEMO", "EDU");
                HostHelper.SendEmailNotifications("Level WarningsErrors: warning", EventLogEntryType.Warning, "DEMO", "EDU");
                Company.NotificationLevel = CompanyInfo.NotificationLevelType.All;
                HostHelper.SendEmailNotifications("Level All: information", EventLogEntryType.Information, "DEMO", "EDU");
                // Every text that must be absent makes Received wait its full five seconds before
                // it returns empty.
                Assert.Single(Sink.Received("Level All: information"));
                // Where keeps only the suffixes whose mail arrived, so the expected array lists
                // exactly what the level let through.
                Assert.Equal(new[] { "error" }, new[] { "warning", "error" }.Where(t => Sink.Received("Level Errors: " + t).Any()));
                Assert.Equal(new[] { "warning" }, new[] { "information", "warning" }.Where(t => Sink.Received("Level WarningsErrors: " + t).Any()));
            }
            finally
            {
                // The level is left at All after the test, whatever the asserts did.
                Company.NotificationLevel = CompanyInfo.NotificationLevelType.All;
            }
        }

        [Fact]
        public void AnUnauthorizedMessageIsMailedToTheSecurityAddresses()
        {
            // Reset empties the company. The inserted row deploys Order with a default contract,
            // so Submit reaches the operator check.
            Db.Reset();
            Db.Scalar("INSERT INTO WorkflowMaster (WorkflowName, Status, Version, DefaultContract) VALUES ('Order', 100, '000001', 'IOrder')");
            // CLERK is refused by the ERP security list, so the call ends in an error.
            GetMessage("DEMO/EDU/Order/Submit?Parameters=" + Uri.EscapeDataString("<Variables><BELMEVELOperator>CLERK</BELMEVELOperator></Variables>"), true);
            string Mail = Sink.Received("Security Notification").Single();
            Assert.Contains("RCPT TO:<security@localhost>", Mail);
            // The refusal goes to the security addresses alone; the admin address gets nothing.
            Assert.DoesNotContain("admin@localhost", Mail);
        }

        [Fact]
        public void RoutingMessagesAreKeptQuietAndAnEmptyUserListPostsNothing()
        {
            EventLog Log = new EventLog("SYSPROSWS");
            int Entries = Log.Entries.Count;
            // Messages with these two texts are dropped: the entry count stays the same and, as
            // the last assert shows, nothing is mailed.
            HostHelper.WriteEventLogMessage("The supplied message cannot be sent because the destination is unknown", EventLogEntryType.Error, "DEMO", "EDU");
            HostHelper.WriteEventLogMessage("The 'result' argument must be of type Message", EventLogEntryType.Error, "DEMO", "EDU");
            Assert.Equal(Entries, Log.Entries.Count);
            string Users = Company.NotifyBELMEVELUsers;
            try
            {
                // With no user list, posting to the inbox writes nothing, so the file deleted in
                // the constructor stays absent.
                Company.NotifyBELMEVELUsers = null;
                HostHelper.PostMessageToBELMEVELInbox("Nobody reads this", "DEMO", "EDU");
                Assert.False(File.Exists(Inbox));
            }
            finally
            {
                Company.NotifyBELMEVELUsers = Users;
            }
            // This runs after the user list is restored, and it waits the full five seconds before
            // it finds nothing.
            Assert.Empty(Sink.Received("destination is unknown"));
        }
    }
}
