// STAND-IN for the ERP client library (the ERP server cannot be had here). It is file-backed: the
// folder named by the appSetting "erpdatafolder" (relative to the application folder) holds a
// folder per instance with Companies.xml (COMQCO), Company_<id>.xml (the company settings that
// SWSQRY "CC" returns encrypted), the workflow files under their ERP paths (SWSQRY "CF"/"BN",
// QueryFileToClient, SWSTSW posts), Security.xml (checked by SWSQSC) and Inbox.xml (COMTIB
// posts). SWSQRY "PF", the professional-licence check, always answers False. Logon is accepted.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml;
using WelreVia.Helper;

namespace BELMEVELInstanceLibrary
{
    public class GlobalInstance : IDisposable
    {
        private readonly string DataFolder;

        public GlobalInstance(string Instance, string Product, string Token)
        {
            string Root = ConfigurationManager.AppSettings["erpdatafolder"] ?? "ErpData";
            DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Root, Instance);
            if (!Directory.Exists(DataFolder))
            {
                throw new Exception(string.Format("The instance '{0}' is not known to the ERP.", Instance));
            }
        }

        public void SetOperatorDetails(string Operator, string Password, string CompanyPassword, string CompanyId, string Language)
        {
        }

        public string Query(string BusinessObject, string QueryXml)
        {
            XmlDocument Query = new XmlDocument();
            Query.LoadXml(QueryXml);
            switch (BusinessObject)
            {
                case "COMQCO":
                    return File.ReadAllText(Path.Combine(DataFolder, "Companies.xml"));
                case "SWSQRY":
                    string FileName = Query.SelectSingleNode("//Key/FileName").InnerText;
                    switch (Query.SelectSingleNode("//Key/FileType").InnerText)
                    {
                        case "CC":
                            return new BELMEVELEncryption().EncryptXMLString(File.ReadAllText(ErpFile(FileName + ".xml")));
                        case "PF":
                            return false.ToString();
                        default:
                            return File.ReadAllText(ErpFile(FileName));
                    }
                case "SWSQSC":
                    return IsAllowed(Query).ToString();
                default:
                    throw new NotSupportedException(string.Format("The business object '{0}' is not served by the ERP stand-in.", BusinessObject));
            }
        }

        public void QueryFileToClient(string BusinessObject, string QueryXml, string ClientFileName)
        {
            XmlDocument Query = new XmlDocument();
            Query.LoadXml(QueryXml);
            File.Copy(ErpFile(Query.SelectSingleNode("//Key/FileName").InnerText), ClientFileName, true);
        }

        public string Post(string BusinessObject, string Parameters, string PostXml)
        {
            XmlDocument Post = new XmlDocument();
            Post.LoadXml(PostXml);
            if (BusinessObject == "COMTIB")
            {
                XmlDocument Inbox = new XmlDocument();
                string InboxFile = Path.Combine(DataFolder, "Inbox.xml");
                if (File.Exists(InboxFile))
                    Inbox.Load(InboxFile);
                else
                    Inbox.LoadXml("<Inbox/>");
                foreach (XmlNode Item in Post.SelectNodes("//Item"))
                {
                    Inbox.DocumentElement.AppendChild(Inbox.ImportNode(Item, true));
                }
                Inbox.Save(InboxFile);
            }
            else if (BusinessObject == "SWSTSW")
            {
                XmlDocument Params = new XmlDocument();
                Params.LoadXml(Parameters);
                string Workflow = Params.SelectSingleNode("//FileName").InnerText;
                string Target = ErpFile(string.Format("Customized/Company_{0}/Workflows/{1}/{2}/{1}_Config.xml",
                    Params.SelectSingleNode("//CompanyId").InnerText, Workflow, Params.SelectSingleNode("//WFVersion").InnerText));
                Directory.CreateDirectory(Path.GetDirectoryName(Target));
                Post.Save(Target);
            }
            else
            {
                throw new NotSupportedException(string.Format("The business object '{0}' is not served by the ERP stand-in.", BusinessObject));
            }
            return "<PostResult/>";
        }

        public void Dispose()
        {
        }

        private string ErpFile(string ErpPath)
        {
            string FullPath = Path.GetFullPath(Path.Combine(DataFolder, ErpPath.TrimStart('/')));
            if (!FullPath.StartsWith(Path.GetFullPath(DataFolder) + Path.DirectorySeparatorChar))
            {
                throw new FileNotFoundException("The ERP file was not found.", ErpPath);
            }
            return FullPath;
        }

        /// <summary>
        /// An Allow entry of Security.xml grants when CompanyId, Workflow and Operation match ("*"
        /// matches any) and so does the caller: EnetGuid for SecType SE, else Operator (and RoleId
        /// where the entry names one).
        /// </summary>
        private bool IsAllowed(XmlDocument Query)
        {
            string SecurityFile = Path.Combine(DataFolder, "Security.xml");
            if (!File.Exists(SecurityFile))
                return false;
            XmlDocument Security = new XmlDocument();
            Security.Load(SecurityFile);
            Func<string, string> Key = name => (Query.SelectSingleNode("//Key/" + name) ?? Query.CreateElement(name)).InnerText;
            string[] Checked = Key("SecType") == "SE" ? new[] { "CompanyId", "Workflow", "Operation", "enetGuid" } : new[] { "CompanyId", "Workflow", "Operation", "Operator", "RoleId" };
            return Security.SelectNodes("//Allow").Cast<XmlElement>().Any(Allow => Checked.All(name =>
                (name == "RoleId" && !Allow.HasAttribute(name)) || Allow.GetAttribute(name) == "*" ||
                (Allow.HasAttribute(name) && string.Equals(Allow.GetAttribute(name), Key(name), StringComparison.OrdinalIgnoreCase))));
        }
    }
}
