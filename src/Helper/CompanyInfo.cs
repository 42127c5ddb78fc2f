/*
 * Turns an encrypted company configuration into a settings object. The XML constructor decrypts
 * the text, parses a CompanySettings document, builds an SQL connection string, normalises the
 * deployment folder and reads the optional notification and mail settings. The parameterless
 * constructor gives an empty object with mail switched off. ToString writes the notification and
 * mail settings back as a flat XML document, and ToEncryptedString encrypts that text. The
 * connection string and deployment folder are not part of that output. HostedWorkflows starts as
 * an empty dictionary in both constructors and is not filled here.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Xml;


namespace WelreVia.Helper
{
    public class CompanyInfo
    {
        public string ConnectionString { get; set; }
        public string DeploymentPath { get; set; }
        public string EmailAddresses { get; set; }
        public string SecurityEmailAddresses{ get; set; }
        public string FromAddress { get; set; }
        /// <summary>
        /// Kept as the raw text of the SMTPPort node, with no check that it is a number.
        /// </summary>
        public string SMTPPort { get; set; }
        public string SMTPHost { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool SSLEnabled { get; set; }
        public string ExchangeVersion { get; set; }
        public string ExchangeAddress { get; set; }
        public string ExchangeDomain { get; set; }
        public string ExchangeUsername { set; get; }
        public string ExchangePassword { set; get; }
        public bool ExchangeValidateCertificate { get; set; }
        /// <summary>
        /// Holds the raw inner text of the BELMEVELUsers node, or null when that node is absent or
        /// its Enabled attribute is not "true".
        /// </summary>
        public string NotifyBELMEVELUsers { get; set; }
        /// <summary>
        /// When set by the XML constructor, this always ends with a backslash.
        /// </summary>
        public string DeploymentFolder
        {
            get;
            set;
        }

        /// <summary>
        /// Chosen from the Enabled and EmailMethod attributes of EmailNotification. None is both
        /// the default and the value used when mail is disabled, and ToString writes the member
        /// name, for example "Smtp".
        /// </summary>
        public enum EmailMethodType
        {
            None = 0,
            Smtp = 1,
            Exchange = 2
        }

        public EmailMethodType EmailMethod { get; set; }

        /// <summary>
        /// Read from an integer attribute and written back by ToString as an integer, so these
        /// numeric values are the stored format and must not change.
        /// </summary>
        public enum NotificationLevelType
        {
            All = 0,
            WarningsErrors = 1,
            Errors = 2
        }

        public NotificationLevelType NotificationLevel { get; set; }

        public Dictionary<string, RemotingObject> HostedWorkflows { get; set; }

        /// <summary>
        /// Gives an empty object: no connection string, mail method None and notification level
        /// All, which is the enum default of 0.
        /// </summary>
        public CompanyInfo()
        {
            this.EmailMethod = CompanyInfo.EmailMethodType.None;
            this.HostedWorkflows = new Dictionary<string, RemotingObject>();
        }

        /// <summary>
        /// ConfigXml must be encrypted text. Any failure propagates to the caller and no object is
        /// produced. Failures include decryption errors, malformed XML, a missing required node
        /// (InnerText on a null node throws NullReferenceException) and a non-integer
        /// NotificationLevel.
        /// </summary>
        public CompanyInfo(string ConfigXml)
        {
            try
            {
                BELMEVELEncryption belmevelEncryption = new BELMEVELEncryption();
                // Decryption has to come first, because LoadXml only accepts the plain XML text.
                ConfigXml = belmevelEncryption.DecryptString(ConfigXml);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(ConfigXml);                

                // Connection
                SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder();
                // The SQL and DatabaseName nodes are required; there is no fallback when either is
                // missing.
                sqlBuilder.DataSource = doc.SelectSingleNode("//CompanySettings/SQL").InnerText;
                sqlBuilder.InitialCatalog = doc.SelectSingleNode("//CompanySettings/DatabaseName").InnerText;

                // Only the exact text "0" selects integrated security. Any other value, including
                // an empty one, switches to an SQL login, and then the UserName and Password nodes
                // become required.
                if (doc.SelectSingleNode("//CompanySettings/Authentication").InnerText != "0")
                {
                    sqlBuilder.IntegratedSecurity = false;
                    sqlBuilder.UserID = doc.SelectSingleNode("//CompanySettings/UserName").InnerText;
                    sqlBuilder.Password = doc.SelectSingleNode("//CompanySettings/Password").InnerText;
                }
                else
                {
                    sqlBuilder.IntegratedSecurity = true;
                }

                // For example, SQL "srv", DatabaseName "db" and Authentication "0" give "Data
                // Source=srv;Initial Catalog=db;Integrated Security=True".
                this.ConnectionString = sqlBuilder.ToString();

                // Deployment
                this.DeploymentFolder = doc.SelectSingleNode("//CompanySettings/DeploymentPath").InnerText;
                // For example, "C:\Deploy" becomes "C:\Deploy\", while "C:\Deploy\" is left as it
                // is, so callers can append file names directly.
                if (!this.DeploymentFolder.EndsWith("\\"))
                {
                    this.DeploymentFolder += "\\";
                }

                // Notifications
                this.EmailAddresses = null;
                this.SMTPHost = null;
                this.SMTPPort = null;
                this.FromAddress = null;
                this.NotifyBELMEVELUsers = null;
                this.SecurityEmailAddresses = null;
                this.Username = null;
                this.Password = null;
                this.SSLEnabled = false;
                
                // The whole NotificationOptions node is optional. When it is absent,
                // NotificationLevel stays All and EmailMethod stays None.
                XmlNode notificationOptions = doc.SelectSingleNode("//CompanySettings/NotificationOptions");

                if (notificationOptions != null)
                {
                    if (notificationOptions.Attributes["NotificationLevel"] != null)
                    {
                        // Int32.Parse throws on text that is not an integer. A number outside 0 to
                        // 2 is cast without error to a value that matches no named level.
                        this.NotificationLevel = (CompanyInfo.NotificationLevelType)Int32.Parse(notificationOptions.Attributes["NotificationLevel"].Value);
                    }
                    
                    if (notificationOptions.SelectSingleNode("EmailNotification") != null)
                    {
                        bool enabled = false;
                        if (notificationOptions.SelectSingleNode("EmailNotification").Attributes["Enabled"] != null)
                        {
                            // TryParse accepts "true" or "false" in any case. A missing or
                            // unparsable value leaves enabled false, which turns mail off.
                            Boolean.TryParse(notificationOptions.SelectSingleNode("EmailNotification").Attributes["Enabled"].Value, out enabled);
                        }

                        string emailMethod = string.Empty;
                        if (notificationOptions.SelectSingleNode("EmailNotification").Attributes["EmailMethod"] != null)
                        {
                            emailMethod = notificationOptions.SelectSingleNode("EmailNotification").Attributes["EmailMethod"].Value;
                        }

                        // The decision works as follows. Enabled "false" gives None whatever the
                        // method. Enabled "true" with EmailMethod "EXCHANGE" gives Exchange.
                        // Enabled "true" with "exchange", any other value or no attribute gives
                        // Smtp, because the comparison is case-sensitive.
                        if (enabled == false)
                        {
                            this.EmailMethod = CompanyInfo.EmailMethodType.None;
                        }
                        else if (emailMethod == "EXCHANGE")
                        {
                            this.EmailMethod = CompanyInfo.EmailMethodType.Exchange;
                        }
                        else
                        {
                            this.EmailMethod = CompanyInfo.EmailMethodType.Smtp;
                        }

                        // Once EmailNotification exists, EmailAddresses, FromAddress, SMTPHost and
                        // SMTPPort are required, even when mail is disabled or the method is
                        // Exchange.
                        this.EmailAddresses = notificationOptions.SelectSingleNode("EmailNotification/EmailAddresses").InnerText;
                        this.FromAddress = notificationOptions.SelectSingleNode("EmailNotification/FromAddress").InnerText;

                        if (notificationOptions.SelectSingleNode("EmailNotification/SecurityEmailAddresses") != null)
                        {
                            this.SecurityEmailAddresses = notificationOptions.SelectSingleNode("EmailNotification/SecurityEmailAddresses").InnerText;
                        }

                        this.SMTPHost = notificationOptions.SelectSingleNode("EmailNotification/SMTPHost").InnerText;
                        this.SMTPPort = notificationOptions.SelectSingleNode("EmailNotification/SMTPPort").InnerText;
                        
                        if (notificationOptions.SelectSingleNode("EmailNotification/Username") != null)
                        {
                            this.Username = notificationOptions.SelectSingleNode("EmailNotification/Username").InnerText;
                        }
                        
                        if (notificationOptions.SelectSingleNode("EmailNotification/Password") != null)
                        {
                            this.Password = notificationOptions.SelectSingleNode("EmailNotification/Password").InnerText;
                        }

                        if (notificationOptions.SelectSingleNode("EmailNotification/SSLEnabled") != null)
                        {
                            bool sslEnabled = false;
                            Boolean.TryParse(notificationOptions.SelectSingleNode("EmailNotification/SSLEnabled").InnerText, out sslEnabled);
                            this.SSLEnabled = sslEnabled;
                        }

                        // The Exchange settings are read whatever method was chosen. Each child
                        // node is optional, and a missing one leaves its property null or false.
                        if (notificationOptions.SelectSingleNode("EmailNotification/ExchangeSettings") != null)
                        {
                            if (notificationOptions.SelectSingleNode("EmailNotification/ExchangeSettings/Version") != null)
                            {
                                this.ExchangeVersion = notificationOptions.SelectSingleNode("EmailNotification/ExchangeSettings/Version").InnerText;
                            }

                            if (notificationOptions.SelectSingleNode("EmailNotification/ExchangeSettings/Address") != null)
                            {
                                this.ExchangeAddress = notificationOptions.SelectSingleNode("EmailNotification/ExchangeSettings/Address").InnerText;
                            }

                            if (notificationOptions.SelectSingleNode("EmailNotification/ExchangeSettings/Domain") != null)
                            {
                                this.ExchangeDomain = notificationOptions.SelectSingleNode("EmailNotification/ExchangeSettings/Domain").InnerText;
                            }

                            if (notificationOptions.SelectSingleNode("EmailNotification/ExchangeSettings/Username") != null)
                            {
                                this.ExchangeUsername = notificationOptions.SelectSingleNode("EmailNotification/ExchangeSettings/Username").InnerText;
                            }

                            if (notificationOptions.SelectSingleNode("EmailNotification/ExchangeSettings/Password") != null)
                            {
                                this.ExchangePassword = notificationOptions.SelectSingleNode("EmailNotification/ExchangeSettings/Password").InnerText;
                            }

                            if (notificationOptions.SelectSingleNode("EmailNotification/ExchangeSettings/ValidateCertificate") != null)
                            {
                                bool validateCertificate = false;
                                Boolean.TryParse(notificationOptions.SelectSingleNode("EmailNotification/ExchangeSettings/ValidateCertificate").InnerText, out validateCertificate);
                                this.ExchangeValidateCertificate = validateCertificate;
                            }
                        }
                    }

                    if (notificationOptions.SelectSingleNode("BELMEVELUsers") != null)
                    {
                        this.NotifyBELMEVELUsers = notificationOptions.SelectSingleNode("BELMEVELUsers").InnerText;
                        // Once BELMEVELUsers is present its Enabled attribute is required. Any
                        // value other than "true", in any case, clears the user list to null.
                        if (notificationOptions.SelectSingleNode("BELMEVELUsers").Attributes["Enabled"].Value.ToUpper() != "TRUE")
                        {
                            this.NotifyBELMEVELUsers = null;
                        }
                    }

                }

                // The dictionary is created only after every setting has been read, so a failed
                // parse never reaches this point.
                this.HostedWorkflows = new Dictionary<string, RemotingObject>();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Each value is wrapped in CDATA, so a null property becomes an empty element rather than
        /// a missing one. The layout is a flat CompanyInfo element, not the CompanySettings layout
        /// the constructor parses.
        /// </summary>
        public override string ToString()
        { 
            StringBuilder sb = new StringBuilder();
            sb.Append("<CompanyInfo>");
            // The level is cast to int, so All is written as 0 and Errors as 2.
            sb.Append(String.Format("<NotificationLevel><![CDATA[{0}]]></NotificationLevel>", (int)this.NotificationLevel));
            sb.Append(String.Format("<EmailAddresses><![CDATA[{0}]]></EmailAddresses>", this.EmailAddresses));
            sb.Append(String.Format("<SecurityEmailAddresses><![CDATA[{0}]]></SecurityEmailAddresses>", this.SecurityEmailAddresses));
            sb.Append(String.Format("<FromAddress><![CDATA[{0}]]></FromAddress>", this.FromAddress));
            sb.Append(String.Format("<SMTPPort><![CDATA[{0}]]></SMTPPort>", this.SMTPPort));
            sb.Append(String.Format("<SMTPHost><![CDATA[{0}]]></SMTPHost>", this.SMTPHost));
            sb.Append(String.Format("<Username><![CDATA[{0}]]></Username>", this.Username));
            sb.Append(String.Format("<Password><![CDATA[{0}]]></Password>", this.Password));
            // Boolean values are written as "True" or "False", the text Boolean.TryParse reads
            // back.
            sb.Append(String.Format("<SSLEnabled><![CDATA[{0}]]></SSLEnabled>", this.SSLEnabled.ToString()));
            sb.Append(String.Format("<ExchangeVersion><![CDATA[{0}]]></ExchangeVersion>", this.ExchangeVersion));
            sb.Append(String.Format("<ExchangeAddress><![CDATA[{0}]]></ExchangeAddress>", this.ExchangeAddress));
            sb.Append(String.Format("<ExchangeDomain><![CDATA[{0}]]></ExchangeDomain>", this.ExchangeDomain));
            sb.Append(String.Format("<ExchangeUsername><![CDATA[{0}]]></ExchangeUsername>", this.ExchangeUsername));
            sb.Append(String.Format("<ExchangePassword><![CDATA[{0}]]></ExchangePassword>", this.ExchangePassword));
            sb.Append(String.Format("<ExchangeValidateCertificate><![CDATA[{0}]]></ExchangeValidateCertificate>", this.ExchangeValidateCertificate.ToString()));
            sb.Append(String.Format("<NotifyBELMEVELUsers><![CDATA[{0}]]></NotifyBELMEVELUsers>", this.NotifyBELMEVELUsers));
            sb.Append(String.Format("<EmailMethod><![CDATA[{0}]]></EmailMethod>", this.EmailMethod.ToString()));

            sb.Append("</CompanyInfo>");
            return sb.ToString();
        }

        /// <summary>
        /// The encryption uses EncryptXMLString on the ToString output, so it covers only the
        /// settings that ToString writes.
        /// </summary>
        public string ToEncryptedString()
        {
            BELMEVELEncryption encryption = new BELMEVELEncryption();
            return encryption.EncryptXMLString(this.ToString());
        }

   
    }
}
