/*
 * Service-wide REST routes, the SOAP endpoint and the helper types are checked against the test
 * configuration. The constructor reloads company EDU before every test and asserts the exact
 * success text, so each test starts from freshly loaded details. Routes that answer with a result
 * element are read through GetMessage, which also checks the error flag. Routes that answer with
 * raw text or bytes are read through GetText or GetBytes. BELMEVELEncryption, BELMEVELListOutput
 * and CompanyInfo are also built directly, without the host.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BELMEVELHostLibrary;
using WelreVia.Helper;
using Xunit;
using static WelreVia.Tests.HostFixture;

namespace WelreVia.Tests
{
    /// <summary>Version, settings, folders, companies, stylesheets, images and the security check, and the rules they rest on.</summary>
    [Collection("Host")]
    public class ServiceTests
    {
        public ServiceTests()
        {
            Assert.Equal("All Company Details have successfully been loaded", GetMessage("DEMO/LoadAllCompanyDetails?CompanyCode=EDU"));
        }

        [Fact]
        public void GetVersionReportsTheServiceAssemblyVersion()
        {
            // The service reports the version of the assembly that holds the service type.
            Assert.Equal(typeof(SYSPROWorkflowService).Assembly.GetName().Version.ToString(), GetMessage("GetVersion"));
        }

        [Fact]
        public void TheSoapEndpointAnswersTheSameService()
        {
            // A plain BasicHttpBinding channel calls the SOAP address. It must return the same
            // version message as the REST route.
            using (System.ServiceModel.ChannelFactory<ISYSPROWorkflowService> Factory = new System.ServiceModel.ChannelFactory<ISYSPROWorkflowService>(
                new System.ServiceModel.BasicHttpBinding(), "http://localhost:8744/WelreVia/Soap/"))
            {
                Assert.Equal(GetMessage("GetVersion"), Factory.CreateChannel().GetVersion().Message);
            }
        }

        [Fact]
        public void GetRestBaseAddressPutsTheRestPortIntoTheServiceAddress()
        {
            // RestBase in HostFixture reads this same value, so every route in these tests goes
            // through this address.
            Assert.Equal("http://localhost:8744/WelreVia/Rest/", GetMessage("GetRestBaseAddress"));
        }

        [Fact]
        public void GetConnectionSettingsReportsTheErpSettings()
        {
            // The settings come back as XML text inside Message and are parsed a second time to
            // read ip and port.
            XElement Settings = XElement.Parse(GetMessage("GetBELMEVELConnectionSettings"));
            Assert.Equal("127.0.0.1", Settings.Element("ip").Value);
            Assert.Equal("30000", Settings.Element("port").Value);
        }

        [Fact]
        public void ValidateDirectoryExistsChecksAndCreates()
        {
            // A GUID in "N" form gives a folder name without dashes, so it does not clash with
            // earlier runs.
            string Folder = Path.Combine(Path.GetTempPath(), "WelreViaTest" + Guid.NewGuid().ToString("N"));
            // With CreateFolder false the folder is only checked, not made. After it is created,
            // the same check answers True.
            Assert.Equal("False", GetMessage("ValidateDirectoryExists?FullDirectoryPath=" + Folder + "&CreateFolder=false"));
            Assert.Equal(string.Format("Directory '{0}' has been created.", Folder), GetMessage("ValidateDirectoryExists?FullDirectoryPath=" + Folder + "&CreateFolder=true"));
            Assert.True(Directory.Exists(Folder));
            Assert.Equal("True", GetMessage("ValidateDirectoryExists?FullDirectoryPath=" + Folder + "&CreateFolder=false"));
            Directory.Delete(Folder);
        }

        [Fact]
        public void CallGCCollects()
        {
            Assert.Equal("Garbage collection successfull", GetMessage("CallGC"));
        }

        [Fact]
        public void LoadAllCompanyDetailsLoadsEnabledCompaniesFromTheErp()
        {
            CompanyInfo Company = HostHelper.BELMEVELInstances["DEMO"]["EDU"];
            // The company code is added after the configured path with backslashes and a trailing
            // backslash, even though the configured path uses forward slashes.
            Assert.Equal(@"/tmp/WelreVia/Deploy\Company_EDU\", Company.DeploymentPath);
            // The catalog name is WorkflowEDU, the company code added to a fixed prefix.
            Assert.Contains("Initial Catalog=WorkflowEDU", Company.ConnectionString);
            Assert.Equal(CompanyInfo.EmailMethodType.Smtp, Company.EmailMethod);
            Assert.Equal("ADMIN", Company.NotifyBELMEVELUsers);
            // OLD is listed in disabledcompanies.
            Assert.False(HostHelper.BELMEVELInstances["DEMO"].ContainsKey("OLD"));
        }

        [Fact]
        public void LoadAllCompanyDetailsOfAnUnknownInstanceFails()
        {
            // A failed load returns an error element whose message names the unknown instance.
            Assert.Equal("The instance 'NONE' is not known to the ERP.", GetMessage("NONE/LoadAllCompanyDetails?CompanyCode=EDU", true));
        }

        [Fact]
        public void GetAvailableInstancesListsLoadedInstances()
        {
            // Contains is used because other tests may add instances while they run.
            Assert.Contains("DEMO", List("GetAvailableInstances"));
        }

        [Fact]
        public void GetOutputXslServesTheNamedStylesheet()
        {
            string Templates = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates");
            // A known stylesheet name returns that file's text. An unknown name falls back to
            // BELMEVELOutputTransform.xsl.
            Assert.Equal(File.ReadAllText(Path.Combine(Templates, "BELMEVELListOutputTransform.xsl")), GetText("BELMEVELListOutputTransform.xsl"));
            Assert.Equal(File.ReadAllText(Path.Combine(Templates, "BELMEVELOutputTransform.xsl")), GetText("Unknown.xsl"));
        }

        [Fact]
        public void GetImageServesImagesBesideTheStylesheets()
        {
            // Images are read from the Templates folder. A missing image returns plain text, not
            // an error element.
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "Logo.jpg")), GetBytes("Images/Logo.jpg"));
            Assert.Equal("The image was not found.", GetText("Images/Missing.jpg"));
        }

        [Fact]
        public void CanCallOperationFollowsTheErpSecurityList()
        {
            // The answer is raw True or False text. R%26D sends an ampersand as part of the
            // operator name rather than as a query separator, and that operator is refused.
            Assert.Equal("True", GetText("DEMO/EDU/WF/Op/CanCallOperation?Operator=ADMIN&Secured=true&RoleId=1"));
            Assert.Equal("False", GetText("DEMO/EDU/WF/Op/CanCallOperation?Operator=CLERK&Secured=true&RoleId=1"));
            Assert.Equal("False", GetText("DEMO/EDU/WF/Op/CanCallOperation?Operator=R%26D&Secured=true&RoleId=1"));
        }

        [Fact]
        public void EncryptionRoundTrips()
        {
            BELMEVELEncryption Encryption = new BELMEVELEncryption();
            // The input has a non-ASCII letter and an entity. The round trip must give back
            // exactly the same string, and the encrypted text must not show the tag name.
            string Encrypted = Encryption.EncryptXMLString("<CompanyInfo>é&amp;</CompanyInfo>");
            Assert.DoesNotContain("CompanyInfo", Encrypted);
            Assert.Equal("<CompanyInfo>é&amp;</CompanyInfo>", Encryption.DecryptString(Encrypted));
        }

        [Fact]
        public void ToStreamLinksTheStylesheetByAddressLevel()
        {
            // An address level of 3 gives three "../" steps in the href. The stylesheet
            // instruction comes first in the output, ahead of the root element.
            using (StreamReader Reader = new StreamReader(new BELMEVELListOutput { Message = "m" }.ToStream(3)))
            {
                string Text = Reader.ReadToEnd();
                Assert.StartsWith("<?xml-stylesheet type='text/xsl' href='../../../BELMEVELListOutputTransform.xsl' ?><BELMEVELListOutput", Text);
                Assert.Contains("<ListOutput", Text);
            }
        }

        [Fact]
        public void CompanyInfoReadsNotificationSettings()
        {
            // Authentication 1 gives a SQL login with user and password. NotificationLevel 2 maps
            // to Errors, and the upper-case EXCHANGE still maps to the Exchange method.
            // BELMEVELUsers with Enabled false leaves NotifyBELMEVELUsers null, even though the
            // element has text.
            string Settings = "<CompanySettings><SQL>srv</SQL><DatabaseName>db</DatabaseName><Authentication>1</Authentication><UserName>u</UserName><Password>p</Password>" +
                "<DeploymentPath>/d</DeploymentPath><NotificationOptions NotificationLevel=\"2\"><EmailNotification Enabled=\"true\" EmailMethod=\"EXCHANGE\">" +
                "<EmailAddresses>a@x</EmailAddresses><FromAddress>f@x</FromAddress><SMTPHost>h</SMTPHost><SMTPPort>25</SMTPPort>" +
                "<ExchangeSettings><Address>http://e/</Address><ValidateCertificate>true</ValidateCertificate></ExchangeSettings></EmailNotification>" +
                "<BELMEVELUsers Enabled=\"false\">ADMIN</BELMEVELUsers></NotificationOptions></CompanySettings>";
            // The constructor takes the encrypted form, so the settings pass through
            // EncryptXMLString first.
            CompanyInfo Company = new CompanyInfo(new BELMEVELEncryption().EncryptXMLString(Settings));
            Assert.Equal("Data Source=srv;Initial Catalog=db;Integrated Security=False;User ID=u;Password=p", Company.ConnectionString);
            // A trailing backslash is added to the deployment folder.
            Assert.Equal(@"/d\", Company.DeploymentFolder);
            Assert.Equal(CompanyInfo.NotificationLevelType.Errors, Company.NotificationLevel);
            Assert.Equal(CompanyInfo.EmailMethodType.Exchange, Company.EmailMethod);
            Assert.True(Company.ExchangeValidateCertificate);
            Assert.Null(Company.NotifyBELMEVELUsers);
        }
    }
}
