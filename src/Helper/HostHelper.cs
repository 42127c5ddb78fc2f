/*
 * Static helpers for a workflow service host. They write a timestamped file log and Windows event
 * log entries. From those entries they fan notifications out by SMTP or Exchange Web Services
 * email and by posts to ERP user inboxes, for every configured instance and company. They also
 * turn an encrypted company XML into a SQL connection string plus notification settings, wrap WCF
 * errors as typed faults, and rewrite filter text so compared columns go through COALESCE.
 * WriteEventLogMessage leads to SendEmailNotifications and the private SendEmail, and separately
 * to PostMessageToBELMEVELInbox and PostMessageToUser. Every one of these reads the shared
 * BELMEVELInstances map, which must be filled before any notification is raised.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Data.SqlClient;
using System.Security;
using Microsoft.Exchange.WebServices.Data;
using System.Configuration;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Reflection;
using System.Diagnostics;
using System.ServiceModel.Channels;
using System.ServiceModel;

namespace WelreVia.Helper
{
    public static class HostHelper
    {
        private const string Product = "BELMEVEL Workflow Services";
        private const string Token = "YOUR_INSTANCE_TOKEN";
        /// <summary>
        /// Outer key is the instance name and inner key the company code; each CompanyInfo holds
        /// that company's notification settings. Every notification and inbox path indexes this map
        /// directly, so a missing instance or company key raises KeyNotFoundException, which those
        /// paths catch and silently drop.
        /// </summary>
        public static Dictionary<string, Dictionary<string, CompanyInfo>> BELMEVELInstances = new Dictionary<string, Dictionary<string, CompanyInfo>>();
        /// <summary>
        /// LogMessage writes only when this is true and LogFileName is non-empty; either one alone
        /// turns file logging off.
        /// </summary>
        public static bool LoggingEnabled = false;
        public static string LogFileName = string.Empty;
        /// <summary>
        /// Event log name used only when the event source has to be created; entries themselves are
        /// written under Source.
        /// </summary>
        private const string Log = "SYSPROSWS";
        private const string Source = "BELMEVEL Workflow Services";
        // The ERP operator the service logs on as.
        public const string WorkflowOperator = "__SWS";
        public const string WorkflowOperatorPass = "__SWS";

        
        /// <summary>
        /// Opens the file in append mode on every call and closes it in the finally block, so no
        /// handle is held between messages. Any I/O failure, such as a locked file or a bad path,
        /// is swallowed so logging never breaks the caller.
        /// </summary>
        public static void LogMessage(string Message)
        {
            StreamWriter sw = null;
            try
            {
                if (HostHelper.LoggingEnabled && !string.IsNullOrEmpty(HostHelper.LogFileName))
                {
                    sw = new StreamWriter(HostHelper.LogFileName, true);
                    // Each line is the local time, " - ", then the message, one line per call.
                    sw.WriteLine(DateTime.Now.ToLocalTime().ToString() + " - " + Message);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
        }

        /// <summary>
        /// Sends an email based on the event message error
        /// </summary>
        public static void SendEmailNotifications(string Message, EventLogEntryType EntryType, string Instance, string CompanyCode)
        {
            // Security mail is off in this overload, so the ordinary EmailAddresses list is used.
            SendEmailNotifications(Message, EntryType, Instance, CompanyCode, false);
        }
        /// <summary>
        /// An empty Instance means every instance in BELMEVELInstances, and an empty CompanyCode
        /// means every company of the chosen instance(s). For example, ("x", Error, "", "") sends
        /// once per company of every instance. Any exception, such as an unknown key, ends the
        /// fan-out early and is swallowed, so companies after the failing one get nothing.
        /// </summary>
        public static void SendEmailNotifications(string Message, EventLogEntryType EntryType, string Instance, string CompanyCode, bool IsSecurity)
        {
            try
            {
                if (string.IsNullOrEmpty(Instance))
                {
                    foreach (string instanceName in HostHelper.BELMEVELInstances.Keys)
                    {
                        // Reassigning the parameter has no effect on the sends below, which pass
                        // instanceName directly.
                        Instance = instanceName;
                        if (string.IsNullOrEmpty(CompanyCode))
                        {
                            foreach (string company in HostHelper.BELMEVELInstances[instanceName].Keys)
                            {
                                SendEmail(Message, EntryType, instanceName, company, IsSecurity);
                            }
                        }
                        else
                        {
                            SendEmail(Message, EntryType, instanceName, CompanyCode, IsSecurity);
                        }
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(CompanyCode))
                    {
                        // A named instance that is not in the map throws here and is swallowed by
                        // the catch below.
                        foreach (string company in HostHelper.BELMEVELInstances[Instance].Keys)
                        {
                            CompanyCode = company;
                            SendEmail(Message, EntryType, Instance, company, IsSecurity);
                        }
                    }
                    else
                    {
                        SendEmail(Message, EntryType, Instance, CompanyCode, IsSecurity);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Posts the event message to the inbox of the configured users
        /// </summary>
        public static void PostMessageToBELMEVELInbox(string Message, string Instance, string CompanyCode)
        {
            // Uses the same fan-out as SendEmailNotifications. Each company's NotifyBELMEVELUsers
            // list is passed on as a comma-separated string.
            try
            {
                // Same instance and company expansion as SendEmailNotifications. The actual post
                // is skipped inside PostMessageToUser when the company has no users configured.
                if (string.IsNullOrEmpty(Instance))
                {
                    foreach (string instanceName in HostHelper.BELMEVELInstances.Keys)
                    {
                        Instance = instanceName;
                        if (string.IsNullOrEmpty(CompanyCode))
                        {
                            foreach (string company in HostHelper.BELMEVELInstances[instanceName].Keys)
                            {
                                PostMessageToUser(Message, HostHelper.BELMEVELInstances[instanceName][company].NotifyBELMEVELUsers, Instance, company);
                            }
                        }
                        else
                        {
                            PostMessageToUser(Message, HostHelper.BELMEVELInstances[instanceName][CompanyCode].NotifyBELMEVELUsers, Instance, CompanyCode);
                        }
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(CompanyCode))
                    {
                        foreach (string company in HostHelper.BELMEVELInstances[Instance].Keys)
                        {
                            CompanyCode = company;
                            PostMessageToUser(Message, HostHelper.BELMEVELInstances[Instance][company].NotifyBELMEVELUsers, Instance, CompanyCode);
                        }
                    }
                    else
                    {
                        PostMessageToUser(Message, HostHelper.BELMEVELInstances[Instance][CompanyCode].NotifyBELMEVELUsers, Instance, CompanyCode);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds an HTML mail from the template file, embeds referenced images as inline
        /// attachments and sends it over SMTP. Nothing is sent when ToAddresses is null or empty.
        /// Errors are logged and rethrown only when ThrowExceptions is true; the private
        /// notification path passes Async true and ThrowExceptions false.
        /// </summary>
        public static void SendEmail(string Message, EventLogEntryType EntryType, string ToAddresses, string FromAddress, string Host, string Port, string CompanyCode, string Instance, string Username, string Password, bool SSLEnabled, bool Async, bool ThrowExceptions)
        {
            StreamReader streamReader = null;
            MailMessage client_mailMessage = null;

            try
            {
                if (!string.IsNullOrEmpty(ToAddresses))
                {
                    string ErrorNotificationSubject = string.Empty;
                    // The appSettings key "notificationtemplate" overrides this default relative
                    // path.
                    string BodyTemplatePath = @"Templates\NotificationTemplate.htm";
                    if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["notificationtemplate"]))
                        BodyTemplatePath = ConfigurationManager.AppSettings["notificationtemplate"];

                    // The template path is resolved by swapping the assembly file name for it, so
                    // a relative setting points next to WelreVia.dll.
                    BodyTemplatePath = System.Reflection.Assembly.GetExecutingAssembly().Location
                        .Replace("WelreVia.dll", BodyTemplatePath);
                    // A missing template file throws here; the exception is logged and the send is
                    // abandoned.
                    streamReader = new StreamReader(BodyTemplatePath);
                    string TemplateBody = streamReader.ReadToEnd();

                    // Error, Information, Warning and FailureAudit each get their own subject. Any
                    // other entry type, such as SuccessAudit, leaves the subject empty.
                    switch (EntryType)
                    {
                        case EventLogEntryType.Error:
                            ErrorNotificationSubject = "BELMEVEL Workflow Service Error Notification";
                            break;
                        case EventLogEntryType.Information:
                            ErrorNotificationSubject = "BELMEVEL Workflow Service Information Notification";
                            break;
                        case EventLogEntryType.Warning:
                            ErrorNotificationSubject = "BELMEVEL Workflow Service Warning Notification";
                            break;
                        case EventLogEntryType.FailureAudit:
                            ErrorNotificationSubject = "BELMEVEL Workflow Service Security Notification";
                            break;
                    }

                    // The placeholders are plain text tokens in the template. Message is inserted
                    // as it is, so any HTML in it is rendered as markup.
                    TemplateBody = TemplateBody.Replace("#MessageType#", ErrorNotificationSubject);
                    TemplateBody = TemplateBody.Replace("#Message#", Message);
                    TemplateBody = TemplateBody.Replace("#Company#", CompanyCode);
                    TemplateBody = TemplateBody.Replace("#Instance#", Instance);


                    client_mailMessage = new MailMessage();
                    client_mailMessage.IsBodyHtml = true;
                    client_mailMessage.Subject = ErrorNotificationSubject;
                    // A semicolon list such as "a@x;b@x" is split; empty entries, as from a
                    // trailing ';', are passed over.
                    if (ToAddresses.Contains(";"))
                    {
                        string[] toAddresses = ToAddresses.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string ToAddress in toAddresses)
                        {
                            client_mailMessage.To.Add(ToAddress);
                        }
                    }
                    else
                    {
                        client_mailMessage.To.Add(ToAddresses);
                    }
                    
						// Must run after the template placeholders are filled, because image
						// sources are read from the final body. Any image that cannot be found
						// throws, which cancels the whole mail.
						client_mailMessage.Body = EmbedImagesInBodyAsAttachments(client_mailMessage, TemplateBody, BodyTemplatePath);
                    

                    // MailAddress throws FormatException on a null, empty or malformed sender; the
                    // catch below logs it.
                    client_mailMessage.From = new MailAddress(FromAddress);

                    // Int32.Parse throws on a null or non-numeric port, so a company with email
                    // settings but no valid SMTPPort never sends.
                    SmtpClient client = new SmtpClient(Host, Int32.Parse(Port));
                    client.EnableSsl = SSLEnabled;
                    // With no username, the SMTP server is authenticated with the service
                    // account's Windows credentials, and Password is ignored.
                    if (string.IsNullOrEmpty(Username))
                    {
                        client.UseDefaultCredentials = true;
                    }
                    else
                    {
                        client.UseDefaultCredentials = false;
                        client.Credentials = new NetworkCredential(Username, Password);
                    }

                    // In async mode the message is handed over as UserState and disposed in
                    // client_SendCompleted. Once handed over, the finally block must skip it, or
                    // the attachments would close while sending.
                    if (Async)
                    {
                        client.SendCompleted += new SendCompletedEventHandler(client_SendCompleted);
                        client.SendAsync(client_mailMessage, client_mailMessage);
                        client_mailMessage = null;
                        LogMessage("Email sent asynchronously");
                    }
                    else
                        client.Send(client_mailMessage);
                }
            }
            catch (Exception ex)
            {
                // Only the exception text is logged, not the stack.
                LogMessage("SendEmailSmtp - " + ex.Message);
                if (ThrowExceptions)
                    throw ex;
            }
            finally
            {
                // The reader is closed in every path, including when the template read itself
                // failed.
                if (streamReader != null)
                    streamReader.Close();

                // client_mailMessage has been setup for Sync email, or was not handed over, and needs to be cleaned up
                if (!Async || client_mailMessage != null)
                {
                    if (client_mailMessage != null)
                    {
                        foreach (System.Net.Mail.Attachment a in client_mailMessage.Attachments)
                        {
                            a.Dispose();
                        }
                        client_mailMessage.Attachments.Dispose();
                        client_mailMessage.Dispose();
						client_mailMessage = null;

                    }
                }
            }
        }

        /// <summary>
        /// Completion handler for SendAsync; e.UserState is the MailMessage handed over in
        /// SendEmail. A send error is written with WriteEventLogMessageNoEmail rather than
        /// WriteEventLogMessage, which would start another email for the failed email.
        /// </summary>
        static void client_SendCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                LogMessage("client_SendCompleted - " + e.Error.Message);
                WriteEventLogMessageNoEmail(e.Error.Message, EventLogEntryType.Error, "", "");
            }
            // Disposing each attachment releases the image file streams opened by
            // EmbedImagesInBodyAsAttachments, then the message itself is disposed.
            if (sender != null)
            {
                foreach (System.Net.Mail.Attachment a in ((MailMessage)e.UserState).Attachments)
                {
                    a.Dispose();
                }
                ((MailMessage)e.UserState).Attachments.Dispose();
                ((MailMessage)e.UserState).Dispose();
            }
        }

        /// <summary>
        /// Exchange Web Services counterpart of the SMTP SendEmail, with the same template
        /// handling, subjects, image embedding and recipient splitting. It is always synchronous:
        /// SendAndSaveCopy blocks until the server accepts the message. Nothing is sent when
        /// ToAddresses is null or empty.
        /// </summary>
        public static void SendEmailExchange(string Message, EventLogEntryType EntryType, string ToAddresses, string FromAddress, 
            string Address, string Domain, string ExchangeVersionStr, string CompanyCode, string Instance, string Username, string Password, bool ValidateCertificate, bool ThrowExceptions)
        {
            StreamReader streamReader = null;

            try
            {
                if (!string.IsNullOrEmpty(ToAddresses))
                {
                    // ServicePointManager.ServerCertificateValidationCallback is process-wide, so
                    // whatever is set here applies to every later HttpWebRequest in the process
                    // until a later call changes it.
                    if (!ValidateCertificate)
                    {
                        string exchangeHost = new Uri(Address).Host;
                        ServicePointManager.ServerCertificateValidationCallback =
                            (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None ||
                                (sender is HttpWebRequest &&
                                 string.Equals(((HttpWebRequest)sender).RequestUri.Host, exchangeHost, StringComparison.OrdinalIgnoreCase));
                    }
                    else
                    {
                        // Setting null restores the default framework certificate validation.
                        ServicePointManager.ServerCertificateValidationCallback = null;
                    }

                    ExchangeService service = null;
                    // Only the exact string "2010" picks Exchange 2010; any other value, including
                    // null, falls back to Exchange 2007 SP1.
                    if (ExchangeVersionStr == "2010")
                        service = new ExchangeService(ExchangeVersion.Exchange2010);
                    else
                        service = new ExchangeService(ExchangeVersion.Exchange2007_SP1);

                    string ErrorNotificationSubject = string.Empty;
                    string BodyTemplatePath = @"Templates\NotificationTemplate.htm";
                    if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["notificationtemplate"]))
                        BodyTemplatePath = ConfigurationManager.AppSettings["notificationtemplate"];

                    BodyTemplatePath = System.Reflection.Assembly.GetExecutingAssembly().Location
                        .Replace("WelreVia.dll", BodyTemplatePath);
                    // The same path resolution as the SMTP path: the executing assembly's location
                    // with the file name swapped for the template path.
                    streamReader = new StreamReader(BodyTemplatePath);
                    string TemplateBody = streamReader.ReadToEnd();

                    switch (EntryType)
                    {
                        case EventLogEntryType.Error:
                            ErrorNotificationSubject = "BELMEVEL Workflow Service Error Notification";
                            break;
                        case EventLogEntryType.Information:
                            ErrorNotificationSubject = "BELMEVEL Workflow Service Information Notification";
                            break;
                        case EventLogEntryType.Warning:
                            ErrorNotificationSubject = "BELMEVEL Workflow Service Warning Notification";
                            break;
                        case EventLogEntryType.FailureAudit:
                            ErrorNotificationSubject = "BELMEVEL Workflow Service Security Notification";
                            break;
                    }

                    TemplateBody = TemplateBody.Replace("#MessageType#", ErrorNotificationSubject);
                    TemplateBody = TemplateBody.Replace("#Message#", Message);
                    TemplateBody = TemplateBody.Replace("#Company#", CompanyCode);
                    TemplateBody = TemplateBody.Replace("#Instance#", Instance);
                    

                    // WebCredentials takes the domain separately, so Username should be the bare
                    // account name.
                    service.Credentials = new WebCredentials(Username, Password, Domain);
                    service.Url = new Uri(Address);
                    EmailMessage message = new EmailMessage(service);
                    
						// The returned HTML string becomes the message body, and the body type is
						// then set to HTML so the cid: image references render. Images are added
						// as file attachments on this EmailMessage before it is sent.
						message.Body = EmbedImagesInBodyAsAttachmentsExchange(message, TemplateBody, BodyTemplatePath);
                        message.Body.BodyType = BodyType.HTML;
                    message.Subject = ErrorNotificationSubject;
                    // The same semicolon splitting as the SMTP path, with empty entries skipped.
                    if (ToAddresses.Contains(";"))
                    {
                        string[] toAddresses = ToAddresses.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string ToAddress in toAddresses)
                        {
                            message.ToRecipients.Add(ToAddress);
                        }
                    }
                    else
                    {
                        message.ToRecipients.Add(ToAddresses);
                    }
                    message.Sender = new EmailAddress(FromAddress);

                    // SendAndSaveCopy sends the message and keeps a copy in the sending mailbox's
                    // Sent Items.
                    message.SendAndSaveCopy();
                }
            }
            catch (Exception ex)
            {
                LogMessage("SendEmailExchange - " + ex.Message);
                if (ThrowExceptions)
                    throw ex;
            }
            finally
            {
                if (streamReader != null)
                    streamReader.Close();
            }
        }

        /// <summary>
        /// Scans the body for src=" attributes and replaces each resolved image path with a cid:
        /// reference to a file attachment added to the Exchange message. The scan is
        /// case-insensitive and resumes after each found src=". Every src must resolve to an
        /// existing file or the method throws, which aborts the send.
        /// </summary>
        private static string EmbedImagesInBodyAsAttachmentsExchange(EmailMessage CurrentMessage, string TemplateBody, string BodyTemplatePath)
        {
            string NewBody = string.Empty;
            try
            {
                NewBody = TemplateBody;
                // The search runs on an upper-case copy so SRC, src and Src all match, while the
                // path is cut from NewBody at the same positions to keep its original case.
                string OldCapitalBody = NewBody.ToUpper();
                int pos = 0;
                while (OldCapitalBody.IndexOf("SRC=\"", pos) != -1)
                {
                    // The 5 skips the five characters of SRC=" so pos lands on the first character
                    // of the path.
                    pos = OldCapitalBody.IndexOf("SRC=\"", pos) + 5;
                    int sourceLength = OldCapitalBody.IndexOf("\"", pos) - pos;
                    string source = NewBody.Substring(pos, sourceLength);
                    string name = source;
                    if (name.StartsWith("file:///"))
                    {
                        name = name.Remove(0, 8);
                        name = name.Replace("/", "\\");
                        name = name.Replace("%20", " ");
                    }
                    string FullFileName = "";
                    // Lookup order: the path as written, then only its file name in the template's
                    // folder, then the whole path appended to the template's folder. For a
                    // template at "D:\App\Templates\N.htm" and src "img\logo.png", the tries are
                    // "img\logo.png" relative to the working directory,
                    // "D:\App\Templates\logo.png", then "D:\App\Templates\img\logo.png".
                    if (!File.Exists(name))
                    {
                        if (File.Exists(BodyTemplatePath.Substring(0, BodyTemplatePath.LastIndexOf("\\") + 1) +
                              name.Substring(name.LastIndexOf("\\") + 1)))
                            FullFileName = BodyTemplatePath.Substring(0, BodyTemplatePath.LastIndexOf("\\") + 1) +
                                  name.Substring(name.LastIndexOf("\\") + 1);
                        else
                            FullFileName = BodyTemplatePath.Substring(0, BodyTemplatePath.LastIndexOf("\\") + 1) +
                                  name;
                    }
                    else
                        FullFileName = name;


                    if (System.IO.File.Exists(FullFileName))
                    {
                        string attachmentLink = "";

                        // The attachment's ContentId is set to a fresh GUID, which is what the
                        // cid: link in the body points to.
                        Microsoft.Exchange.WebServices.Data.Attachment attachment = CurrentMessage.Attachments.AddFileAttachment(FullFileName);
                        attachmentLink = System.Guid.NewGuid().ToString();
                        attachment.ContentId = attachmentLink;

                        // Replace changes every occurrence of this source text, and the upper-case
                        // copy is rebuilt so later positions match the new body.
                        NewBody = NewBody.Replace(source, "cid:" + attachmentLink);
                        OldCapitalBody = NewBody.ToUpper();
                    }
                    else
                    {
                        // This reports the last candidate path tried, not the original src text.
                        throw new Exception("Image not found: " + FullFileName);
                    }
                }
                return NewBody;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// SMTP counterpart of EmbedImagesInBodyAsAttachmentsExchange, with the same scan and path
        /// lookup. It adds System.Net.Mail attachments to the MailMessage and returns the body with
        /// cid: links. The attachments hold open file streams until the message is disposed by
        /// SendEmail or client_SendCompleted.
        /// </summary>
        private static string EmbedImagesInBodyAsAttachments(MailMessage CurrentMessage, string TemplateBody, string BodyTemplatePath)
        {
            string NewBody = string.Empty;
            try
            {
                NewBody = TemplateBody;
                // Same case-insensitive scan: positions come from the upper-case copy and the text
                // comes from NewBody.
                string OldCapitalBody = NewBody.ToUpper();
                int pos = 0;
                while (OldCapitalBody.IndexOf("SRC=\"", pos) != -1)
                {
                    pos = OldCapitalBody.IndexOf("SRC=\"", pos) + 5;
                    int sourceLength = OldCapitalBody.IndexOf("\"", pos) - pos;
                    string source = NewBody.Substring(pos, sourceLength);
                    string name = source;
                    if (name.StartsWith("file:///"))
                    {
                        name = name.Remove(0, 8);
                        name = name.Replace("/", "\\");
                        name = name.Replace("%20", " ");
                    }
                    string FullFileName = "";
                    if (!File.Exists(name))
                    {
                        if (File.Exists(BodyTemplatePath.Substring(0, BodyTemplatePath.LastIndexOf("\\") + 1) +
                              name.Substring(name.LastIndexOf("\\") + 1)))
                            FullFileName = BodyTemplatePath.Substring(0, BodyTemplatePath.LastIndexOf("\\") + 1) +
                                  name.Substring(name.LastIndexOf("\\") + 1);
                        else
                            FullFileName = BodyTemplatePath.Substring(0, BodyTemplatePath.LastIndexOf("\\") + 1) +
                                  name;
                    }
                    else
                        FullFileName = name;


                    if (File.Exists(FullFileName))
                    {
                        string attachmentLink = "";

                        // Constructing the attachment opens the file; it is released when
                        // SendEmail or client_SendCompleted disposes the attachments.
                        System.Net.Mail.Attachment attachment = new System.Net.Mail.Attachment(FullFileName);
                        attachmentLink = System.Guid.NewGuid().ToString();
                        attachment.ContentId = attachmentLink;
                        CurrentMessage.Attachments.Add(attachment);

                        // The cid: value matches the attachment's ContentId, so mail clients show
                        // the attachment inline at this spot.
                        NewBody = NewBody.Replace(source, "cid:" + attachmentLink);
                        OldCapitalBody = NewBody.ToUpper();
                    }
                    else
                    {
                        // Throwing here leaves any attachments already added on the message;
                        // SendEmail's finally block disposes them in the synchronous path or when
                        // the message was not handed over.
                        throw new Exception("Image not found: " + FullFileName);
                    }

                }
                return NewBody;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Empty instance and company make the notification fan-out below reach every instance and
        /// company.
        /// </summary>
        public static void WriteEventLogMessage(string Message, EventLogEntryType EntryType)
        {
            WriteEventLogMessage(Message, EntryType, string.Empty, string.Empty);
        }

        public static void WriteEventLogMessage(string Message, EventLogEntryType EntryType, string Instance)
        {
            WriteEventLogMessage(Message, EntryType, Instance, string.Empty);
        }

        /// <summary>
        /// Writes to the event log, then sends email and posts inbox messages for the given scope.
        /// Messages that EscalateException filters out are dropped entirely. Any failure, including
        /// a null Instance or missing rights to create the event source, is swallowed, and the
        /// steps after it are skipped.
        /// </summary>
        public static void WriteEventLogMessage(string Message, EventLogEntryType EntryType,
            string Instance, string CompanyCode)
        {
            try
            {
                if (EscalateException(Message))
                {
                    // Creating an event source needs administrative rights; without them this
                    // throws and nothing is logged or sent.
                    if (!System.Diagnostics.EventLog.SourceExists(Source))
                    {
                        System.Diagnostics.EventLog.CreateEventSource(Source, Log);
                    }

                    // "Instance" is stripped from the instance name for display, for example
                    // "ProdInstance" becomes "Prod". A null Instance throws here.
                    string MessageToWrite = string.Format("BELMEVELInstance: {0}, Company: {1}, Message: {2}",
                        Instance.Replace("Instance", ""), CompanyCode, Message);
                    int EventID = 1100;
                    short Category = 1;

                    // Every entry uses event ID 1100 and category 1, so entries differ only by
                    // type and text.
                    EventLog.WriteEntry(Source, MessageToWrite, EntryType, EventID, Category);


                    // Email goes out before the inbox post, and each of the two calls swallows its
                    // own errors, so a mail failure does not stop the post.
                    SendEmailNotifications(Message, EntryType, Instance, CompanyCode);
                    PostMessageToBELMEVELInbox(Message, Instance, CompanyCode);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same event log write as WriteEventLogMessage but with no email or inbox fan-out. Used
        /// from the async mail completion handler so a mail failure cannot trigger more mail.
        /// </summary>
        public static void WriteEventLogMessageNoEmail(string Message, EventLogEntryType EntryType,
            string Instance, string CompanyCode)
        {
            try
            {
                if (EscalateException(Message))
                {
                    if (!System.Diagnostics.EventLog.SourceExists(Source))
                    {
                        System.Diagnostics.EventLog.CreateEventSource(Source, Log);
                    }
                    // Unlike WriteEventLogMessage, the instance name is written unchanged, and a
                    // null Instance or CompanyCode prints as empty.
                    string MessageToWrite = string.Format("BELMEVELInstance: {0}, Company: {1}, Message: {2}",
                        Instance, CompanyCode, Message);
                    int EventID = 1100;
                    short Category = 1;

                    EventLog.WriteEntry(Source, MessageToWrite, EntryType, EventID, Category);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Wraps an exception message in an output object flagged as an error, for returning
        /// failures to callers instead of throwing.
        /// </summary>
        public static BELMEVELHostLibrary.BELMEVELOutput GetExceptionOutput(string ExceptionMessage)
        {
            return new BELMEVELHostLibrary.BELMEVELOutput()
            {
                IsError = true,
                Message = ExceptionMessage
            };
        }

        /// <summary>
        /// Decrypts the company configuration XML and builds a SQL Server connection string from
        /// it. Through the out parameters it also returns the deployment folder and the
        /// notification settings. Missing required nodes (SQL, DatabaseName, Authentication,
        /// DeploymentPath, and inside EmailNotification the EmailAddresses, SMTPHost, SMTPPort and
        /// FromAddress) cause a NullReferenceException that is rethrown. Optional nodes leave their
        /// outputs null or false.
        /// </summary>
        public static string GetCompanyConnectionString(string ConfigXml, out string DeploymentFolder, 
            out string EmailAddresses, out string SecurityEmailAddresses, out string Port, out string Server, out string FromAddress,
            out string Username, out string Password, out string NotifyBELMEVELUsers, out bool SSLEnabled)
        {
            try
            {
                // ConfigXml arrives encrypted and is replaced by its decrypted text before
                // parsing.
                BELMEVELEncryption enc = new BELMEVELEncryption();
                ConfigXml = enc.DecryptString(ConfigXml);

                XmlDocument xml = new XmlDocument();
                xml.LoadXml(ConfigXml);

                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                // Each //CompanySettings/... XPath takes the first matching node anywhere in the
                // document.
                builder.DataSource = xml.SelectSingleNode("//CompanySettings/SQL").InnerText;
                builder.InitialCatalog = xml.SelectSingleNode("//CompanySettings/DatabaseName").InnerText;
                // 0 = Windows, else SQL
                if (xml.SelectSingleNode("//CompanySettings/Authentication").InnerText != "0")
                {
                    builder.IntegratedSecurity = false;
                    builder.UserID = xml.SelectSingleNode("//CompanySettings/UserName").InnerText;
                    builder.Password = xml.SelectSingleNode("//CompanySettings/Password").InnerText;
                }
                else
                {
                    builder.IntegratedSecurity = true;
                }

                // A trailing backslash is ensured, so "D:\Deploy" becomes "D:\Deploy\" while
                // "D:\Deploy\" is unchanged, and callers can append file names directly.
                DeploymentFolder = xml.SelectSingleNode("//CompanySettings/DeploymentPath").InnerText;
                if (!DeploymentFolder.EndsWith(@"\"))
                    DeploymentFolder += @"\";

                // Out parameters get defaults here, so a config without NotificationOptions
                // returns null addresses and SSL off.
                EmailAddresses = null;
                Server = null;
                Port = null;
                FromAddress = null;
                NotifyBELMEVELUsers = null;
                SecurityEmailAddresses = null;
                Username = null;
                Password = null;
                SSLEnabled = false;

                // Every setting below is read relative to this node, so these paths do not start
                // with //.
                XmlNode notificationNode = xml.SelectSingleNode("//CompanySettings/NotificationOptions");
                if (notificationNode != null)
                {
                    if (notificationNode.SelectSingleNode("EmailNotification") != null)
                    {

                        // EmailAddresses is read unconditionally once EmailNotification exists, so
                        // that child is required.
                        EmailAddresses = notificationNode.SelectSingleNode("EmailNotification/EmailAddresses").InnerText;
                        if (notificationNode.SelectSingleNode("EmailNotification/SecurityEmailAddresses") != null)
                        {
                            SecurityEmailAddresses = notificationNode.SelectSingleNode("EmailNotification/SecurityEmailAddresses").InnerText;
                        }
                        Server = notificationNode.SelectSingleNode("EmailNotification/SMTPHost").InnerText;
                        Port = notificationNode.SelectSingleNode("EmailNotification/SMTPPort").InnerText;
                        if (notificationNode.SelectSingleNode("EmailNotification/Username") != null)
                        {
                            Username = notificationNode.SelectSingleNode("EmailNotification/Username").InnerText;
                        }
                        if (notificationNode.SelectSingleNode("EmailNotification/Password") != null)
                        {
                            Password = notificationNode.SelectSingleNode("EmailNotification/Password").InnerText;
                        }
                        // When the SSLEnabled node is missing, SSL stays off. When it is present,
                        // TryParse accepts "true" or "false" in any case; anything else, such as
                        // "yes", leaves it false.
                        if (notificationNode.SelectSingleNode("EmailNotification/SSLEnabled") != null)
                        {
                            SSLEnabled = false;
                            bool.TryParse(notificationNode.SelectSingleNode("EmailNotification/SSLEnabled").InnerText, out SSLEnabled);
                        }
                        // FromAddress is required; when it is missing, the NullReferenceException
                        // is rethrown by the catch below.
                        FromAddress = notificationNode.SelectSingleNode("EmailNotification/FromAddress").InnerText;
                        // if Email notification node is disabled, clear the addresses here. (unlikely to happen)
                        if (notificationNode.SelectSingleNode("EmailNotification").Attributes["Enabled"].Value.ToUpper() != "TRUE")
                        {
                            // Host, port, credentials and sender are kept even when email is
                            // disabled. Only the recipient lists are cleared, so nothing will be
                            // sent.
                            SecurityEmailAddresses = null;
                            EmailAddresses = null;
                        }
                    }

                    // The user list is kept as raw text; PostMessageToUser later splits it on
                    // commas.
                    if (notificationNode.SelectSingleNode("BELMEVELUsers") != null)
                    {
                        NotifyBELMEVELUsers = notificationNode.SelectSingleNode("BELMEVELUsers").InnerText;
                        // The Enabled attribute is required when a BELMEVELUsers node is present.
                        // Any value other than true in any case turns inbox posting off.
                        if (notificationNode.SelectSingleNode("BELMEVELUsers").Attributes["Enabled"].Value.ToUpper() != "TRUE")
                        {
                            NotifyBELMEVELUsers = null;
                        }
                    }
                }
                // The builder only emits the keys that were set, so integrated security produces
                // no UserID or Password.
                return builder.ConnectionString;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Turns an exception raised in a WCF service into a typed FaultException&lt;T&gt; message
        /// so the client receives its type and text. It replaces fault only when the wrapping
        /// succeeds; otherwise fault is left as the caller passed it.
        /// </summary>
        public static void PromoteException(Type serviceType, Exception error, MessageVersion version,
            ref Message fault)
        {
            // If we catch a non-FaultException, wrap it with detail of the type raised
            if (error.GetType().IsGenericType && error is FaultException)
                return;

            try
            {
                // For example, InvalidOperationException("x") becomes
                // FaultException<InvalidOperationException> whose detail is a new
                // InvalidOperationException("x"). A plain FaultException is not generic, so it
                // also gets wrapped.
                Type serializerType = typeof(FaultException<>);
                Type faultType = serializerType.MakeGenericType(error.GetType());
                // This needs a public constructor on the error's type that takes one string. Types
                // without one make Activator throw, and the catch leaves fault untouched.
                var detail = Activator.CreateInstance(error.GetType(), error.Message) as Exception;
                var faultException = Activator.CreateInstance(faultType, detail) as FaultException;

                // The fault description and Action come from the typed FaultException, and the new
                // message uses the caller's message version.
                MessageFault faultDescription = faultException.CreateMessageFault();

                // return the new fault
                fault = Message.CreateMessage(version, faultDescription, faultException.Action);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rewrites a filter so each column compared with =, !=, LIKE or NOT LIKE is wrapped in
        /// Coalesce (col,''), and StartDate and EndDate comparisons are cut to the day. Null or
        /// empty input is returned unchanged. For example, "Status = 'x'" becomes "  Coalesce
        /// (Status,'')  = 'x'", with the extra spaces left in.
        /// </summary>
        public static string ProcessFilter(string AddedFilterIn)
        {
            try
            {
                // Prefixing a space gives a column at the very start a space to find. Without it,
                // "Status = 'x'" would find no boundary and be left unwrapped.
                if (string.IsNullOrEmpty(AddedFilterIn))
                    return AddedFilterIn;
                // The leading space bounds a column that starts the filter.
                string AddedFilter = " " + AddedFilterIn;

                // Process StartDate and EndDate first
                AddedFilter = ProcessStartDateEndDate(AddedFilter, "StartDate", 0);
                // Date rewriting runs before the = and != passes and leaves && and @@ in place of
                // its operators, so those passes do not wrap the date expression a second time.
                AddedFilter = ProcessStartDateEndDate(AddedFilter, "EndDate", 0);

                // Now process = and != leaving any other argument enclosed in ''
                // by doing this we escape the processing on values and brackets enclused in single quotes

                if (AddedFilter.Contains("!="))
                {
                    // Each pass swaps one "!=" for "##", so the loop ends once none remain; the
                    // "##" is turned back into "!=" before the NOT LIKE pass reuses the same
                    // placeholder.
                    while (AddedFilter.Contains("!="))
                    {
                        AddedFilter = ProcessOperator(AddedFilter, "!=", "##");
                    }
                }
                // Matching " =" rather than "=" leaves the leftover "= '" of "!=" and other
                // operators ending in "=" alone, since none of them has a space right before the
                // "=".
                if (AddedFilter.Contains(" ="))
                {
                    while (AddedFilter.Contains(" ="))
                    {
                        AddedFilter = ProcessOperator(AddedFilter, " =", "^^");
                    }
                }

                // The placeholders must be restored here because the LIKE passes below reuse "##"
                // and "^^" for their own operators.
                if (AddedFilter.Contains("##"))
                {
                    AddedFilter = AddedFilter.Replace("##", "!=");
                }

                if (AddedFilter.Contains("^^"))
                {
                    AddedFilter = AddedFilter.Replace("^^", " =");
                }

                // NOT LIKE is handled before LIKE because " NOT LIKE" contains " LIKE". Done the
                // other way, the LIKE pass would take the word NOT as the column name.
                if (AddedFilter.Contains(" NOT LIKE"))
                {
                    while (AddedFilter.Contains(" NOT LIKE"))
                    {
                        AddedFilter = ProcessOperator(AddedFilter, "NOT LIKE", "##");
                    }
                }

                // After NOT LIKE has been parked as "##", only the plain LIKE operators still
                // contain " LIKE".
                if (AddedFilter.Contains(" LIKE"))
                {
                    while (AddedFilter.Contains(" LIKE"))
                    {
                        AddedFilter = ProcessOperator(AddedFilter, " LIKE", "^^");
                    }
                }

                // The placeholders come back with a leading space, so "Name NOT LIKE 'a%'" ends up
                // as "  Coalesce (Name,'')  NOT LIKE 'a%'".
                if (AddedFilter.Contains("##"))
                {
                    AddedFilter = AddedFilter.Replace("##", " NOT LIKE");
                }

                if (AddedFilter.Contains("^^"))
                {
                    AddedFilter = AddedFilter.Replace("^^", " LIKE");
                }
                // Finally replace the dummy variables with their correct representation.
                if (AddedFilter.Contains("&&"))
                {
                    // The && and @@ left by ProcessStartDateEndDate are restored last, after every
                    // operator pass has finished.
                    AddedFilter = AddedFilter.Replace("&&", "=");
                }

                if (AddedFilter.Contains("@@"))
                {
                    AddedFilter = AddedFilter.Replace("@@", "!=");
                }

                return AddedFilter;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Finds "&lt;name&gt; = '" and "&lt;name&gt; != '" in any of four spacing forms and puts
        /// CAST(FLOOR(CAST(COALESCE(name, '') AS FLOAT)) AS DATETIME) in place of the column. SQL
        /// Server stores the day count in the integer part of a datetime's float value, so FLOOR
        /// drops the time of day. Any failure returns the input unchanged.
        /// </summary>
        private static string ProcessStartDateEndDate(string InputFilter, string DateVariableName, int StartIndex)
        {
            try
            {
                if (!string.IsNullOrEmpty(InputFilter))
                {
                    // Only the quoted-literal forms are matched, so a comparison with a column or
                    // a function on the right, such as StartDate = GETDATE(), is not rewritten.
                    string[] arrayEqualDateFormat = { "{0} = '", "{0}='", "{0} ='", "{0}= '" };
                    string[] arrayNotEqualDateFormat = { "{0} != '", "{0}!='", "{0} !='", "{0}!= '" };

                    foreach (string dateFormat in arrayEqualDateFormat)
                    {
                        string searchStringDateEqual = string.Format(dateFormat, DateVariableName);
                        if (InputFilter.Contains(searchStringDateEqual))
                        {
                            // The operator becomes "&&" so the later " =" pass in ProcessFilter
                            // does not wrap this expression again; ProcessFilter turns it back
                            // into "=".
                            InputFilter = InputFilter.Replace(searchStringDateEqual, string.Format("CAST(FLOOR(CAST(COALESCE({0}, '') AS FLOAT)) AS DATETIME) && '", DateVariableName));
                        }
                    }

                    foreach (string dateFormat in arrayNotEqualDateFormat)
                    {
                        string searchStringDateEqual = string.Format(dateFormat, DateVariableName);
                        if (InputFilter.Contains(searchStringDateEqual))
                        {
                            // "@@" is the placeholder for "!=", restored at the end of
                            // ProcessFilter.
                            InputFilter = InputFilter.Replace(searchStringDateEqual, string.Format("CAST(FLOOR(CAST(COALESCE({0}, '') AS FLOAT)) AS DATETIME) @@ '", DateVariableName));
                        }
                    }
                }
                return InputFilter;
            }
            catch (Exception)
            {
                return InputFilter;
            }
        }

        /// <summary>
        /// Example: "A AND Status = 'x'" with " =" gives left "A AND Status" and right "^^ 'x'".
        /// The scan finds the space before Status and builds " Coalesce (Status,'')". The result is
        /// "A AND  Coalesce (Status,'') ^^ 'x'". An operator with no column before it is parked
        /// unrewritten, and the filter goes to the database as it is written.
        /// </summary>
        private static string ProcessOperator(string AddedFilter, string OperatorToProcess, string ReplaceWith)
        {
            try
            {
                // ProcessFilter calls this only while the operator is present, so index is at
                // least 0 here.
                int index = AddedFilter.IndexOf(OperatorToProcess);

                // Index 0 means the operator starts the text with no column before it, and the
                // code falls through to the plain placeholder swap at the end.
                if (index > 0)
                {
                    // TrimEnd removes the spaces between the column and the operator, so the
                    // column's last character ends the left side.
                    string LeftOfOperator = AddedFilter.Substring(0, index).TrimEnd();
                    string TempLeftOfOperator = string.Empty;
                    // The right side begins at the operator itself, so rightoperatorindex is 0.
                    string RightOfLeftOperator = AddedFilter.Substring(index).TrimEnd();
                    int rightoperatorindex = RightOfLeftOperator.IndexOf(OperatorToProcess);
                    // Swaps the operator at the start of the right side for ReplaceWith and keeps
                    // what follows, so " = 'x'" becomes "^^ 'x'".
                    RightOfLeftOperator = RightOfLeftOperator.Substring(rightoperatorindex, OperatorToProcess.Length)
                        .Replace(OperatorToProcess, ReplaceWith) + RightOfLeftOperator.Substring(rightoperatorindex + OperatorToProcess.Length);
                    // Look for <space> or ( from the end of left of operator
                    for (int posspace = LeftOfOperator.Length - 1; posspace >= 0; posspace--)
                    {
                        // Walks back to the nearest space or "(" before the column, so "(Status"
                        // yields the segment "(Status" and a leading bracket is kept in front of
                        // the Coalesce.
                        if (LeftOfOperator.Substring(posspace, 1) == " " || LeftOfOperator.Substring(posspace, 1) == "(")
                        {
                            TempLeftOfOperator = LeftOfOperator.Substring(posspace);
                            LeftOfOperator = LeftOfOperator.Substring(0, posspace);
                            break;
                        }
                    }

                    if (TempLeftOfOperator != string.Empty)
                    {
                        // The insert at 1 goes just after the boundary character, so " Status"
                        // becomes " Coalesce (Status,'')" and "(Status" becomes "(Coalesce
                        // (Status,'')".
                        TempLeftOfOperator = TempLeftOfOperator.Insert(1, "Coalesce (");
                        TempLeftOfOperator += ",'')";
                        return LeftOfOperator + " " + TempLeftOfOperator + " " + RightOfLeftOperator;
                    }
                }
                // No column stands before the operator: it is only parked, so the caller's loop ends.
                return index < 0 ? AddedFilter : AddedFilter.Remove(index, OperatorToProcess.Length).Insert(index, ReplaceWith);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Sends one notification for a single instance and company, based on that company's
        /// CompanyInfo. The level filter comes first: Errors passes only Error entries,
        /// WarningsErrors drops only Information, and any other level passes everything.
        /// EmailMethod then picks SMTP (async, errors not rethrown) or Exchange (errors not
        /// rethrown); any other method sends nothing.
        /// </summary>
        private static void SendEmail(string Message, EventLogEntryType EntryType, string Instance, string CompanyCode, bool IsSecurity)
        {
            try
            {
                if (HostHelper.BELMEVELInstances[Instance][CompanyCode].NotificationLevel == CompanyInfo.NotificationLevelType.Errors)
                {
                    if (EntryType != EventLogEntryType.Error)
                        return;
                }
                else if (HostHelper.BELMEVELInstances[Instance][CompanyCode].NotificationLevel == CompanyInfo.NotificationLevelType.WarningsErrors)
                {
                    if (EntryType == EventLogEntryType.Information)
                        return;
                }

                string ToAddresses = string.Empty;
                // IsSecurity picks the security list; when that list was null in the config, the
                // send below does nothing.
                if (IsSecurity)
                {
                    ToAddresses = HostHelper.BELMEVELInstances[Instance][CompanyCode].SecurityEmailAddresses;
                }
                else
                {
                    ToAddresses = HostHelper.BELMEVELInstances[Instance][CompanyCode].EmailAddresses;
                }

                // The SMTP path gets the instance name with "Instance" stripped, while the
                // Exchange path below gets the name unchanged.
                if (HostHelper.BELMEVELInstances[Instance][CompanyCode].EmailMethod == CompanyInfo.EmailMethodType.Smtp)
                {
                    SendEmail(Message, EntryType, ToAddresses, HostHelper.BELMEVELInstances[Instance][CompanyCode].FromAddress,
                        HostHelper.BELMEVELInstances[Instance][CompanyCode].SMTPHost, HostHelper.BELMEVELInstances[Instance][CompanyCode].SMTPPort,
                        CompanyCode, Instance.Replace("Instance", ""), HostHelper.BELMEVELInstances[Instance][CompanyCode].Username,
                        HostHelper.BELMEVELInstances[Instance][CompanyCode].Password, HostHelper.BELMEVELInstances[Instance][CompanyCode].SSLEnabled, true, false);
                }
                else if (HostHelper.BELMEVELInstances[Instance][CompanyCode].EmailMethod == CompanyInfo.EmailMethodType.Exchange)
                {
                    SendEmailExchange(Message, EntryType, ToAddresses, HostHelper.BELMEVELInstances[Instance][CompanyCode].FromAddress,
                        HostHelper.BELMEVELInstances[Instance][CompanyCode].ExchangeAddress,
                        HostHelper.BELMEVELInstances[Instance][CompanyCode].ExchangeDomain,
                        HostHelper.BELMEVELInstances[Instance][CompanyCode].ExchangeVersion,
                        CompanyCode, Instance, HostHelper.BELMEVELInstances[Instance][CompanyCode].ExchangeUsername,
                        HostHelper.BELMEVELInstances[Instance][CompanyCode].ExchangePassword,
                        HostHelper.BELMEVELInstances[Instance][CompanyCode].ExchangeValidateCertificate, false);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Posts the message to the inbox of each user in the comma-separated list, through a
        /// GlobalInstance logged on as the workflow operator for the company. The check reads the
        /// company's list from BELMEVELInstances, while the split uses the BELMEVELUsers argument;
        /// callers pass the same value. The instance is disposed in every path, and any failure
        /// ends the loop silently.
        /// </summary>
        private static void PostMessageToUser(string Message, string BELMEVELUsers, string Instance, string CompanyCode)
        {
            BELMEVELInstanceLibrary.GlobalInstance instance = null;
            try
            {
                // An empty or null user list, including one cleared because BELMEVELUsers was
                // disabled, skips the post entirely.
                if (!string.IsNullOrEmpty(HostHelper.BELMEVELInstances[Instance][CompanyCode].NotifyBELMEVELUsers))
                {
                    instance = new BELMEVELInstanceLibrary.GlobalInstance(Instance, "BELMEVEL Workflow Services", Token);
                    instance.SetOperatorDetails(WorkflowOperator, WorkflowOperatorPass, string.Empty, CompanyCode, string.Empty);
                    // Entries are not trimmed, so "alice, bob" gives the operators "alice" and "
                    // bob".
                    string[] users = BELMEVELUsers.Split(',');
                    foreach (string user in users)
                    {

                        StringBuilder idocXML = new StringBuilder();
                        idocXML.Append("<Message><Item>");
                        idocXML.Append("<CompanyId>" + CompanyCode + "</CompanyId>");
                        idocXML.Append("<Operator>" + user + "</Operator>");
                        // The message goes into a CDATA section so markup characters in it stay as
                        // text.
                        idocXML.Append("<Subject><![CDATA[" + Message + "]]></Subject>");
                        idocXML.Append("<Date>" + DateTime.Now.ToString("yyyy-MM-dd") + "</Date>");
                        // The time is written as hours, minutes, seconds and hundredths with no
                        // separators, so 14:05:09.12 becomes "14050912".
                        idocXML.Append("<Time>" + DateTime.Now.ToString("HHmmssff") + "</Time>");
                        idocXML.Append("</Item></Message>");

                        // Each user gets a separate post on the same logged-on instance, one XML
                        // document per user.
                        instance.Post("COMTIB", "", idocXML.ToString());

                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (instance != null)
                    instance.Dispose();
            }
        }

        /// <summary>
        /// Decides whether a message should be logged and sent at all. Two known WCF messages are
        /// filtered out by substring match, and everything else, including null, is escalated.
        /// </summary>
        private static bool EscalateException(string excepInMessage)
        {
            try
            {
                if (excepInMessage != null)
                {
                    // These two texts come from WCF when a message cannot be routed or has the
                    // wrong result type; filtering them keeps them out of the event log and out of
                    // notification mail.
                    if (excepInMessage.Contains("The supplied message cannot be sent because the destination is unknown"))
                        return false;
                    if (excepInMessage.Contains("The 'result' argument must be of type Message"))
                        return false;
                }
                return true;
            }
            catch (Exception)
            {
                return true;
            }
        }

       
    }
}
