// STAND-IN for the Exchange Web Services client (no package of it is served here). It has only the
// members that the host calls. SendAndSaveCopy posts the message (subject, body, sender,
// recipients, attachments) as XML to service.Url with the service's credentials; whatever listens
// there plays the Exchange server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion
    {
        /// <summary>
        /// This stub has only two members. The EWS Managed API enum also has later values such as
        /// Exchange2010_SP1 and Exchange2013, which cannot be chosen here.
        /// </summary>
        Exchange2007_SP1,
        Exchange2010
    }

    public enum BodyType
    {
        HTML,
        Text
    }

    public class WebCredentials
    {
        public WebCredentials(string username, string password, string domain)
        {
            Credential = new NetworkCredential(username, password, domain);
        }

        internal NetworkCredential Credential { get; private set; }
    }

    public class ExchangeService
    {
        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
            RequestedServerVersion = requestedServerVersion;
        }

        public ExchangeVersion RequestedServerVersion { get; private set; }

        public WebCredentials Credentials { get; set; }

        public Uri Url { get; set; }
    }

    public class EmailAddress
    {
        public EmailAddress(string smtpAddress)
        {
            Address = smtpAddress;
        }

        public string Address { get; private set; }
    }

    public class EmailAddressCollection : List<EmailAddress>
    {
        public EmailAddress Add(string smtpAddress)
        {
            EmailAddress address = new EmailAddress(smtpAddress);
            Add(address);
            return address;
        }
    }

    public class MessageBody
    {
        public BodyType BodyType { get; set; }

        public string Text { get; set; }

        public static implicit operator MessageBody(string text)
        {
            return new MessageBody { BodyType = BodyType.HTML, Text = text };
        }
    }

    public abstract class Attachment
    {
        public string Name { get; protected set; }

        public string ContentId { get; set; }

        internal abstract byte[] Content { get; }
    }

    public class FileAttachment : Attachment
    {
        private readonly string fileName;

        internal FileAttachment(string fileName)
        {
            this.fileName = fileName;
            Name = Path.GetFileName(fileName);
        }

        internal override byte[] Content
        {
            get { return File.ReadAllBytes(fileName); }
        }
    }

    public class AttachmentCollection : List<Attachment>
    {
        public FileAttachment AddFileAttachment(string fileName)
        {
            FileAttachment attachment = new FileAttachment(fileName);
            Add(attachment);
            return attachment;
        }
    }

    public class EmailMessage
    {
        private readonly ExchangeService service;

        public EmailMessage(ExchangeService service)
        {
            this.service = service;
            ToRecipients = new EmailAddressCollection();
            Attachments = new AttachmentCollection();
        }

        public string Subject { get; set; }

        public MessageBody Body { get; set; }

        public EmailAddress Sender { get; set; }

        public EmailAddressCollection ToRecipients { get; private set; }

        public AttachmentCollection Attachments { get; private set; }

        /// <summary>
        /// In the EWS Managed API this sends a SOAP CreateItem request, and the Exchange server
        /// sends the mail and saves a copy in Sent Items. This stub instead posts a bare CreateItem
        /// XML document to Url and keeps no copy itself. An HTTP error status surfaces as a
        /// WebException from GetResponse, not as an EWS service exception, and the response body is
        /// ignored.
        /// </summary>
        public void SendAndSaveCopy()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(service.Url);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            if (service.Credentials != null)
            {
                request.Credentials = service.Credentials.Credential;
            }
            using (XmlWriter writer = XmlWriter.Create(request.GetRequestStream()))
            {
                writer.WriteStartElement("CreateItem");
                writer.WriteAttributeString("MessageDisposition", "SendAndSaveCopy");
                writer.WriteAttributeString("Version", service.RequestedServerVersion.ToString());
                writer.WriteElementString("Subject", Subject);
                writer.WriteStartElement("Body");
                writer.WriteAttributeString("BodyType", Body == null ? BodyType.Text.ToString() : Body.BodyType.ToString());
                writer.WriteString(Body == null ? string.Empty : Body.Text);
                writer.WriteEndElement();
                writer.WriteElementString("Sender", Sender == null ? string.Empty : Sender.Address);
                foreach (EmailAddress recipient in ToRecipients)
                {
                    writer.WriteElementString("ToRecipient", recipient.Address);
                }
                foreach (Attachment attachment in Attachments)
                {
                    writer.WriteStartElement("Attachment");
                    writer.WriteAttributeString("Name", attachment.Name);
                    writer.WriteAttributeString("ContentId", attachment.ContentId ?? string.Empty);
                    writer.WriteString(Convert.ToBase64String(attachment.Content));
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            using (WebResponse response = request.GetResponse())
            {
            }
        }
    }
}
